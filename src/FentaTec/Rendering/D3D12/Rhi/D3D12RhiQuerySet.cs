using FentaTec.Rendering.D3D12.Interop;
using FentaTec.Rendering.Rhi;
using Silk.NET.Direct3D12;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>A query heap of timestamp or occlusion queries.</summary>
internal sealed unsafe class D3D12RhiQuerySet : IRhiQuerySet
{
    private readonly D3D12RhiDevice _device;
    private ID3D12QueryHeap* _heap;

    public D3D12RhiQuerySet(D3D12RhiDevice device, ID3D12QueryHeap* heap, in RhiQuerySetDescriptor descriptor)
    {
        _device = device;
        _heap = heap;
        Type = descriptor.Type;
        Count = descriptor.Count;
        Label = descriptor.Label;
    }

    public ID3D12QueryHeap* Heap => _heap;

    /// <summary>The query type the heap's queries are begun, ended and resolved as.</summary>
    public QueryType NativeType => Type == RhiQueryType.Timestamp ? QueryType.Timestamp : QueryType.Occlusion;

    public RhiQueryType Type { get; }

    public int Count { get; }

    public string Label { get; }

    public void Dispose()
    {
        nint heap = (nint)_heap;
        if (heap == 0)
        {
            return;
        }
        _heap = null;
        // Released through the retire queue, since frames in flight may still write or resolve it.
        _device.Retire(() =>
        {
            ID3D12QueryHeap* owned = (ID3D12QueryHeap*)heap;
            D3D12Check.Release(ref owned);
        });
    }
}
