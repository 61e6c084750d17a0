using FentaTec.Rendering.D3D12.Interop;
using FentaTec.Rendering.D3D12.Sync;
using Silk.NET.Direct3D12;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>Executing recorded lists, and the lists' pool.</summary>
internal sealed unsafe partial class D3D12RhiDevice
{
    /// <summary>
    /// Executes one recorded list. Where a texture the list uses is not in the layout the list
    /// expects it in, a list of transitions is executed ahead of it (and added to
    /// <paramref name="executed"/>); each texture is then left in the layout the list ends it in.
    /// </summary>
    private void ExecuteOne(D3D12RhiCommandBuffer buffer, List<(nint Allocator, nint List)> executed)
    {
        var transitions = new List<TextureBarrier>();
        foreach (D3D12LayoutHandOff handOff in buffer.HandOffs)
        {
            var texture = (D3D12RhiTexture)handOff.Texture;
            if (texture.Layout != handOff.First)
            {
                // Work already submitted has finished with the texture by the time this list
                // starts; an undefined layout has no earlier access to wait for.
                var undefined = texture.Layout == BarrierLayout.Undefined;
                transitions.Add(new TextureBarrier
                {
                    SyncBefore = undefined ? BarrierSync.None : BarrierSync.All,
                    AccessBefore = undefined ? BarrierAccess.NoAccess : BarrierAccess.Common,
                    SyncAfter = handOff.FirstSync,
                    AccessAfter = handOff.FirstAccess,
                    LayoutBefore = texture.Layout,
                    LayoutAfter = handOff.First,
                    PResource = (ID3D12Resource*)handOff.Resource,
                    Subresources = new() { IndexOrFirstMipLevel = uint.MaxValue },
                });
            }
            texture.Layout = handOff.Last;
        }

        if (transitions.Count > 0)
        {
            TakeList(out var allocator, out var list);
            fixed (TextureBarrier* barriers = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(transitions))
            {
                var group = new BarrierGroup
                {
                    Type = BarrierType.Texture, NumBarriers = (uint)transitions.Count, PTextureBarriers = barriers,
                };
                list->Barrier(1, &group);
            }
            D3D12Check.Ok(list->Close(), "ID3D12GraphicsCommandList::Close (layout hand-off)");
            var handOffList = (ID3D12CommandList*)list;
            Context.Queue->ExecuteCommandLists(1, &handOffList);
            executed.Add(((nint)allocator, (nint)list));
        }

        var recorded = (ID3D12CommandList*)buffer.List;
        Context.Queue->ExecuteCommandLists(1, &recorded);
    }

    /// <summary>Releases the idle lists and allocators; the GPU is idle by then.</summary>
    private void DisposeLists()
    {
        while (_lists.Count > 0)
        {
            var list = (ID3D12GraphicsCommandList7*)_lists.Pop();
            D3D12Check.Release(ref list);
        }
        foreach (var (_, handle) in _allocators)
        {
            var allocator = (ID3D12CommandAllocator*)handle;
            D3D12Check.Release(ref allocator);
        }
        _allocators.Clear();
    }
}
