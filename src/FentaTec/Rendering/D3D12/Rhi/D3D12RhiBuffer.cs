using FentaTec.Rendering.D3D12.Interop;
using FentaTec.Rendering.D3D12.Memory;
using FentaTec.Rendering.Rhi;
using Silk.NET.Direct3D12;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>
/// A buffer: either a committed resource of its own or a range of a pool block. Host-visible
/// buffers (upload and readback heaps) stay mapped for their whole life.
/// </summary>
/// <remarks>
/// Released through <see cref="D3D12RhiDevice.Retire"/>, since a frame in flight may still read it.
/// </remarks>
internal sealed unsafe class D3D12RhiBuffer : IRhiBuffer
{
    private readonly D3D12RhiDevice _device;
    private readonly D3D12BufferPool? _pool;
    private readonly D3D12BufferRange _range;
    private ID3D12Resource* _resource;
    private bool _disposed;

    /// <summary>A buffer that is a committed resource of its own, <paramref name="allocated"/> bytes long.</summary>
    public D3D12RhiBuffer(D3D12RhiDevice device, ID3D12Resource* resource, in RhiBufferDescriptor descriptor,
        HeapType heap, ulong allocated)
    {
        _device = device;
        _resource = resource;
        Descriptor = descriptor;
        Heap = heap;
        AllocatedBytes = allocated;
        GpuAddress = resource->GetGPUVirtualAddress();
        // Readback buffers are read whole by the host; upload buffers are only written, so the read
        // range handed to Map is empty. The default heap cannot be mapped.
        if (heap != HeapType.Default)
        {
            void* data = null;
            Silk.NET.Direct3D12.Range read = heap == HeapType.Readback ? new() { Begin = 0, End = (nuint)allocated } : default;
            D3D12Check.Ok(resource->Map(0, &read, &data), $"ID3D12Resource::Map ('{descriptor.Label}')");
            Mapped = (byte*)data;
        }
    }

    /// <summary>A buffer that is <paramref name="range"/> of a pool block.</summary>
    public D3D12RhiBuffer(D3D12RhiDevice device, D3D12BufferPool pool, D3D12BufferRange range,
        in RhiBufferDescriptor descriptor, HeapType heap)
    {
        _device = device;
        _pool = pool;
        _range = range;
        _resource = range.Block.Resource;
        Descriptor = descriptor;
        Heap = heap;
        AllocatedBytes = range.Size;
        Offset = range.Offset;
        GpuAddress = range.Block.GpuAddress + range.Offset;
        Mapped = range.Block.Mapped is null ? null : range.Block.Mapped + range.Offset;
    }

    public RhiBufferDescriptor Descriptor { get; }

    public string Label => Descriptor.Label;

    /// <summary>The size asked for; <see cref="AllocatedBytes"/> may be larger after rounding.</summary>
    public ulong SizeInBytes => Descriptor.SizeInBytes;

    public RhiBufferUsage Usage => Descriptor.Usage;

    /// <summary>The heap the buffer lives in.</summary>
    public HeapType Heap { get; }

    /// <summary>The resource the buffer lies in: its own, or its pool block's.</summary>
    public ID3D12Resource* Resource => _resource;

    /// <summary>Where the buffer starts within <see cref="Resource"/>.</summary>
    public ulong Offset { get; }

    /// <summary>The bytes the buffer holds in its resource.</summary>
    public ulong AllocatedBytes { get; }

    /// <summary>The GPU address of the buffer's first byte.</summary>
    public ulong GpuAddress { get; }

    /// <summary>The host mapping of the buffer's first byte; null on the default heap.</summary>
    public byte* Mapped { get; }

    /// <summary>The shader heap slot of the buffer's raw view, or -1 when it has none.</summary>
    public int BindlessDescriptor { get; set; } = -1;

    /// <inheritdoc/>
    public ulong ShaderHandle { get; set; }

    /// <summary>The ticket of the last submission that wrote the buffer; a readback waits for it.</summary>
    public ulong WriteTicket { get; set; }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        // Copied into locals so the queued release holds the values, not this object.
        D3D12RhiDevice device = _device;
        D3D12BufferPool? pool = _pool;
        D3D12BufferRange range = _range;
        nint resource = (nint)_resource;
        int slot = BindlessDescriptor;
        _resource = null;
        device.Retire(() =>
        {
            if (slot >= 0)
            {
                device.ShaderHeap.Free(slot, 1);
            }
            if (pool is not null)
            {
                pool.Free(range);
            }
            else
            {
                ID3D12Resource* owned = (ID3D12Resource*)resource;
                D3D12Check.Release(ref owned);
            }
        });
    }
}
