using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Rendering.D3D12.Interop;
using Silk.NET.Direct3D12;
using Silk.NET.DXGI;

namespace FentaTec.Rendering.D3D12.Memory;

/// <summary>
/// Buffer memory taken from shared committed blocks instead of one committed resource
/// per buffer. Each block is one 32 MiB buffer carved at a 512-byte alignment.
///
/// The default-heap and upload pools follow the same pattern; the heap type is the only
/// difference. Upload blocks stay mapped for their whole life.
/// </summary>
internal sealed unsafe class D3D12BufferPool : IDisposable
{
    /// <summary>The pool block size.</summary>
    public const ulong BlockSize = 32UL << 20;

    /// <summary>
    /// Requests above this size are expected to get their own resource; Allocate does not check it.
    /// </summary>
    public const ulong MaxPooledSize = 16UL << 20;

    /// <summary>Suballocation placement alignment.</summary>
    public const ulong Alignment = 512;

    private readonly ID3D12Device10* _device;
    private readonly HeapType _heap;
    private readonly string _label;
    private readonly List<D3D12BufferBlock> _blocks = [];

    public D3D12BufferPool(ID3D12Device10* device, HeapType heap, string label)
    {
        _device = device;
        _heap = heap;
        _label = label;
    }

    public int Blocks => _blocks.Count;

    public ulong Used => _blocks.Aggregate(0UL, (sum, block) => sum + block.Used);

    public D3D12BufferRange Allocate(ulong size)
    {
        // Rounds the size up to a multiple of 512, so 1000 bytes becomes 1024 and every range
        // stays aligned.
        size = (size + (Alignment - 1)) & ~(Alignment - 1);

        foreach (D3D12BufferBlock block in _blocks)
        {
            if (block.TryAllocate(size, Alignment, out ulong offset))
            {
                return new D3D12BufferRange(block, offset, size);
            }
        }

        D3D12BufferBlock created = CreateBlock();
        _blocks.Add(created);
        // Only a size over 32 MiB can fail here, because a fresh block is one whole free span.
        return created.TryAllocate(size, Alignment, out ulong first)
            ? new D3D12BufferRange(created, first, size)
            : throw new GraphicsDeviceException($"A {size}-byte buffer does not fit a fresh {BlockSize}-byte pool block.");
    }

    /// <summary>
    /// Returns a range. An emptied block is released unless it is the last one of its pool.
    /// </summary>
    public void Free(D3D12BufferRange range)
    {
        range.Block.Free(range.Offset, range.Size);
        // The last block is kept even when empty, so alternating allocate and free does not create
        // and destroy a block each time.
        if (range.Block.Used == 0 && _blocks.Count > 1)
        {
            _blocks.Remove(range.Block);
            range.Block.Release();
        }
    }

    public void Dispose()
    {
        foreach (D3D12BufferBlock block in _blocks)
        {
            block.Release();
        }

        _blocks.Clear();
    }

    private D3D12BufferBlock CreateBlock()
    {
        ResourceDesc1 description = new()
        {
            Dimension = ResourceDimension.Buffer,
            Width = BlockSize,
            Height = 1,
            DepthOrArraySize = 1,
            MipLevels = 1,
            Format = Format.FormatUnknown,
            SampleDesc = new SampleDesc(1, 0),
            Layout = TextureLayout.LayoutRowMajor,
        };

        HeapProperties heap = new() { Type = _heap };
        ID3D12Resource* resource = null;
        Guid guid = ID3D12Resource.Guid;
        D3D12Check.Ok(
            _device->CreateCommittedResource3(
                &heap,
                HeapFlags.CreateNotZeroed,
                &description,
                BarrierLayout.Undefined,
                null,
                null,
                0,
                null,
                &guid,
                (void**)&resource),
            "CreateCommittedResource3 (buffer pool '" + _label + "')");

        D3D12Names.Set((ID3D12Object*)resource, _label + " pool " + _blocks.Count);
        D3D12Residency.High(_device, resource);

        byte* mapped = null;
        if (_heap != HeapType.Default)
        {
            void* data = null;
            // An empty read range tells the driver the CPU will not read through this mapping.
            Silk.NET.Direct3D12.Range read = default;
            D3D12Check.Ok(resource->Map(0, &read, &data), "ID3D12Resource::Map (buffer pool)");
            // The block is never unmapped; the mapping is dropped when the resource is released.
            mapped = (byte*)data;
        }

        return new D3D12BufferBlock(resource, BlockSize, mapped);
    }
}
