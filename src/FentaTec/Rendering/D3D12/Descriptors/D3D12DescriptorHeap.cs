/*
 * Creates one descriptor heap and hands out runs of consecutive slot indices from a free list of
 * (start, count) ranges kept sorted by start. Allocate takes the first range large enough,
 * shrinking it from the front or removing it when it is used up exactly. Free puts a range back in
 * sorted order and merges it with any neighbour it touches. Cpu and Gpu turn a slot index into a
 * handle by adding the index times the device's increment to the heap's start address. InUse
 * counts allocated slots, and Dispose releases the heap.
 */
using System;
using System.Collections.Generic;
using FentaTec.Rendering.D3D12.Interop;
using Silk.NET.Direct3D12;

namespace FentaTec.Rendering.D3D12.Descriptors;

/// <summary>
/// One D3D12 descriptor heap of a single type, sub-allocated first-fit as descriptor ranges. GPU handles
/// from <see cref="Gpu(int)"/> start at the heap base for a shader-visible heap, or at 0 otherwise.
/// </summary>
internal sealed unsafe class D3D12DescriptorHeap : IDisposable
{
    private ID3D12DescriptorHeap* _heap;
    private readonly ulong _cpuStart;
    private readonly ulong _gpuStart;
    private readonly uint _increment;
    /// <summary>
    /// Starts as one range covering the whole heap; entries stay sorted by Start, and each Free
    /// merges touching ranges.
    /// </summary>
    private readonly List<(int Start, int Count)> _free = [];

    public D3D12DescriptorHeap(ID3D12Device10* device, DescriptorHeapType type, int capacity,
        bool shaderVisible, string label)
    {
        DescriptorHeapDesc desc = new()
        {
            Type = type,
            NumDescriptors = (uint)capacity,
            Flags = shaderVisible ? DescriptorHeapFlags.ShaderVisible : DescriptorHeapFlags.None,
        };
        ID3D12DescriptorHeap* heap = null;
        Guid iid = ID3D12DescriptorHeap.Guid;
        D3D12Check.Ok(device->CreateDescriptorHeap(&desc, &iid, (void**)&heap), $"CreateDescriptorHeap ({label})");
        _heap = heap;
        D3D12Names.Set((ID3D12Object*)heap, label);

        Capacity = capacity;
        ShaderVisible = shaderVisible;
        // The byte stride between slots depends on the device and the heap type, so it is queried
        // here rather than fixed.
        _increment = device->GetDescriptorHandleIncrementSize(type);
        _cpuStart = heap->GetCPUDescriptorHandleForHeapStart().Ptr;
        _gpuStart = shaderVisible ? heap->GetGPUDescriptorHandleForHeapStart().Ptr : 0;
        _free.Add((0, capacity));
    }

    public ID3D12DescriptorHeap* Heap => _heap;
    public int Capacity { get; }
    public bool ShaderVisible { get; }
    public int InUse { get; private set; }

    /// <summary>Reserves <paramref name="count"/> consecutive slots (first-fit) and returns the first index.</summary>
    public int Allocate(int count)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        for (int i = 0; i < _free.Count; i++)
        {
            (int start, int free) = _free[i];
            if (free < count)
            {
                continue;
            }
            if (free == count)
            {
                _free.RemoveAt(i);
            }
            else
            {
                // For example, a range (10, 8) asked for 3 returns 10 and leaves (13, 5).
                _free[i] = (start + count, free - count);
            }
            InUse += count;
            return start;
        }
        throw new GraphicsDeviceException(
            $"A descriptor heap of {Capacity} is out of room for {count} more ({InUse} in use).");
    }

    public void Free(int start, int count)
    {
        // A zero or negative count returns without changing InUse or the list.
        if (count <= 0)
        {
            return;
        }
        InUse -= count;
        int i = 0;
        // Scans for the first range that starts at or after start, so inserting there keeps the
        // list sorted.
        while (i < _free.Count && _free[i].Start < start) { i++; }
        _free.Insert(i, (start, count));
        // Coalesce adjacent ranges.
        if (i + 1 < _free.Count && start + count == _free[i + 1].Start)
        {
            _free[i] = (start, count + _free[i + 1].Count);
            _free.RemoveAt(i + 1);
        }
        // With free ranges (0,4) and (8,2), freeing (4,4) first merges with the next range into
        // (4,6), then with the previous one into (0,10).
        if (i > 0 && _free[i - 1].Start + _free[i - 1].Count == start)
        {
            _free[i - 1] = (_free[i - 1].Start, _free[i - 1].Count + _free[i].Count);
            _free.RemoveAt(i);
        }
    }

    /// <summary>
    /// For example, slot 3 with an increment of 32 lies 96 bytes past the start.
    /// </summary>
    public CpuDescriptorHandle Cpu(int index) =>
        new() { Ptr = (nuint)(_cpuStart + (ulong)index * _increment) };

    public GpuDescriptorHandle Gpu(int index) =>
        new() { Ptr = _gpuStart + (ulong)index * _increment };

    public void Dispose() => D3D12Check.Release(ref _heap);
}
