// Stand-in for the Silk.NET.DXGI package: the structures the Direct3D 12 backend (FentaTec.Rendering.D3D12) fills or
// reads, with the fields it names.

using Silk.NET.Core.Native;

namespace Silk.NET.DXGI;

/// <summary>DXGI_SAMPLE_DESC.</summary>
public struct SampleDesc
{
    public uint Count;
    public uint Quality;

    public SampleDesc(uint count, uint quality)
    {
        Count = count;
        Quality = quality;
    }
}

/// <summary>DXGI_SWAP_CHAIN_DESC1.</summary>
public struct SwapChainDesc1
{
    public uint Width;
    public uint Height;
    public Format Format;
    public SampleDesc SampleDesc;
    public uint BufferUsage;
    public uint BufferCount;
    public Scaling Scaling;
    public SwapEffect SwapEffect;
    public uint Flags;
}

/// <summary>DXGI_SWAP_CHAIN_FULLSCREEN_DESC; the backend passes none.</summary>
public struct SwapChainFullscreenDesc
{
}

/// <summary>DXGI_ADAPTER_DESC1.</summary>
public unsafe struct AdapterDesc1
{
    public fixed char Description[128];
    public Luid AdapterLuid;
    public uint Flags;
}

/// <summary>DXGI_QUERY_VIDEO_MEMORY_INFO.</summary>
public struct QueryVideoMemoryInfo
{
    public ulong Budget;
    public ulong CurrentUsage;
}
