/*
 * Keeps the root bindings of one pass and writes them into the owner's command list as graphics or
 * compute root arguments: up to eight bind groups with their dynamic offsets, and a 256-byte
 * push-constant block. BindGroup and Push store a value and apply it at once. BindRoot sets a
 * pipeline's root signature only when it differs by reference from the current one, and on a
 * switch it replays every stored group and the pushed bytes into the new signature. A per-slot
 * dirty mask, set by BindGroup and cleared by UseGroups, decides which groups have their resources
 * reported to the owner's use tracking.
 */
using FentaTec.Rendering.D3D12.Sync;
using FentaTec.Rendering.Rhi;
using Silk.NET.Direct3D12;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>The binding state both pass kinds share.</summary>
internal class D3D12PassState
{
    /// <summary>
    /// Sets the slot count of _groups and the width of the dirty mask; BindGroup rejects any index
    /// at or above it.
    /// </summary>
    private const int MaxGroups = 8;
    internal static long ProbeRoots;
    internal static long ProbeApplies;
    internal static long ProbeTableSets;
    internal static long ProbePushes;
    internal static long ProbePushWords;
    internal static long ProbeBinds;
    internal static long ProbeBindSkips;
    internal static long ProbeDraws;
    internal static long ProbePipelines;
    // What is bound, replayed into every root signature that is set - a pipeline
    // switch happens freely between binds, and a root signature switch discards
    // what was bound. A dirty set cannot tell which slot the discard cleared, so
    // the registered groups are stored per slot.
    private readonly (D3D12RhiBindGroup? Group, uint[] Offsets)[] _groups = new (D3D12RhiBindGroup?, uint[])[MaxGroups];
    /// <summary>
    /// Pushed bytes outlive root signature switches here; 256 bytes hold 64 words.
    /// </summary>
    private readonly byte[] _push = new byte[256];
    /// <summary>
    /// High-water mark of pushed bytes, so a switch replays bytes 0 up to it. Pushes at 0..8 and
    /// 16..24 give 24, and the gap 8..16 is replayed as whatever the array holds there.
    /// </summary>
    private int _pushEnd;
    /// <summary>
    /// Bit i is set when group i was rebound since the last UseGroups.
    /// </summary>
    private int _dirtyGroups;

    protected D3D12PassState(D3D12RhiCommandEncoder owner, bool graphics)
    {
        Owner = owner;
        Graphics = graphics;
    }

    protected D3D12RhiCommandEncoder Owner { get; }
    protected unsafe ID3D12GraphicsCommandList7* List => Owner.List;
    protected bool Graphics { get; }
    protected D3D12RootSignature? Signature { get; private set; }
    protected unsafe void BindRoot(D3D12RhiPipeline pipeline)
    {
        // The comparison is by reference, so pipelines sharing one root signature object switch
        // without rebinding anything.
        if (!ReferenceEquals(pipeline.RootSignature, Signature))
        {
            Signature = pipeline.RootSignature;
            if (Graphics)
            {
                List->SetGraphicsRootSignature(Signature.Native);
            }
            else
            {
                List->SetComputeRootSignature(Signature.Native);
            }
            // Setting a root signature discards all root arguments, so every stored group and the
            // pushed range are written again. Slots the new signature lacks are skipped inside
            // ApplyGroup and ApplyPush.
            for (int i = 0; i < MaxGroups; i++)
            {
                ApplyGroup(i);
            }
            ApplyPush(0, _pushEnd);
        }
        // This runs on every call, not only on a switch, because each pipeline may carry its own
        // constants buffer under a shared signature. A negative Constants means the signature has
        // no such slot.
        if (Signature.Constants >= 0 && pipeline.Constants is { } constants)
        {
            if (Graphics)
            {
                List->SetGraphicsRootConstantBufferView((uint)Signature.Constants, constants.GpuAddress);
            }
            else
            {
                List->SetComputeRootConstantBufferView((uint)Signature.Constants, constants.GpuAddress);
            }
        }
    }

    protected void BindGroup(int index, IRhiBindGroup group, ReadOnlySpan<uint> dynamicOffsets)
    {
        ArgumentNullException.ThrowIfNull(group);
        if ((uint)index >= MaxGroups)
        {
            throw new ArgumentOutOfRangeException(nameof(index), index, $"A pass binds at most {MaxGroups} groups.");
        }
        D3D12RhiBindGroup native = (D3D12RhiBindGroup)group;
        (D3D12RhiBindGroup? bound, uint[] current) = _groups[index];
        // The same group with identical offsets records nothing. On a first bind the stored
        // offsets are null, so it never matches here.
        if (ReferenceEquals(bound, native) && current != null && dynamicOffsets.SequenceEqual(current))
        {
            return;
        }
        // Reuse the array: the dynamic offsets change per draw in a streamed pass,
        // and a fresh array per bind was the pass's only steady allocation.
        if (current == null || current.Length != dynamicOffsets.Length)
        {
            current = dynamicOffsets.ToArray();
        }
        else
        {
            dynamicOffsets.CopyTo(current);
        }
        _groups[index] = (native, current);
        // The slot is marked dirty even before any root signature is set, so UseGroups still
        // reports it; ApplyGroup returns early until BindRoot runs.
        _dirtyGroups |= 1 << index;
        ApplyGroup(index);
    }

