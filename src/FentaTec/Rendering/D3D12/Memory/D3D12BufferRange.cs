using System.Collections.Generic;
using Silk.NET.Direct3D12;

namespace FentaTec.Rendering.D3D12.Memory;

/// <summary>
/// A range of a pooled buffer.
/// </summary>
internal readonly record struct D3D12BufferRange(D3D12BufferBlock Block, ulong Offset, ulong Size);

/// <summary>
/// One pool block buffer, carved by a first-fit free list at the alignment each caller
/// asks for.
/// </summary>
internal sealed unsafe class D3D12BufferBlock
{
    /// <summary>
    /// Free spans kept sorted by start and never adjacent, because Free merges neighbours.
    /// </summary>
    private readonly List<(ulong Start, ulong Size)> _free;

    public D3D12BufferBlock(ID3D12Resource* resource, ulong size, byte* mapped)
    {
        Resource = resource;
        Size = size;
        Mapped = mapped;
        GpuAddress = resource->GetGPUVirtualAddress();
        _free = [(0, size)];
    }

    /// <summary>
    /// Release is assumed to be an extension on this block defined elsewhere; this class never
    /// frees Resource itself.
    /// </summary>
    public ID3D12Resource* Resource { get; private set; }

    public ulong Size { get; }

    /// <summary>The base the upload allocator copies into; null on the default heap.</summary>
    public byte* Mapped { get; }

    /// <summary>The buffer's address, which vertex and constant views are bound from.</summary>
    public ulong GpuAddress { get; }

    /// <summary>
    /// Counts the requested sizes only; alignment padding stays on the free list and is not counted
    /// as used.
    /// </summary>
    public ulong Used { get; private set; }

    public bool TryAllocate(ulong size, ulong alignment, out ulong offset)
    {
        for (int i = 0; i < _free.Count; i++)
        {
            (ulong start, ulong space) = _free[i];
            // Alignment must be a power of two for this mask. For example, start 100 with
            // alignment 512 gives 512, so the padding is 412.
            ulong aligned = (start + (alignment - 1)) & ~(alignment - 1);
            ulong padding = aligned - start;
            if (space < padding + size)
            {
                continue;
            }

            _free.RemoveAt(i);
            ulong remainder = space - padding - size;
            if (remainder > 0)
            {
                // The remainder is inserted first and the padding before it at the same index,
                // which keeps the list sorted by start.
                _free.Insert(i, (aligned + size, remainder));
            }

            if (padding > 0)
            {
                _free.Insert(i, (start, padding));
            }

            Used += size;
            offset = aligned;
            return true;
        }

        offset = 0;
        return false;
    }

    public void Free(ulong start, ulong size)
    {
        // The caller must pass back exactly the offset and size it was given, or Used and the free
        // list go out of step.
        Used -= size;

        int i = 0;
        while (i < _free.Count && _free[i].Start < start)
        {
            i++;
        }

        _free.Insert(i, (start, size));
        if (i + 1 < _free.Count && start + size == _free[i + 1].Start)
        {
            _free[i] = (start, size + _free[i + 1].Size);
            _free.RemoveAt(i + 1);
        }

        if (i > 0 && _free[i - 1].Start + _free[i - 1].Size == start)
        {
            _free[i - 1] = (_free[i - 1].Start, _free[i - 1].Size + _free[i].Size);
            _free.RemoveAt(i);
        }
    }
}
