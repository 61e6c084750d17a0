// Stand-in for the Silk.NET.DXGI package: the COM interfaces the Direct3D 12 backend (FentaTec.Rendering.D3D12) calls.
// No instance of any of them can be had here (CreateDXGIFactory2 fails), so each member throws.

using System;
using Silk.NET.Core.Native;

namespace Silk.NET.DXGI;

/// <summary>IDXGIFactory6.</summary>
public unsafe struct IDXGIFactory6
{
    public static readonly Guid Guid = new("c1b6694f-ff09-44a9-b03c-77900a0a1d17");

    public void** LpVtbl;

    public int EnumAdapterByGpuPreference(uint adapter, GpuPreference preference, Guid* riid, void** ppvAdapter)
        => throw Unavailable.Interface(nameof(IDXGIFactory6));

    public int CheckFeatureSupport(uint feature, void* pFeatureSupportData, uint featureSupportDataSize)
        => throw Unavailable.Interface(nameof(IDXGIFactory6));

    public int CreateSwapChainForHwnd(IUnknown* pDevice, nint hWnd, SwapChainDesc1* pDesc,
        SwapChainFullscreenDesc* pFullscreenDesc, void* pRestrictToOutput, IDXGISwapChain1** ppSwapChain)
        => throw Unavailable.Interface(nameof(IDXGIFactory6));

    public int MakeWindowAssociation(nint windowHandle, uint flags)
        => throw Unavailable.Interface(nameof(IDXGIFactory6));
}

/// <summary>IDXGIAdapter1.</summary>
public unsafe struct IDXGIAdapter1
{
    public static readonly Guid Guid = new("29038f61-3839-4626-91fd-086879011a05");

    public void** LpVtbl;

    public int QueryInterface(Guid* riid, void** ppvObject) => throw Unavailable.Interface(nameof(IDXGIAdapter1));

    public int GetDesc1(AdapterDesc1* pDesc) => throw Unavailable.Interface(nameof(IDXGIAdapter1));
}

/// <summary>IDXGIAdapter3.</summary>
public unsafe struct IDXGIAdapter3
{
    public static readonly Guid Guid = new("645967a4-1392-4310-a798-8053ce3e93fd");

    public void** LpVtbl;

    public int QueryVideoMemoryInfo(uint nodeIndex, MemorySegmentGroup memorySegmentGroup, QueryVideoMemoryInfo* pVideoMemoryInfo)
        => throw Unavailable.Interface(nameof(IDXGIAdapter3));
}

/// <summary>IDXGISwapChain1.</summary>
public unsafe struct IDXGISwapChain1
{
    public void** LpVtbl;

    public int QueryInterface(Guid* riid, void** ppvObject) => throw Unavailable.Interface(nameof(IDXGISwapChain1));
}

/// <summary>IDXGISwapChain3.</summary>
public unsafe struct IDXGISwapChain3
{
    public static readonly Guid Guid = new("94d99bdb-f1f8-4ab0-b236-7da0170edab1");

    public void** LpVtbl;

    public uint GetCurrentBackBufferIndex() => throw Unavailable.Interface(nameof(IDXGISwapChain3));

    public int Present(uint syncInterval, uint flags) => throw Unavailable.Interface(nameof(IDXGISwapChain3));

    public int ResizeBuffers(uint bufferCount, uint width, uint height, Format newFormat, uint swapChainFlags)
        => throw Unavailable.Interface(nameof(IDXGISwapChain3));

    public int GetDesc1(SwapChainDesc1* pDesc) => throw Unavailable.Interface(nameof(IDXGISwapChain3));

    public int GetBuffer(uint buffer, Guid* riid, void** ppSurface) => throw Unavailable.Interface(nameof(IDXGISwapChain3));

    public int SetMaximumFrameLatency(uint maxLatency) => throw Unavailable.Interface(nameof(IDXGISwapChain3));

    public void* GetFrameLatencyWaitableObject() => throw Unavailable.Interface(nameof(IDXGISwapChain3));
}
