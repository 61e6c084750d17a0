using FentaTec.Core.Diagnostics;
using FentaTec.Rendering.D3D12.Interop;
using FentaTec.Rendering.D3D12.Streamline;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Streamline;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>
/// The Direct3D 12 RHI implementation.
/// </summary>
/// <remarks>
/// Two forms of the same device. The viewport uses the window form, and that is the one the
/// NVIDIA runtime attaches to. Captures and headless runs use the offscreen form, which never
/// routes a swapchain through the runtime.
///
/// On dispose the Streamline session goes down first, then the frame resources, the runtime, and
/// the device last, with nothing else dispatching.
/// </remarks>
public sealed class D3D12Rhi : IDisposable
{
    /// <summary>
    /// The features the runtime is asked to load. Fixed up front, so the runtime loads before the
    /// adapters and the session exist.
    /// </summary>
    private static readonly uint[] StreamlineFeatures =
    [
        SlFeature.Dlss,
        SlFeature.DlssRr,
        SlFeature.DlssG,
        SlFeature.Reflex,
        SlFeature.Pcl,
    ];

    private readonly D3D12RhiDevice _rhi;
    private readonly StreamlineRuntime? _streamlineRuntime;
    private readonly StreamlineSession? _streamline;
    private readonly D3D12StreamlineAdapter? _streamlineAdapter;
    private bool _disposed;

    private D3D12Rhi(
        D3D12RhiDevice rhi,
        StreamlineRuntime? streamlineRuntime = null,
        StreamlineSession? streamline = null,
        D3D12StreamlineAdapter? streamlineAdapter = null)
    {
        _rhi = rhi;
        _streamlineRuntime = streamlineRuntime;
        _streamline = streamline;
        _streamlineAdapter = streamlineAdapter;
    }

    /// <summary>
    /// The device. Cast the returned value back to the D3D12 types.
    /// </summary>
    public IRhiDevice Device => _rhi;

    /// <summary>
    /// The validation asked for in the FENTATEC_D3D12_VALIDATION environment variable.
    /// Both names and the bare levels are accepted, upper or lower case.
    /// </summary>
    public static D3D12Validation ValidationFromEnvironment =>
        (Environment.GetEnvironmentVariable("FENTATEC_D3D12_VALIDATION")?.Trim().ToUpperInvariant()) switch
        {
            "GBV" or "2" => D3D12Validation.GpuBased,
            "1" or "TRUE" or "ON" => D3D12Validation.DebugLayer,
            _ => D3D12Validation.None,
        };

    /// <summary>
    /// Start Direct3D 12 and build an offscreen device of the given size.
    /// </summary>
    /// <remarks>
    /// No swapchain and no RTV heap. Use this for captures and headless validation runs, and
    /// <see cref="CreateForWindow"/> for everything that presents.
    /// </remarks>
    /// <exception cref="D3D12UnavailableException">Direct3D 12 or DXGI cannot be loaded.</exception>
    public static D3D12Rhi CreateOffscreen(int width, int height, RhiTextureFormat format, IFentaTecLogger? logger = null, D3D12Validation validation = D3D12Validation.None)
    {
        // A zero or negative size is rejected before Direct3D 12 is started, so a bad size never
        // costs a device.
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);

