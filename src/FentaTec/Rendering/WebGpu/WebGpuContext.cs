using System;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.WebGpu.Native;

namespace FentaTec.Rendering.WebGpu;

/// <summary>
/// Owns the instance, adapter and device for one rendering context.
/// <para>
/// <see cref="CreateOn"/> is the escape for a host that already has an instance.
/// </para>
/// </summary>
public sealed class WebGpuContext : IDisposable
{
    private WGPUInstance _instance;
    private WGPUAdapter _adapter;
    private WGPUDevice _device;
    private WGPUQueue _queue;
    private bool _disposed;

    private WebGpuContext (WGPUInstance instance, WGPUAdapter adapter, WGPUDevice device, WGPUQueue queue,
        WebGpuAdapterReport report)
    {
        _instance = instance;
        _adapter = adapter;
        _device = device;
        _queue = queue;

        Report = report;
    }

    /// <summary>What the adapter and the device turned out to be.</summary>
    public WebGpuAdapterReport Report { get; }

    public WGPUInstance Instance => _instance;
    public WGPUAdapter Adapter => _adapter;
    public WGPUDevice Device => _device;
    public WGPUQueue Queue => _queue;

    /// <summary>The version the loaded wgpu-native library reports.</summary>
    public static uint LoadedVersion
    {
        get
        {
            WgpuLibrary.Register();

            return Native.WebGpu.wgpuGetVersion();
        }
    }

    /// <summary>
    /// Creates a context on the most capable adapter the machine offers.
    /// </summary>
    /// <param name="surface">
    /// A surface, when one already exists: the adapter is asked to support it, which is what a
    /// renderer targeting a window should do rather than discover afterwards that it picked a
    /// graphics chip that cannot produce into it.
    /// </param>
    /// <param name="lowPower">
    /// Ask for the adapter that saves battery rather than the discrete one.
    /// </param>
    public static unsafe WebGpuContext Create (WGPUSurface surface = default, bool lowPower = false, string label = "fentatec")
    {
        WgpuLibrary.Register();

        WGPUInstance instance = Native.WebGpu.wgpuCreateInstance(null);

        if (!instance.IsValid)
        {
            throw new InvalidOperationException(
                "wgpu-native would not create an instance. The library loaded but reported no instance, " +
                "which usually means no usable graphics backend at all.");
        }

        return CreateOn(instance, surface, lowPower, label);
    }

    /// <summary>
    /// Creates a context around an instance the caller already owns.
    /// <para>
    /// The instance is taken over, and released with the context, or right away when the
    /// context cannot be created.
    /// </para>
    /// </summary>
    public static WebGpuContext CreateOn (WGPUInstance instance, WGPUSurface surface = default,
        bool lowPower = false, string label = "fentatec")
    {
        WgpuLibrary.Register();
        // This assembly is registered as well because the hot-path calls in WebGpuHotCalls resolve
        // through it.
        WgpuLibrary.Register(typeof (WebGpuHotCalls).Assembly);

        if (!instance.IsValid)
        {
            throw new ArgumentException("The instance is the null handle.", nameof(instance));
        }

        WGPUAdapter adapter = default;
        WGPUDevice device = default;

        try
        {
            adapter = WebGpuAdapter.Request(instance, surface, lowPower);

            WebGpuAdapterReport report = WebGpuAdapter.Describe(adapter);

            // Only what the adapter offers: asking for a feature it does not expose is a
            // device error, not a fallback.
            device = WebGpuAdapter.RequestDevice(instance, adapter,
                WebGpuAdapter.FeaturesToRequest(adapter), label);

            WGPUQueue queue = Native.WebGpu.wgpuDeviceGetQueue(device);

            if (!queue.IsValid)
            {
                throw new InvalidOperationException("The device reported no queue.");
            }

            // The limits reported are the device's own, which can differ from the adapter's; the
            // features stay the adapter's.
            return new WebGpuContext(instance, adapter, device, queue, report with
            {
                Features = report.Features,
                Limits = DeviceLimits(device, report.Limits)
            });
        }
        catch
        {
            if (device.IsValid)
            {
                Native.WebGpu.wgpuDeviceRelease(device);
            }

            if (adapter.IsValid)
            {
                Native.WebGpu.wgpuAdapterRelease(adapter);
            }

            Native.WebGpu.wgpuInstanceRelease(instance);

            throw;
        }
    }

    /// <summary>Gives wgpu-native a chance to deliver asynchronous results.</summary>
    public void ProcessEvents()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        Native.WebGpu.wgpuInstanceProcessEvents(_instance);
    }

    /// <summary>Waits (or not) for the device to finish its queued work.</summary>
    public unsafe bool Poll (bool wait = true)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Returns what the native poll reports as nonzero, which is not necessarily whether the
        // work finished.
        return Native.WebGpu.wgpuDevicePoll(_device, wait ? 1u : 0u, null) != 0;
    }

    /// <summary>
    /// Release runs from queue to instance, the reverse of creation order, so nothing is freed
    /// while something made from it still lives.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        if (_queue.IsValid)
        {
            Native.WebGpu.wgpuQueueRelease(_queue);
            _queue = default;
        }

        if (_device.IsValid)
        {
            Native.WebGpu.wgpuDeviceRelease(_device);
            _device = default;
        }

        if (_adapter.IsValid)
        {
            Native.WebGpu.wgpuAdapterRelease(_adapter);
            _adapter = default;
        }

        if (_instance.IsValid)
        {
            Native.WebGpu.wgpuInstanceRelease(_instance);
            _instance = default;
        }
    }

    /// <summary>
    /// The limits the device was actually created with; <paramref name="fallback"/> when the
    /// device does not report them.
    /// </summary>
    private static unsafe RhiLimits DeviceLimits (WGPUDevice device, RhiLimits fallback)
    {
        WGPULimits limits = default;

        // The adapter's limits stand in when the device will not report its own.
        if (Native.WebGpu.wgpuDeviceGetLimits(device, &limits) != WGPUStatus.Success)
        {
            return fallback;
        }

        return WebGpuCapabilities.Limits(in limits, 4);
    }
}
