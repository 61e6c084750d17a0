using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.RayTracing;

/// <summary>
/// The renderer's ITracedWorld: a world scene of bottom-level geometry and per-frame
/// placements, the cutout masks and colour faces the hit shaders read, and a placeholder
/// scene traced until the world scene is ready.
/// </summary>
internal sealed class TracedWorld : ITracedWorld, IDisposable
{
    private readonly SubmissionClock _clock;
    private readonly Dictionary<uint, TracedMesh> _meshes = new();
    private readonly WorldScene _scene;
    private readonly HashSet<uint> _cutout = new();
    private readonly OpacityMasks _masks;
    private readonly PlaceholderScene _placeholder;
    private readonly TracedAlbedo _albedo;
    private bool _disposed;

    public TracedWorld(
        IRhiDevice device,
        IRhiAccelerationStructures structures,
        int albedoResolution,
        IFentaTecLogger logger)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(structures);
        ArgumentNullException.ThrowIfNull(logger);
        // The clock is shared with the placeholder scene, so both judge which frames the GPU has
        // finished by the same count.
        _clock = new SubmissionClock(device);
        _scene = new WorldScene(device, structures, logger);
        _albedo = new TracedAlbedo(device, albedoResolution);
        _masks = new OpacityMasks(device);
        // A minimal scene traced until the world scene's first geometry arrives.
        _placeholder = new PlaceholderScene(device, structures, _clock);
    }

    /// <summary>
    /// The world scene's finished structure: the last world build. Null until the first
    /// non-empty world build.
    /// </summary>
    public IRhiAccelerationStructure WorldScene => _scene.TopLevel;

    /// <summary>
    /// Whether the world scene has been built over a non-empty scene.
    /// </summary>
    public bool IsWorldReady => _scene.IsReady;

    /// <summary>
    /// Whether the world scene's builds have finished.
    /// </summary>
    public bool IsWorldSettled => _scene.IsSettled;

    /// <summary>
    /// Lifts the per-frame admission ceiling, for instance while a level awaits its first frame.
    /// </summary>
    public void SetUnlimitedAdmission(bool unlimited) => _scene.UnlimitedAdmission = unlimited;

    /// <summary>
    /// The acceleration structure any scene trace is pointed at: the world scene once it is
    /// ready and built, the placeholder scene until then.
    /// </summary>
    public IRhiAccelerationStructure TraceableScene =>
        (_scene.IsReady ? WorldScene : null) ?? _placeholder.TopLevel
        ?? throw new InvalidOperationException("The placeholder scene built no structure.");

    /// <summary>How many placements sit in the world scene; 0 while it is unbuilt.</summary>
    public int PlacementCount => _scene.PlacementCount;

    /// <summary>
    /// Live size and occupancy of the acceleration structures and the albedo atlas.
    /// </summary>
    public TracedWorldStatistics Statistics => new(
        _scene.GeometryCount,
        _scene.SkinnedGeometryCount,
        _scene.CasterGeometryCount,
        _scene.PlacementCount,
        _albedo.Count,
        _albedo.Overflowed,
        _scene.Memory.Accelerations,
        _scene.Memory.Builds,
        _scene.Memory.Scratch);

    /// <summary>
    /// The shader-binding-table record the world scene's hit shader is addressed by.
    /// </summary>
    public ulong HitRecordHandle => _scene.RecordHandle;

    /// <summary>
    /// The cutout opacity-mask atlas the any-hit shaders read: one layer per registered
    /// cutout texture.
    /// </summary>
    public IRhiTextureView CutoutMasks => _masks.View;

    /// <summary>
    /// The textures' reduced colour faces, one per registered texture, that the hit shader
    /// fetches colour from.
    /// </summary>
    public IRhiTextureView TracedAlbedo => _albedo.View;

    /// <summary>
    /// Registers one texture: a cutout texture also takes an opacity-mask layer, and every
    /// texture takes a colour face. A texture seen before keeps its layers.
    /// </summary>
    public void ObserveTexture(uint textureId, ReadOnlySpan<Bgra32> pixels, int width, int height)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Pixel spans shorter than the declared size are ignored here, so neither atlas sees them.
        if (width <= 0 || height <= 0 || pixels.Length < width * height)
        {
            return;
        }

        // A cutout texture is listed in the cutout set even if the mask atlas could not give it a
        // layer; Observe then skips its surfaces.
        if (OpacityMasks.IsCutout(pixels, width, height))
        {
            _cutout.Add(textureId);
            _masks.Register(textureId, pixels, width, height);
        }

        // Every texture, cutout or not, takes a colour face.
        // lint:allow-hotloop-allocation
        _ = _albedo.Register(textureId, pixels, width, height);
    }

    /// <summary>
    /// Drops a texture from both atlases so a level swap can re-register the ids it reuses for
    /// different pixels.
    /// </summary>
    public void ForgetTexture(uint textureId)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _albedo.Release(textureId);
        _masks.Release(textureId);
        _cutout.Remove(textureId);
    }

    /// <summary>
    /// Offers one rendered mesh to the world scene. A cutout surface whose texture has no
    /// mask layer yet is skipped; every other surface carries its mask and colour layers on
    /// the hit record.
    /// </summary>
    public void Observe(uint meshId, in TracedMeshBuffers mesh, in Matrix4f worldTransform,
        in TracedSurface surface, RayMask mask)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        bool cutout = _cutout.Contains(surface.TextureId);
        int maskLayer = -1;
        // Cutout surfaces without a mask layer are left out entirely rather than traced as opaque.
        if (cutout && !_masks.TryGetLayer(surface.TextureId, out maskLayer))
        {
            return;
        }

        // A texture without a colour face still enters the scene, with colour layer -1.
        int colourLayer = _albedo.TryGetLayer(surface.TextureId, out int found) ? found : -1;
        _scene.Observe(meshId, Adapt(meshId, mesh), worldTransform,
            new RayTracedSurface(surface.IndexOffset, surface.IndexCount, !cutout, maskLayer, colourLayer, mesh.Animated, surface.Emissive),
            (byte)mask);
    }

    /// <summary>
    /// Offers one terrain chunk as a bare caster: its geometry and index count only.
    /// </summary>
    public void ObserveCaster(uint meshId, in TracedMeshBuffers mesh, in Matrix4f worldTransform, int indexCount)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _scene.ObserveCaster(meshId, Adapt(meshId, mesh), worldTransform, indexCount);
    }

    /// <summary>
    /// Forgets a mesh the renderer dropped.
    /// </summary>
    public void Forget(uint meshId)
    {
        // No disposal check here, so a mesh can be forgotten during or after teardown without
        // throwing.
        _meshes.Remove(meshId);
        _scene.Forget(meshId);
    }

    /// <summary>Drops the scene's geometry; called when the renderer reports an epoch change.</summary>
    public void Reset()
    {
        // Texture registrations and the cutout set survive a reset; only mesh geometry is dropped.
        _meshes.Clear();
        _scene.Reset();
        // Settling the clock after dropping geometry lets pooled resources count as finished on
        // the next frame.
        _clock.Settle();
    }

    /// <summary>
    /// Advances the submission clock and records the world scene's update into the command
    /// stream, once per frame.
    /// </summary>
    public void RecordSceneUpdate(IRhiCommandEncoder encoder, RhiTimestampWrites? timestamps = null)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The clock advances before recording, so this frame's builds are stamped with a frame the
        // GPU has not finished.
        _clock.Advance();
        _scene.Record(encoder, _clock, timestamps);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The scene is disposed last, after the atlases and placeholder its hit records point
        // into.
        _masks.Dispose();
        _albedo.Dispose();
        _placeholder.Dispose();
        _scene.Dispose();
    }

    private TracedMesh Adapt(uint meshId, TracedMeshBuffers mesh)
    {
        // One wrapper per mesh id is kept and its buffers replaced in place, so the scene sees the
        // same object across frames.
        if (!_meshes.TryGetValue(meshId, out TracedMesh? value))
        {
            value = new TracedMesh();
            _meshes[meshId] = value;
        }

        value.Mesh = mesh;
        return value;
    }

    void ITracedWorld.Observe(uint meshId, in TracedMeshBuffers mesh, in Matrix4f worldTransform,
        in TracedSurface surface, RayMask mask) => Observe(meshId, mesh, worldTransform, surface, mask);

    void ITracedWorld.ObserveCaster(uint meshId, in TracedMeshBuffers mesh, in Matrix4f worldTransform, int indexCount)
        => ObserveCaster(meshId, mesh, worldTransform, indexCount);

    private sealed class TracedMesh : IRayTracedMesh
    {
        public TracedMeshBuffers Mesh { get; set; }

        public IRhiBuffer Vertices => Mesh.Vertices;

        public IRhiBuffer Indices => Mesh.Indices;

        public int VertexCapacity => Mesh.VertexCapacity;

        public int IndexCapacity => Mesh.IndexCapacity;

        public int DrawableIndexCount => Mesh.DrawableIndexCount;

        public bool Animated => Mesh.Animated;

        public bool Storage => Mesh.Storage;

        public int ContentVersion => Mesh.ContentVersion;
    }
}

/// <summary>
/// A snapshot of the traced world's size: its acceleration structures and their occupancy.
/// </summary>
public readonly record struct TracedWorldStatistics(
    int Geometries,
    int Skinned,
    int Casters,
    int Placements,
    int AlbedoLayers,
    bool AlbedoExhausted,
    ulong BottomLevelBytes = 0,
    ulong TopLevelBytes = 0,
    ulong ScratchBytes = 0)
{
    /// <summary>
    /// Sizes print in MiB with one decimal; e.g. 3145728 bytes shows as 3.0.
    /// </summary>
    public override string ToString() =>
        $"{Geometries} geometry(ies), {Skinned} skinned, {Casters} terrain caster(s), {Placements} placement(s), {AlbedoLayers} albedo layer(s), " +
        $"structures {Mib(BottomLevelBytes):0.0} MiB mesh + {Mib(TopLevelBytes):0.0} MiB scene + {Mib(ScratchBytes):0.0} MiB scratch" +
        (AlbedoExhausted ? " (EXHAUSTED -- geometry admitted after that shades from the frame and the cards only)" : string.Empty);

    private static double Mib(ulong bytes) => bytes / (1024.0 * 1024.0);
}
