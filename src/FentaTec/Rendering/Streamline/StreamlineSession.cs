/*
 * Adapts one StreamlineRuntime and one graphics adapter to the renderer's IRhiStreamline
 * interface. Construction probes each runtime feature against the adapter, binds feature functions
 * only for those that report Ok, caches a support answer per RhiStreamlineFeature, turns low
 * latency off and records whether DlssG is loaded. BeforePresent and AfterPresent bracket present
 * with PCL markers, and AfterPresent also ends the runtime frame. Toggling frame generation runs
 * the load call inside the adapter's swapchain rebuild. Failing results go through Report, which
 * throttles repeated warnings.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Streamline;

/// <summary>A renderer view onto the one Streamline session.</summary>
internal sealed partial class StreamlineSession : IRhiStreamline, IDisposable
{
    private const string LogCategory = "Streamline";

    private readonly StreamlineRuntime _runtime;
    private readonly IStreamlineGraphicsAdapter _adapter;
    private readonly IFentaTecLogger _logger;
    private readonly SlFeatureApi _api;
    /// <summary>
    /// Filled in the constructor for every RhiStreamlineFeature value, so Support only falls back
    /// for values outside the enum.
    /// </summary>
    private readonly Dictionary<RhiStreamlineFeature, RhiStreamlineSupport> _support = [];
    /// <summary>
    /// Per-viewport settings, keyed by the viewport index passed to the option setters.
    /// </summary>
    private readonly Dictionary<int, (RhiDlssMode Mode, int Width, int Height)> _superResolution = [];
    /// <summary>
    /// Cleared by SetFrameGenerationLoaded after each successful load or unload, so options cached
    /// for the old state are not reused.
    /// </summary>
    private readonly Dictionary<int, RhiFrameGenerationOptions> _frameGeneration = [];

    /// <summary>Tags bound at record time that must stand until the next present.</summary>
    private readonly List<IRhiTexture> _untilPresent = [];

    /// <summary>
    /// Failure counts per "call:result" key, which Report uses to decide which repeats to log.
    /// </summary>
    private readonly Dictionary<string, int> _reported = [];
    private (RhiLowLatencyMode Mode, int Fps)? _latency;
    private bool _disposed;

    public StreamlineSession(StreamlineRuntime runtime, IStreamlineGraphicsAdapter adapter, IFentaTecLogger logger)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(adapter);
        ArgumentNullException.ThrowIfNull(logger);
        _runtime = runtime;
        _adapter = adapter;
        _logger = logger;

        // A feature counts as supported only when IsFeatureSupported returns Ok for this adapter.
        // Any other result, including WarnOutOfVRAM, marks it unsupported.
        Dictionary<uint, bool> supported = [];
        SlAdapterInfo adapterInfo = adapter.Adapter;
        foreach (uint feature in runtime.Features)
        {
            supported[feature] = runtime.IsFeatureSupported(feature, ref adapterInfo) == SlResult.Ok;
        }

        // The predicate answers false for features the runtime did not list and for those that
        // failed the probe.
        _api = runtime.BindFeatureFunctions(feature => supported.TryGetValue(feature, out bool present) && present);
        foreach (RhiStreamlineFeature feature in Enum.GetValues<RhiStreamlineFeature>())
        {
            _support[feature] = Query(feature);
        }

        SetLatencyOptions(RhiLowLatencyMode.Off, 0);
        // Because of short-circuit evaluation, IsFeatureLoaded is asked only when DlssG passed the
        // probe. An unsupported DlssG reads as not loaded.
        FrameGenerationLoaded = supported.TryGetValue(SlFeature.DlssG, out bool frameGeneration) && frameGeneration
            && runtime.IsFeatureLoaded(SlFeature.DlssG);
    }

    public string Description => $"Streamline from '{_runtime.Directory}'";

    public ulong FrameIndex => _runtime.FrameIndex;

    public bool FrameOpen => _runtime.FrameOpen;

    /// <summary>Whether frame generation is currently loaded. Shared by every viewport.</summary>
    public bool FrameGenerationLoaded { get; private set; }

    /// <summary>
    /// Follows FrameGenerationLoaded exactly, so it changes whenever frame generation is loaded or
    /// unloaded.
    /// </summary>
    internal bool WaitAcquireOnAllStages => FrameGenerationLoaded;

    /// <summary>
    /// A value outside the enum, such as a cast integer, gets an unsupported answer instead of an
    /// exception.
    /// </summary>
    public RhiStreamlineSupport Support(RhiStreamlineFeature feature) =>
        _support.TryGetValue(feature, out RhiStreamlineSupport support)
            ? support
            : new RhiStreamlineSupport(false, "unknown feature");

    public bool BeginFrame() => _runtime.BeginFrame();

    public void Mark(RhiLatencyMarker marker)
    {
        // Only five markers map here. PresentStart and PresentEnd are sent by BeforePresent and
        // AfterPresent, and any other value throws ArgumentOutOfRangeException.
        SlPclMarker native = marker switch
        {
            RhiLatencyMarker.SimulationStart => SlPclMarker.SimulationStart,
            RhiLatencyMarker.SimulationEnd => SlPclMarker.SimulationEnd,
            RhiLatencyMarker.RenderSubmitStart => SlPclMarker.RenderSubmitStart,
            RhiLatencyMarker.RenderSubmitEnd => SlPclMarker.RenderSubmitEnd,
            RhiLatencyMarker.TriggerFlash => SlPclMarker.TriggerFlash,
            _ => throw new ArgumentOutOfRangeException(nameof(marker), marker, null),
        };
        MarkNative(native);
    }

    /// <summary>Loads or unloads frame generation, rebuilding the swapchain around the change.</summary>
    /// <remarks>
    /// Any cached frame generation option is discarded. False when frame generation is unsupported or the load call fails.
    /// </remarks>
    public bool SetFrameGenerationLoaded(bool loaded)
    {
        // Asking for the current state succeeds without touching the swapchain.
        if (FrameGenerationLoaded == loaded)
        {
            return true;
        }

        // Only loading is gated on support; unloading always goes on to the rebuild.
        if (loaded && !Support(RhiStreamlineFeature.FrameGeneration).Supported)
        {
            return false;
        }

        // done stays false unless two things hold: the adapter invokes the callback before
        // RebuildSwapchain returns, and slSetFeatureLoaded reports Ok. A skipped callback
        // therefore counts as failure and leaves the loaded state and cached options unchanged.
        bool done = false;
        _adapter.RebuildSwapchain(() =>
        {
            SlResult result = _runtime.SetFeatureLoaded(SlFeature.DlssG, loaded);
            done = Report(result, "slSetFeatureLoaded");
        });

        if (done)
        {
            FrameGenerationLoaded = loaded;
            _frameGeneration.Clear();
            _logger.Information(LogCategory, $"Frame generation {(loaded ? "loaded" : "unloaded")}; swapchain rebuilt around it.");
        }

        return done && FrameGenerationLoaded == loaded;
    }

    /// <summary>Hands each texture tagged to stand until present to <paramref name="restore"/>, then clears them.</summary>
    internal void PrepareForPresent(Action<IRhiTexture> restore)
    {
        ArgumentNullException.ThrowIfNull(restore);
        // If restore throws, the exception escapes before Clear, and every texture stays in the
        // list.
        foreach (IRhiTexture texture in _untilPresent)
        {
            restore(texture);
        }
        _untilPresent.Clear();
    }

    /// <summary>Marks the start of present for PC Latency.</summary>
    internal void BeforePresent()
    {
        MarkNative(SlPclMarker.PresentStart);
    }

    /// <summary>Marks the end of present for PC Latency and closes the frame.</summary>
    internal void AfterPresent()
    {
        MarkNative(SlPclMarker.PresentEnd);
        _runtime.EndFrame();
    }

    /// <summary>Logs a non-success once per distinct call, then once per power of ten after.</summary>
    private bool Report(SlResult result, string call)
    {
        // Any non-Ok value counts as failure, including WarnOutOfVRAM.
        if (result == SlResult.Ok)
        {
            return true;
        }

        // Counts are kept per call and result, so a different result from the same call starts its
        // own count. For example, the 1st, 10th and 100th slSetFeatureLoaded:ErrorInvalidState
        // failures are logged, the 10th with "(10 times)", while the 2nd to 9th stay silent.
        string key = $"{call}:{result}";
        int count = _reported.TryGetValue(key, out int seen) ? seen + 1 : 1;
        _reported[key] = count;
        if (count == 1 || IsPowerOfTen(count))
        {
            _logger.Warning(LogCategory, $"{call} failed: {StreamlineRuntime.Describe(result)}{(count > 1 ? $" ({count} times)" : string.Empty)}.");
        }

        return false;
    }

    private static bool IsPowerOfTen(int value)
    {
        // Strips trailing zeros. For example, 1000 becomes 100, then 10, then 1, which gives true,
        // while 20 stops at 2 and gives false. Zero and negative values skip the loop and give
        // false.
        while (value >= 10 && value % 10 == 0)
        {
            value /= 10;
        }

        return value == 1;
    }

    /// <summary>
    /// Unmapped values throw, whereas Lifecycle and Mode fall back to a default.
    /// </summary>
    private static uint Feature(RhiStreamlineFeature feature) =>
        feature switch
        {
            RhiStreamlineFeature.SuperResolution => SlFeature.Dlss,
            RhiStreamlineFeature.LowLatency => SlFeature.Reflex,
            RhiStreamlineFeature.FrameGeneration => SlFeature.DlssG,
            RhiStreamlineFeature.LatencyMarkers => SlFeature.Pcl,
            RhiStreamlineFeature.RayReconstruction => SlFeature.DlssRr,
            _ => throw new ArgumentOutOfRangeException(nameof(feature), feature, null),
        };

    private static uint BufferType(RhiStreamlineBuffer buffer) =>
        buffer switch
        {
            RhiStreamlineBuffer.Depth => SlBufferType.Depth,
            RhiStreamlineBuffer.LinearDepth => SlBufferType.LinearDepth,
            RhiStreamlineBuffer.MotionVectors => SlBufferType.MotionVectors,
            RhiStreamlineBuffer.HudLessColor => SlBufferType.HudLessColor,
            RhiStreamlineBuffer.NormalRoughness => SlBufferType.NormalRoughness,
            RhiStreamlineBuffer.DiffuseAlbedo => SlBufferType.Albedo,
            RhiStreamlineBuffer.SpecularAlbedo => SlBufferType.SpecularAlbedo,
            RhiStreamlineBuffer.ScalingInputColor => SlBufferType.ScalingInputColor,
            RhiStreamlineBuffer.ScalingOutputColor => SlBufferType.ScalingOutputColor,
            RhiStreamlineBuffer.BiasCurrentColorHint => SlBufferType.BiasCurrentColorHint,
            RhiStreamlineBuffer.UiColorAndAlpha => SlBufferType.UiColorAndAlpha,
            RhiStreamlineBuffer.Exposure => SlBufferType.Exposure,
            RhiStreamlineBuffer.ColorBeforeTransparency => SlBufferType.ColorBeforeTransparency,
            RhiStreamlineBuffer.SpecularHitDistance => SlBufferType.SpecularHitDistance,
            _ => throw new ArgumentOutOfRangeException(nameof(buffer), buffer, null),
        };

    /// <summary>
    /// Any value other than the two named ones, including undefined values, becomes OnlyValidNow.
    /// </summary>
    private static SlResourceLifecycle Lifecycle(RhiStreamlineLifecycle lifecycle) =>
        lifecycle switch
        {
            RhiStreamlineLifecycle.UntilEvaluate => SlResourceLifecycle.ValidUntilEvaluate,
            RhiStreamlineLifecycle.UntilPresent => SlResourceLifecycle.ValidUntilPresent,
            _ => SlResourceLifecycle.OnlyValidNow,
        };

    /// <summary>
    /// The names differ between the two enums: Quality becomes MaxQuality and Performance becomes
    /// MaxPerformance. Unrecognised modes become Off.
    /// </summary>
    private static SlDlssMode Mode(RhiDlssMode mode) =>
        mode switch
        {
            RhiDlssMode.Dlaa => SlDlssMode.Dlaa,
            RhiDlssMode.Quality => SlDlssMode.MaxQuality,
            RhiDlssMode.Balanced => SlDlssMode.Balanced,
            RhiDlssMode.Performance => SlDlssMode.MaxPerformance,
            RhiDlssMode.UltraPerformance => SlDlssMode.UltraPerformance,
            _ => SlDlssMode.Off,
        };

    private static SlBoolean Bool(bool value) => value ? SlBoolean.True : SlBoolean.False;

    private static SlFloat3 Float3(System.Numerics.Vector3 value) => new(value.X, value.Y, value.Z);

    /// <summary>Row-major only; see SlFloat4x4.</summary>
    private static void Copy(in System.Numerics.Matrix4x4 source, ref SlFloat4x4 target)
    {
        // Element (r, c) takes M{r+1}{c+1} with no transpose, so M23 lands at flat index 6.
        target.Set(0, 0, source.M11);
        target.Set(0, 1, source.M12);
        target.Set(0, 2, source.M13);
        target.Set(0, 3, source.M14);
        target.Set(1, 0, source.M21);
        target.Set(1, 1, source.M22);
        target.Set(1, 2, source.M23);
        target.Set(1, 3, source.M24);
        target.Set(2, 0, source.M31);
        target.Set(2, 1, source.M32);
        target.Set(2, 2, source.M33);
        target.Set(2, 3, source.M34);
        target.Set(3, 0, source.M41);
        target.Set(3, 1, source.M42);
        target.Set(3, 2, source.M43);
        target.Set(3, 3, source.M44);
    }

    /// <summary>
    /// These explicit implementations forward to class members. Using in passes the structs by
    /// readonly reference along the whole chain.
    /// </summary>
    void IRhiStreamline.SetConstants(int viewport, in RhiStreamlineConstants constants) =>
        SetConstants(viewport, in constants);

    void IRhiStreamline.SetRayReconstructionOptions(
        int viewport,
        RhiDlssMode mode,
        int outputWidth,
        int outputHeight,
        in System.Numerics.Matrix4x4 worldToCameraView,
        in System.Numerics.Matrix4x4 cameraViewToWorld
    ) =>
        SetRayReconstructionOptions(viewport, mode, outputWidth, outputHeight, in worldToCameraView, in cameraViewToWorld);

    void IRhiStreamline.SetFrameGenerationOptions(int viewport, in RhiFrameGenerationOptions options) => SetFrameGenerationOptions(viewport, in options);
}
