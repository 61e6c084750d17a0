using FentaTec.Rendering.D3D12.Interop;
using Silk.NET.Direct3D12;

namespace FentaTec.Rendering.D3D12.Memory;

/// <summary>Releasing a pool block, which the block itself never does.</summary>
internal static class D3D12BufferBlockRelease
{
    /// <summary>Releases the block's resource (and with it the block's mapping).</summary>
    public static unsafe void Release(this D3D12BufferBlock block)
    {
        ID3D12Resource* resource = block.Resource;
        D3D12Check.Release(ref resource);
    }
}
