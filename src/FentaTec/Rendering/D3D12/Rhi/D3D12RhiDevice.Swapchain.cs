using FentaTec.Rendering.D3D12.Interop;
using Silk.NET.Core.Native;
using Silk.NET.DXGI;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>The swapchain a window form of the device presents through.</summary>
internal sealed unsafe partial class D3D12RhiDevice
{
    /// <summary>DXGI_USAGE_RENDER_TARGET_OUTPUT.</summary>
    private const uint RenderTargetOutput = 0x20;

    /// <summary>DXGI_FEATURE_PRESENT_ALLOW_TEARING.</summary>
    private const uint FeaturePresentAllowTearing = 0;

    /// <summary>DXGI_MWA_NO_ALT_ENTER: the program, not DXGI, decides on full screen.</summary>
    private const uint NoAltEnter = 0x2;

    /// <summary>
    /// Creates a flip-model swapchain of <see cref="SwapchainBuffers"/> buffers on the direct queue,
    /// presenting to <paramref name="window"/>, with its latency waitable; tearing is allowed where
    /// the display supports it.
    /// </summary>
    internal void AttachSwapchain(nint window, int width, int height, bool vsync)
    {
        ThrowIfDisposed();
        if (window == 0)
        {
            throw new ArgumentException("A window handle is needed.", nameof(window));
        }

        _window = window;
        _vsync = vsync;
        var allowTearing = 0;
        _tearing = Context.Dxgi->CheckFeatureSupport(FeaturePresentAllowTearing, &allowTearing, sizeof(int)) >= 0
            && allowTearing != 0;

        var desc = new SwapChainDesc1
        {
            Width = (uint)Math.Max(1, width),
            Height = (uint)Math.Max(1, height),
            Format = D3D12Translation.SwapchainFormat(_surfaceFormat),
            SampleDesc = new SampleDesc(1, 0),
            BufferUsage = RenderTargetOutput,
            BufferCount = SwapchainBuffers,
            Scaling = Scaling.Stretch,
            SwapEffect = SwapEffect.FlipDiscard,
            Flags = SwapchainFlags,
        };
        IDXGISwapChain1* created = null;
        D3D12Check.Ok(Context.Dxgi->CreateSwapChainForHwnd((IUnknown*)Context.Queue, window, &desc, null, null, &created),
            "IDXGIFactory::CreateSwapChainForHwnd");
        try
        {
            _ = Context.Dxgi->MakeWindowAssociation(window, NoAltEnter);
            IDXGISwapChain3* swapchain = null;
            var iid = IDXGISwapChain3.Guid;
            D3D12Check.Ok(created->QueryInterface(&iid, (void**)&swapchain), "IDXGISwapChain1::QueryInterface (IDXGISwapChain3)");
            _swapchain = swapchain;
        }
        finally
        {
            D3D12Check.Release(ref created);
        }

        // One frame queued at most: the waitable then wakes BeginFrame as soon as the display can
        // take another.
        D3D12Check.Ok(_swapchain->SetMaximumFrameLatency(1), "IDXGISwapChain2::SetMaximumFrameLatency");
        _latencyWaitable = (nint)_swapchain->GetFrameLatencyWaitableObject();
        WrapBackBuffers();
    }

    /// <summary>Releases the back buffers at once, as resizing or releasing the swapchain needs.</summary>
    private void ReleaseBackBuffers()
    {
        foreach (var backBuffer in _backBuffers)
        {
            backBuffer?.Dispose();
        }
        _backBuffers = [];
    }
}