        // Create owns and disposes its context on failure; from here on the device is this
        // method's to dispose until the wrapper takes it.
        D3D12RhiDevice rhi = Create(logger, validation);
        try
        {
            rhi.AttachOffscreen(width, height, format);
            return new D3D12Rhi(rhi);
        }
        catch
        {
            // Only the device is released here: the offscreen form has no Streamline runtime to
            // undo.
            rhi.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Start Direct3D 12 and build a device presenting to an HWND.
    /// </summary>
    /// <remarks>
    /// <paramref name="streamline"/> loads the NVIDIA Streamline runtime, binds it to the device
    /// and upgrades the DXGI factory so the runtime sees the present; the session built on it is
    /// attached to the device.
    /// </remarks>
    /// <exception cref="D3D12UnavailableException">Direct3D 12 or DXGI cannot be loaded.</exception>
    public static unsafe D3D12Rhi CreateForWindow(nint window, int width, int height, bool vsync, IFentaTecLogger? logger = null, D3D12Validation validation = D3D12Validation.None, StreamlineOptions? streamline = null)
    {
        // Checked before the runtime loads, so an empty handle never loads Streamline only to tear
        // it down again.
        if (window == 0)
        {
            throw new ArgumentException("A window handle is needed.", nameof(window));
        }

        IFentaTecLogger log = logger ?? NullLogger.Instance;

        // TryCreate may hand back null, and every later Streamline step is skipped when it does;
        // the window device is then built without the runtime.
        StreamlineRuntime? slRuntime = streamline is not null
            ? StreamlineRuntime.TryCreate(streamline, StreamlineFeatures, log, SlRenderApi.D3D12)
            : null;

        D3D12RhiDevice rhi;
        try
        {
            // The callback runs after the context exists but before the device is made, which is
            // the only point where the DXGI factory can still be swapped.
            rhi = Create(log, validation, (D3D12Context context) =>
            {
                if (slRuntime is null)
                {
                    return;
                }

                // A refused device leaves the factory unupgraded; the runtime stays loaded and the
                // session is still built on it below.
                SlResult bound = slRuntime.SetD3DDevice((nint)context.Device);
                if (bound != SlResult.Ok)
                {
                    log.Warning("Streamline", $"slSetD3DDevice refused the device: {StreamlineRuntime.Describe(bound)}.");
                    return;
                }

                context.UpgradeDxgi((nint factory) =>
                {
                    // The factory is passed by reference and returned whether or not the upgrade
                    // succeeded, so a failed upgrade keeps the original factory in use.
                    SlResult upgraded = slRuntime.UpgradeInterface(ref factory);
                    if (upgraded != SlResult.Ok)
                    {
                        log.Warning(
                            "Streamline",
                            $"The DXGI factory was not upgraded ({StreamlineRuntime.Describe(upgraded)}); Reflex and frame generation will not see the present.");
                    }

                    return factory;
                });
            });
        }
        catch
        {
            // Create has already disposed its context, so only the runtime is left to undo here.
            slRuntime?.Dispose();
            throw;
        }

        try
        {
            D3D12StreamlineAdapter? slAdapter = slRuntime is not null ? new D3D12StreamlineAdapter(rhi) : null;

            // Frame generation was not asked for: where the adapter supports it, it is unloaded.
            if (slRuntime is not null && slAdapter is not null && streamline is { FrameGeneration: false })
            {
                // Copied into a local because IsFeatureSupported takes the adapter info by
                // reference.
                SlAdapterInfo fgAdapter = slAdapter.Adapter;
                // Unloading is only attempted where the adapter reports frame generation as
                // supported; elsewhere it is left as loaded.
                if (slRuntime.IsFeatureSupported(SlFeature.DlssG, ref fgAdapter) is SlResult.Ok)
                {
                    slRuntime.SetFeatureLoaded(SlFeature.DlssG, false);
                }
            }

            // The swapchain is attached after the frame generation choice, so the present it
            // routes through is set up with the final feature set.
            rhi.AttachSwapchain(window, width, height, vsync);

            StreamlineSession? slSession = null;
            if (slRuntime is not null && slAdapter is not null)
            {
                // The session is only built when both the runtime and the adapter exist; the
                // device and the session are then attached together.
                slSession = new StreamlineSession(slRuntime, slAdapter, log);
                rhi.AttachStreamline(slSession);
            }

            return new D3D12Rhi(rhi, slRuntime, slSession, slAdapter);
        }
        catch
        {
            // Device before runtime, mirroring Dispose; the adapter made above is not disposed on
            // this path.
            rhi.Dispose();
            slRuntime?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// An offscreen color target, so the type being cast to can be named from this assembly.
    /// </summary>
    public IRhiTexture OffscreenTarget(int index) => _rhi.OffscreenTarget(index);

    /// <inheritdoc/>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before any teardown so a second call, even after a throw part way through, returns
        // at once.
        _disposed = true;

        // FIRST, while the device is still good. The SDK has to be off before anything that could
        // hand it a present, and once the device is gone there is no swapchain left to route.
        _rhi.DetachStreamline("the NVIDIA DLSS runtime was shut down");

        // Session, frames, runtime, adapter, device: each is released while everything it depends
        // on still exists.
        _streamline?.Dispose();
        _rhi.ReleaseFrames();
        _streamlineRuntime?.Dispose();
        _streamlineAdapter?.Dispose();
        _rhi.Dispose();
    }

    private static D3D12RhiDevice Create(IFentaTecLogger? logger, D3D12Validation validation, Action<D3D12Context>? beforeDevice = null)
    {
        IFentaTecLogger log = logger ?? NullLogger.Instance;

        // A diagnostic hook for the recovery path; a real DXGI failure takes the same route.
        if (Environment.GetEnvironmentVariable("FENTATEC_D3D12_FORCE_FAIL") is { Length: > 0 })
        {
            // Thrown before any context is made, so nothing needs undoing on this path.
            throw new D3D12UnavailableException("FENTATEC_D3D12_FORCE_FAIL is set.");
        }

        D3D12Context context = new(log, validation);
        try
        {
            // Before the device exists: the DXGI factory an adapter was enumerated from is one
            // Streamline can still replace, and the device itself has to be bound once it does.
            beforeDevice?.Invoke(context);

            // On success the device takes ownership of the context and this method no longer
            // disposes it.
            return new D3D12RhiDevice(context, log);
        }
        catch
        {
            // The device owns the context once it exists, but not before.
            context.Dispose();
            throw;
        }
    }
}
