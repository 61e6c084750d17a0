using System.Collections.Generic;
using FentaTec.Rendering.D3D12.Sync;
using FentaTec.Rendering.Rhi;
using Silk.NET.Direct3D12;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>
/// One recorded command list, with the allocator it was recorded from, the buffers it
/// writes and the layout hand-offs it carries.
/// </summary>
internal sealed unsafe class D3D12RhiCommandBuffer : IRhiCommandBuffer
{
    /// <summary>
    /// The lists are kept by reference, not copied, so later changes by the caller show through
    /// this command buffer.
    /// </summary>
    public D3D12RhiCommandBuffer(
        ID3D12GraphicsCommandList7* list,
        ID3D12CommandAllocator* allocator,
        string label,
        List<D3D12RhiBuffer> written,
        List<D3D12LayoutHandOff> handOffs)
    {
        List = list;
        HandOffs = handOffs;
        Allocator = allocator;
        Label = label;
        Written = written;
    }

    public ID3D12GraphicsCommandList7* List { get; }

    public ID3D12CommandAllocator* Allocator { get; }

    public List<D3D12LayoutHandOff> HandOffs { get; }

    public List<D3D12RhiBuffer> Written { get; }

    /// <summary>
    /// Set by the submitter; nothing here reads it.
    /// </summary>
    public bool Submitted { get; set; }

    public string Label { get; }

    /// <summary>
    /// Owns nothing: the list and allocator pointers are not released here.
    /// </summary>
    public void Dispose()
    {
    }
}
