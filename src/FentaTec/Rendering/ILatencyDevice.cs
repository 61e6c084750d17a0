namespace FentaTec.Rendering;

/// <summary>
/// Optional renderer-latency control and native markers. A backend that cannot drive latency does
/// not implement this interface; the application may still request a mode via
/// IRendererSettingsService, which then returns Unsupported with a backend-owned reason.
/// </summary>
public interface ILatencyDevice
{
    /// <summary>
    /// Opens the latency-report frame bracket on the implementation device, off-lock, before the
    /// caller takes any shared lock - the native report may block until the GPU passes an
    /// earlier frame. Returns false when there is no device (headless) or framing is unavailable;
    /// the bracket then behaves like the device returning false.
    /// </summary>
    bool BeginLatencyFrame();

    /// <summary>Records a native latency marker for the simulation or render-submit boundary.</summary>
    void MarkLatency(LatencyMarker marker);

    /// <summary>
    /// Applies a low-latency mode and an optional application-owned frame cap (frames per second;
    /// 0 disables cap enforcement). Backends own any required ordering, e.g. creating Vulkan's
    /// performance latency adapter before its marker commands.
    /// </summary>
    void SetLowLatency(LowLatencyMode mode, int frameLimitFramesPerSecond);

    /// <summary>
    /// Why low-latency control is unavailable on this backend instance after a request, or null
    /// while working or untested. One-shot error grammar shared with DLSS readiness.
    /// </summary>
    string? LowLatencyUnavailable { get; }

    /// <summary>
    /// True when the device feeds a presenter that may reject latency frame work (one whose
    /// backing can close while a frame is recorded - a Vulkan swapchain being recreated). The
    /// bracket's callers then restore latency work deterministically rather than failing the
    /// frame; a DXGI presenter for a window still on screen never refuses, so device mutation
    /// failures stay loud for D3D12.
    /// </summary>
    bool PresentsOnRecord { get; }
}