    protected void UseGroups(bool all)
    {
        for (int i = 0; i < MaxGroups; i++)
        {
            // When all is true, every stored group is reported regardless of the mask. The mask is
            // cleared either way, so each rebind is reported once.
            if ((all || (_dirtyGroups & (1 << i)) != 0) && _groups[i].Group is { } group)
            {
                Owner.Use(group);
            }
        }
        _dirtyGroups = 0;
    }

    protected void Push(ReadOnlySpan<byte> data, int offset)
    {
        // Offset and length must be multiples of 4 and end within 256 bytes. For example, 12 bytes
        // at offset 248 fail because 260 > 256.
        if (offset < 0 || offset + data.Length > _push.Length || offset % 4 != 0 || data.Length % 4 != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(offset), offset, "Push data is whole words within 256 bytes.");
        }
        data.CopyTo(_push.AsSpan(offset));
        _pushEnd = Math.Max(_pushEnd, offset + data.Length);
        ApplyPush(offset, data.Length);
    }

    private unsafe void ApplyGroup(int index)
    {
        // Nothing is written without a signature, for an empty slot, or for a slot the signature
        // does not declare; BindRoot replays these later.
        if (Signature == null || _groups[index].Group is not { } group || index >= Signature.Groups.Length)
        {
            return;
        }
        D3D12RhiDevice device = Owner.Device;
        D3D12GroupParameters parameters = Signature.Groups[index];
        // A negative Table on either side means there is no descriptor table. group.Table indexes
        // the shader-visible heap.
        if (parameters.Table >= 0 && group.Table >= 0)
        {
            GpuDescriptorHandle handle = device.ShaderHeap.Gpu(group.Table);
            if (Graphics)
            {
                List->SetGraphicsRootDescriptorTable((uint)parameters.Table, handle);
            }
            else
            {
                List->SetComputeRootDescriptorTable((uint)parameters.Table, handle);
            }
        }
        if (parameters.Samplers >= 0 && group.Samplers is { } samplers)
        {
            GpuDescriptorHandle handle = device.SamplerHeap.Gpu(samplers.Start);
            if (Graphics)
            {
                List->SetGraphicsRootDescriptorTable((uint)parameters.Samplers, handle);
            }
            else
            {
                List->SetComputeRootDescriptorTable((uint)parameters.Samplers, handle);
            }
        }
        uint[] offsets = _groups[index].Offsets;
        // Dynamic entries pair with DynamicAddresses by position. A negative slot skips the entry,
        // and a missing offset counts as zero; address 4096 with offset 256 gives 4352.
        for (int i = 0; i < parameters.Dynamic.Length; i++)
        {
            (int slot, RootParameterType kind) = parameters.Dynamic[i];
            if (slot < 0)
            {
                continue;
            }
            ulong address = group.DynamicAddresses[i] + (uint)(i < offsets.Length ? (int)offsets[i] : 0);
            // Any kind other than CBV or UAV is bound as an SRV root descriptor.
            if (kind == RootParameterType.TypeCbv)
            {
                if (Graphics)
                {
                    List->SetGraphicsRootConstantBufferView((uint)slot, address);
                }
                else
                {
                    List->SetComputeRootConstantBufferView((uint)slot, address);
                }
            }
            else if (kind == RootParameterType.TypeUav)
            {
                if (Graphics)
                {
                    List->SetGraphicsRootUnorderedAccessView((uint)slot, address);
                }
                else
                {
                    List->SetComputeRootUnorderedAccessView((uint)slot, address);
                }
            }
            else
            {
                if (Graphics)
                {
                    List->SetGraphicsRootShaderResourceView((uint)slot, address);
                }
                else
                {
                    List->SetComputeRootShaderResourceView((uint)slot, address);
                }
            }
        }
    }

    private unsafe void ApplyPush(int offset, int length)
    {
        if (Signature == null || Signature.Push < 0 || length == 0)
        {
            return;
        }
        // Whole words from the offset to what was pushed.
        int words = Math.Min(length / 4, Signature.PushWords - offset / 4);
        if (words <= 0)
        {
            return;
        }
        // The pointer starts at the byte offset and the destination offset is given in words, so
        // each constant lands at the position it holds in _push.
        fixed (byte* data = &_push[offset])
        {
            if (Graphics)
            {
                List->SetGraphicsRoot32BitConstants((uint)Signature.Push, (uint)words, data, (uint)(offset / 4));
            }
            else
            {
                List->SetComputeRoot32BitConstants((uint)Signature.Push, (uint)words, data, (uint)(offset / 4));
            }
        }
    }
}
