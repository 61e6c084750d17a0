using FentaTec.Rendering.Pipeline.Draw2D;
using FentaTec.Rendering.Pipeline.Meshes;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.Mesh3D;

/// <summary>
/// The indexed mesh pass: binds a mesh with its material and draws either one
/// index range or a list of ranges, the latter as one indirect multi-draw when
/// an <see cref="IndirectDrawRing"/> is attached.
/// </summary>
public sealed class Mesh3DPass
{
    private readonly RecentMaterial[] _recent;
    private int _recentGeneration;
    private readonly ITextureBindingSource _textures;
    private readonly MaterialBindGroupCache _materials;
    private IndirectDrawRing? _multiDraw;
    private const int RecentMaterialBits = 12;
    private const int RecentMaterials = 1 << RecentMaterialBits;
    private RhiDrawIndexedArguments[] _arguments;

public Mesh3DPass(ITextureBindingSource textures, MaterialBindGroupCache materials)
    {
        _textures = textures ?? throw new ArgumentNullException(nameof(textures));
        _materials = materials ?? throw new ArgumentNullException(nameof(materials));
        _recent = new RecentMaterial[RecentMaterials];
        // Initial indirect-argument capacity; DrawRanges doubles it when full.
        _arguments = new RhiDrawIndexedArguments[64];
    }

    /// <summary>
    /// Binds and draws one mesh over the given range. Returns <c>false</c>
    /// when the range is not wholly inside the mesh's index capacity: the
    /// counter is the observable trace, and a dropped draw must be visible
    /// rather than drawing unrelated geometry.
    /// </summary>
    public bool Draw(IRhiRenderPassEncoder pass, IRhiRenderPipeline pipeline,
                     in MeshDrawCall call, ReadOnlySpan<byte> push, ulong frameCounter,
                     IRhiBindGroup? frameGroup = null)
    {
        ArgumentNullException.ThrowIfNull(pass);
        ArgumentNullException.ThrowIfNull(pipeline);
        if (!Bind(pass, pipeline, call, push, frameCounter, true, frameGroup))
        {
            return false;
        }

        pass.DrawIndexed(call.IndexCount, firstIndex: call.IndexOffset);
        return true;
    }

public int DrawRanges(IRhiRenderPassEncoder pass, IRhiRenderPipeline pipeline,
        in MeshDrawCall call, System.ReadOnlySpan<MeshDrawRange> ranges,
        ReadOnlySpan<byte> push, ulong frameCounter, IRhiBindGroup? frameGroup = null)
    {
        ArgumentNullException.ThrowIfNull(pass);
        ArgumentNullException.ThrowIfNull(pipeline);
        // An empty range list binds and draws nothing.
        if (ranges.IsEmpty)
        {
            return 0;
        }
        // The mesh is bound as a whole; each range is checked on its own below.
        var whole = call with { IndexOffset = 0, IndexCount = 0 };
        // Bind never checks ranges here, so a false result is not expected on this path.
        if (!Bind(pass, pipeline, whole, push, frameCounter, checkRange: false, frameGroup))
        {
            return 0;
        }

        // Without a ring every range is its own draw; with one, the arguments are
        // collected (growing by doubling) and issued as one indirect draw.
        var emitted = 0;
        foreach (var range in ranges)
        {
            // A range outside the index capacity would read other vertices' data,
            // so it is dropped and counted instead.
            if (!InBounds(call.Mesh, range.IndexOffset, range.IndexCount))
            {
                // A zero-length range is skipped without counting as dropped; only nonzero
                // out-of-bounds ranges count.
                if (range.IndexCount > 0)
                {
                    DroppedRanges++;
                }
                continue;
            }
            if (_multiDraw is null)
            {
                pass.DrawIndexed(range.IndexCount, firstIndex: range.IndexOffset);
            }
            else
            {
                if (emitted == _arguments.Length)
                {
                    // Arguments are filled in order, so the array needs to grow only when emitted
                    // reaches its length; 64 becomes 128, then 256.
                    Array.Resize(ref _arguments, _arguments.Length * 2);
                }
                _arguments[emitted] = new RhiDrawIndexedArguments(
                    (uint)range.IndexCount, 1, (uint)range.IndexOffset, 0, 0);
            }
            // Counted on both paths, so the return value is the number of ranges actually drawn.
            emitted++;
        }
        if (_multiDraw is not null && emitted > 0)
        {
            // A single range is drawn directly rather than through the ring, so no indirect slot
            // is used for it.
            if (emitted == 1)
            {
                var only = _arguments[0];
                pass.DrawIndexed((int)only.IndexCount, 1, (int)only.FirstIndex, 0, 0);
            }
            else
            {
                // Only the first emitted entries are written; older contents beyond them in the
                // array are left unused.
                var (buffer, index) = _multiDraw.Write(_arguments.AsSpan(0, emitted));
                pass.DrawIndexedIndirect(buffer, index, emitted);
            }
        }
        return emitted;
    }

    /// <summary>True when the draw range fits inside the mesh's index capacity.</summary>
    public static bool InBounds(RhiMesh mesh, int indexOffset, int indexCount)
    {
        ArgumentNullException.ThrowIfNull(mesh);

        // Checks offset and count separately before adding, but the sum is int arithmetic, so
        // values near int.MaxValue wrap.
        return indexCount > 0
            && indexOffset >= 0
            && indexOffset + indexCount <= mesh.IndexCapacity;
    }

    /// <summary>Resolves the material bind group for three texture handles, through a
    /// small direct-mapped table in front of the shared cache.</summary>
    internal IRhiBindGroup Material(TextureHandle diffuse, TextureHandle lightmap, TextureHandle detail)
    {
        // A release MUST drop these too: a released handle's id is recycled, so a
        // surviving entry would alias whatever texture lands on the slot -- wrong
        // texture, no error anywhere. The reason the tables track the generation.
        if (_materials.Generation != _recentGeneration)
        {
            Array.Clear(_recent);
            _recentGeneration = _materials.Generation;
        }
        // Each id is multiplied by a different odd constant before the XOR, so swapping the same
        // ids between slots lands on different entries; the top 12 bits choose one of 4096
        // entries.
        var hash = unchecked(diffuse.Id * 0x9E3779B1u ^ lightmap.Id * 0x85EBCA77u ^ detail.Id * 0xC2B2AE3Du);
        ref var entry = ref _recent[(int)(hash >> (32 - RecentMaterialBits))];

        // A null Group marks an empty entry after Array.Clear, so handle equality alone cannot
        // return a stale result.
        if (entry.Group is not null && entry.Diffuse == diffuse && entry.Lightmap == lightmap && entry.Detail == detail)
        {
            return entry.Group;
        }

        var group = _materials.Get(_textures.Resolve(diffuse), _textures.Resolve(lightmap), _textures.Resolve(detail));
        // A collision overwrites the previous entry; the table holds only the latest material for
        // each hash slot.
        entry = new RecentMaterial(diffuse, lightmap, detail, group);
        return group;
    }

     private readonly record struct RecentMaterial(
        TextureHandle Diffuse,
        TextureHandle Lightmap,
        TextureHandle Detail,
        IRhiBindGroup Group);

    /// <summary>
    /// Draw ranges dropped because they did not fit inside the mesh's index
    /// capacity; the counter makes the drop visible rather than silent.
    /// </summary>
    public int DroppedRanges { get; private set; }

    /// <summary>Opt into the indirect path.</summary>
    internal void UseMultiDraw(IndirectDrawRing ring) => _multiDraw = ring;

    private bool Bind(IRhiRenderPassEncoder pass, IRhiRenderPipeline pipeline,
                      in MeshDrawCall call, ReadOnlySpan<byte> push, ulong frameCounter,
                      bool checkRange = true, IRhiBindGroup? frameGroup = null)
    {
        if (checkRange && !InBounds(call.Mesh, call.IndexOffset, call.IndexCount))
        {
            if (call.IndexCount > 0)
            {
                DroppedRanges++;
            }
            return false;
        }

        pass.SetPipeline(pipeline);
        // The material resolves through the recent table, which is cleared whenever the cache
        // generation has changed since the last lookup.
        pass.SetBindGroup(0, Material(call.Diffuse, call.Lightmap, call.Detail));
        if (frameGroup is not null)
        {
            // Group 1 carries the per-view data, when the caller supplies it.
            pass.SetBindGroup(1, frameGroup);
        }
        if (!push.IsEmpty)
        {
            // Push data is set only when supplied, so a previous draw's push data stays in effect
            // for an empty span.
            pass.SetPushData(push);
        }
        pass.SetVertexBuffer(0, call.Mesh.VertexBuffer);
        // Slot 1 carries the previous vertex buffer alongside the current one in slot 0.
        pass.SetVertexBuffer(1, call.Mesh.PreviousVertexBuffer);
        pass.SetIndexBuffer(call.Mesh.IndexBuffer, RhiIndexFormat.Uint32);
        // Called only after every bind succeeds, so a dropped draw never marks the pose slots for
        // this frame.
        call.Mesh.MarkPoseSlotsBound(frameCounter);
        return true;
    }
}
