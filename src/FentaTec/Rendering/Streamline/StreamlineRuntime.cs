using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FentaTec.Core.Diagnostics;

namespace FentaTec.Rendering.Streamline;

/// <summary>
/// Runs Streamline against an engine device.
/// </summary>
/// <remarks>
/// <para>
/// Streamline reaches the device through the instance, so it has to be in the
/// picture while that instance and device are still being created. To that end
/// this warms the interposer first, asks it which extensions and features the
/// features we want need, lets the caller fold them into the descriptors, and
/// only then creates the device, through Streamline.
/// </para>
/// <para>
/// Streamline's own log lines go to the log too. Warnings known to be harmless
/// are written as Information rather than as warnings.
/// </para>
/// </remarks>
internal sealed partial class StreamlineRuntime : IDisposable
{
    public const string LogCategory = "Streamline";

    private const string InterposerFileName = "sl.interposer.dll";
    /// <summary>
    /// An all-zero identifier; passed as is.
    /// </summary>
    private const string ProjectId = "00000000-0000-0000-0000-000000000000";

    /// <summary>
    /// Where the interposer logs land.
    /// </summary>
    private static IFentaTecLogger? _logSink;

    /// <summary>
    /// Several renderers can share one process and so one interposer - a
    /// second engine beside the first, say. Loading the interposer is
    /// serialised around this.
    /// </summary>
    private static readonly Lock LoadLock = new();

    /// <summary>The interposers already loaded, by full path.</summary>
    private static readonly Dictionary<string, nint> Loaded =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly IFentaTecLogger _logger;
    private readonly SlApi _api;
    private readonly uint[] _features;

    private readonly string _interposerPath;
    private SlFeatureApi? _featureApi;
    private Func<uint, bool>? _usable;
    private bool _disposed;
    /// <summary>
    /// Starts true so the first tagging opens a new frame rather than adding to one.
    /// </summary>
    private bool _framePresented = true;

    private StreamlineRuntime(
        IFentaTecLogger logger,
        SlApi api,
        string directory,
        uint[] features,
        SlRenderApi renderApi)
    {
        _logger = logger;
        RenderApi = renderApi;
        _api = api;
        Directory = directory;
        _features = features;
        // Built from the same directory and file name that TryCreate checked and loaded.
        _interposerPath = Path.Combine(directory, InterposerFileName);
    }

    /// <summary>Where the plugins and the interposer were found.</summary>
    public string Directory { get; }

    /// <summary>Whether a device was actually created through Streamline.</summary>
    public bool IsAvailable { get; private set; }

    /// <summary>The features the caller asked for, in the order given.</summary>
    public IReadOnlyList<uint> Features => _features;

    /// <summary>The resolved per feature commands, once they have been bound.</summary>
    public SlFeatureApi? FeatureApi => _featureApi;

    /// <summary>The interposer's entry points.</summary>
    public SlApi Api => _api;

    /// <summary>
    /// The frame tagging is currently collecting for, or zero when none is
    /// open.
    /// </summary>
    public nint CurrentFrame { get; private set; }

    /// <summary>
    /// The serial of the frame <see cref="CurrentFrame"/> names.
    /// </summary>
    public uint FrameIndex { get; private set; }

    /// <summary>
    /// Tries to initialise Streamline against a device, and logs why when it
    /// cannot.
    /// </summary>
    /// <param name="options">What to load and where to look.</param>
    /// <param name="features">The features to have available.</param>
    /// <param name="logger">Where to write where it went.</param>
    /// <param name="renderApi">Vulkan or Direct3D 12.</param>
    /// <returns>The runtime, or <see langword="null"/>.</returns>
    public static StreamlineRuntime? TryCreate(
        StreamlineOptions options,
        ReadOnlySpan<uint> features,
        IFentaTecLogger logger,
        SlRenderApi renderApi)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);

        if (!OperatingSystem.IsWindows())
        {
            logger.Debug(LogCategory, "Not available on this platform.");
            return null;
        }

        // Made absolute so the path later used as the key for loaded interposers is the same
        // however the option was written.
        string directory = Path.GetFullPath(options.EffectiveDirectory);

        if (!System.IO.Directory.Exists(directory))
        {
            logger.Information(
                LogCategory,
                $"'{directory}' does not exist; running without it.");
            return null;
        }

        // This builds the same path the constructor stores; both must use InterposerFileName so
        // the checked file is the loaded one.
        string interposer = Path.Combine(directory, InterposerFileName);

        if (!File.Exists(interposer))
        {
            logger.Warning(
                LogCategory,
                $"'{directory}' holds no {InterposerFileName}; running without it.");
            return null;
        }

        // The folder is checked before anything is loaded from it.
        if (!SignedModule.IsFolderTrusted(directory, out string refusal))
        {
            logger.Warning(
                LogCategory,
                $"Refusing to load from '{directory}': {refusal}.");
            return null;
        }

        // Nothing is loaded until the folder has passed the signature check above; keep that check
        // ahead of this call.
        if (!TryLoad(interposer, logger, out nint library))
        {
            return null;
        }

        // A library that loads but lacks any expected export is refused here, before any runtime
        // is created.
        if (!SlApi.TryBind(library, out SlApi api, out string missing))
        {
            logger.Warning(
                LogCategory,
                $"'{interposer}' lacks the entry point {missing}; it is not a Streamline interposer this build understands.");
            return null;
        }

        // The span is copied into an array the runtime owns, so a caller's buffer can change
        // afterwards without altering Features.
        var runtime = new StreamlineRuntime(logger, api, directory, [.. features], renderApi);

        // A failed initialise still disposes the runtime so that whatever it set up is released;
        // the loaded library stays recorded in Loaded either way.
        if (!runtime.Initialise(options))
        {
            runtime.Dispose();
            return null;
        }

        return runtime;
    }

    public string InterposerPath => _interposerPath;

    /// <summary>The rendering API the features are working through.</summary>
    public SlRenderApi RenderApi { get; }

    /// <summary>
    /// Writes what each feature wants of the device and instance: the
    /// extensions to enable, the capability bits to require, the queues
    /// for the parts Streamline runs on, and the driver versions.
    /// </summary>
    public void LogFeatureRequirements()
    {
        // Querying every feature costs native calls, so the loop runs only when a device exists
        // and Debug lines would actually be written.
        if (!IsAvailable || !_logger.IsEnabled(LogLevel.Debug, LogCategory))
        {
            return;
        }

        foreach (uint feature in _features)
        {
            StreamlineFeatureRequirements? requirements = QueryRequirements(feature);

            // A feature whose requirements cannot be read is skipped rather than logged as empty.
            if (requirements is not null)
            {
                _logger.Debug(
                    LogCategory,
                    $"{Describe(feature)} wants instance extensions [{string.Join(", ", requirements.InstanceExtensions)}], " +
                    $"device extensions [{string.Join(", ", requirements.DeviceExtensions)}], " +
                    $"1.2 features [{string.Join(", ", requirements.Features12)}], " +
                    $"1.3 features [{string.Join(", ", requirements.Features13)}], " +
                    $"queues: {requirements.GraphicsQueues} graphics, {requirements.ComputeQueues} compute, {requirements.OpticalFlowQueues} optical flow. " +
                    $"Driver {requirements.DriverDetected}, needs {requirements.DriverRequired}.");
            }
        }
    }

    /// <summary>
    /// Resolves the feature commands and keeps them. <paramref name="usable"/>
    /// says which features made it onto the device.
    /// </summary>
    public unsafe SlFeatureApi BindFeatureFunctions(Func<uint, bool> usable)
    {
        ArgumentNullException.ThrowIfNull(usable);
        // Stored before the early return, so a later call always replaces which features count as
        // usable even when the commands are already bound.
        _usable = usable;

        // Commands are resolved once per runtime; later calls hand back the same table.
        if (_featureApi is not null)
        {
            return _featureApi;
        }

        // Each cast must match the native signature exactly, including Cdecl; a wrong parameter
        // list here is not caught at compile time and corrupts the stack when called.
        var api = new SlFeatureApi
        {
            DlssGetOptimalSettings = (delegate* unmanaged[Cdecl]
                <SlDlssOptions*, SlDlssOptimalSettings*, SlResult>)
                Function(SlFeature.Dlss, "slDLSSGetOptimalSettings"),
            DlssSetOptions = (delegate* unmanaged[Cdecl]
                <SlViewportHandle*, SlDlssOptions*, SlResult>)
                Function(SlFeature.Dlss, "slDLSSSetOptions"),
            DlssGetState = (delegate* unmanaged[Cdecl]
                <SlViewportHandle*, SlDlssState*, SlResult>)
                Function(SlFeature.Dlss, "slDLSSGetState"),

            DlssdGetOptimalSettings = (delegate* unmanaged[Cdecl]
                <SlDlssDOptions*, SlDlssDOptimalSettings*, SlResult>)
                Function(SlFeature.DlssRr, "slDLSSDGetOptimalSettings"),
            DlssdSetOptions = (delegate* unmanaged[Cdecl]
                <SlViewportHandle*, SlDlssDOptions*, SlResult>)
                Function(SlFeature.DlssRr, "slDLSSDSetOptions"),
            DlssdGetState = (delegate* unmanaged[Cdecl]
                <SlViewportHandle*, SlDlssDState*, SlResult>)
                Function(SlFeature.DlssRr, "slDLSSDGetState"),

            DlssgSetOptions = (delegate* unmanaged[Cdecl]
                <SlViewportHandle*, SlDlssGOptions*, SlResult>)
                Function(SlFeature.DlssG, "slDLSSGSetOptions"),
            DlssgGetState = (delegate* unmanaged[Cdecl]
                <SlViewportHandle*, SlDlssGState*, SlDlssGOptions*, SlResult>)
                Function(SlFeature.DlssG, "slDLSSGGetState"),

            ReflexSetOptions = (delegate* unmanaged[Cdecl]
                <SlReflexOptions*, SlResult>)
                Function(SlFeature.Reflex, "slReflexSetOptions"),
            ReflexGetState = (delegate* unmanaged[Cdecl]
                <SlReflexState*, SlResult>)
                Function(SlFeature.Reflex, "slReflexGetState"),
            ReflexSleep = (delegate* unmanaged[Cdecl]<nint, SlResult>)
                Function(SlFeature.Reflex, "slReflexSleep"),

            PclSetMarker = (delegate* unmanaged[Cdecl]
                <SlPclMarker, nint, SlResult>)
                Function(SlFeature.Pcl, "slPCLSetMarker"),
            PclSetOptions = (delegate* unmanaged[Cdecl]<SlPclOptions*, SlResult>)
                Function(SlFeature.Pcl, "slPCLSetOptions"),
            PclGetState = (delegate* unmanaged[Cdecl]<SlPclState*, SlResult>)
                Function(SlFeature.Pcl, "slPCLGetState"),
        };

        // Cached only after every lookup has run, so a throw partway through leaves nothing half
        // bound.
        _featureApi = api;
        return api;
    }

    /// <summary>
    /// Closes out the current frame, so that the next tagging names a new one
    /// rather than adding to this one.
    /// </summary>
    public void EndFrame() => _framePresented = true;

    /// <summary>
    /// Whether there is a frame tagging is currently collecting for.
    /// </summary>
    public bool FrameOpen => !_framePresented && CurrentFrame != 0;

    /// <summary>What Streamline calls a <see cref="SlResult"/>, in words.</summary>
    public static string Describe(SlResult result) =>
        result switch
        {
            SlResult.Ok => "ok",
            SlResult.ErrorDriverOutOfDate => "the graphics driver is too old",
            SlResult.ErrorOSOutOfDate => "Windows is too old",
            SlResult.ErrorOSDisabledHWS => "hardware-accelerated GPU scheduling is turned off",
            SlResult.ErrorDeviceNotCreated => "the device was not created through Streamline",
            SlResult.ErrorNoSupportedAdapterFound => "this GPU does not support it",
            SlResult.ErrorAdapterNotSupported => "this adapter is not supported",
            SlResult.ErrorNoPlugins => "no plugins were found",
            SlResult.ErrorNGXFailed => "NGX could not start",
            SlResult.ErrorMissingConstants => "this frame's constants were not set",
            SlResult.ErrorMissingInputParameter => "a required input is missing",
            SlResult.ErrorFeatureMissing => "its plugin is missing",
            SlResult.ErrorFeatureNotSupported => "it is not supported here",
            SlResult.ErrorFeatureFailedToLoad => "its plugin failed to load",
            SlResult.ErrorFeatureMissingDependency => "a plugin it depends on is missing",
            SlResult.ErrorInvalidParameter => "a parameter was invalid",
            SlResult.ErrorInvalidState => "Streamline is not in a state that allows it",
            SlResult.WarnOutOfVRAM => "video memory is running out",
            _ => $"{result} ({(uint)result})",
        };

    /// <summary>What Streamline calls a feature, in words.</summary>
    public static string Describe(uint feature) =>
        feature switch
        {
            SlFeature.Dlss => "DLSS",
            SlFeature.Reflex => "Reflex",
            SlFeature.Pcl => "PC latency markers",
            SlFeature.DlssG => "DLSS frame generation",
            SlFeature.DlssRr => "DLSS ray reconstruction",
            _ => $"feature {feature}",
        };

    private static bool TryLoad(string path, IFentaTecLogger logger, out nint library)
    {
        using Lock.Scope scope = LoadLock.EnterScope();

        // A second runtime for the same path reuses the handle; the key ignores case because
        // Windows paths do, so two spellings of one file load it once.
        if (Loaded.TryGetValue(path, out library))
        {
            return true;
        }

        // On failure the dictionary is left untouched, so a later call for the same path tries the
        // load again.
        if (!NativeLibrary.TryLoad(path, out library))
        {
            logger.Warning(LogCategory, $"Could not load '{path}'.");
            return false;
        }

        // Stored only after a successful load, while the lock is still held, so two threads cannot
        // both load and record the same interposer.
        Loaded[path] = library;
        return true;
    }

    /// <summary>
    /// An assembly without a version reports "0.0.0" rather than null.
    /// </summary>
    private static string EngineVersionString() =>
        typeof(StreamlineRuntime).Assembly.GetName().Version?.ToString() ?? "0.0.0";

    /// <summary>
    /// Whether a Warn is one to keep out of the warnings.
    /// </summary>
    /// <remarks>
    /// Runs on the native thread the message arrives on, and sees the text
    /// only.
    /// </remarks>
    private static bool IsExpectedWarning(string text)
    {
        // All three fragments must appear together: a hook report that concerns some other layer
        // or API stays a warning.
        if (text.Contains("processPluginHooks", StringComparison.Ordinal) &&
            text.Contains("Hook sl.common:Vulkan:", StringComparison.Ordinal) &&
            text.Contains("is NOT supported", StringComparison.Ordinal))
        {
            return true;
        }

        // Any one of these is enough, since each reports frame generation being turned off on
        // hardware that lacks it, which is not a fault of the engine.
        if (text.Contains("Failed to obtain DLSS-G min spec requirements",
                StringComparison.Ordinal) ||
            text.Contains("Disabling DLSS-G since it is not supported on current hardware",
                StringComparison.Ordinal) ||
            text.Contains("Ignoring plugin 'sl.dlss_g' since it is not supported",
                StringComparison.Ordinal))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Receives Streamline's own logging, rerouted to the same destination as
    /// ours.
    /// </summary>
    /// <remarks>
    /// Runs on Streamline's thread, for every line it logs. Must not throw
    /// into native code, so the whole body is guarded.
    /// </remarks>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnStreamlineLog(SlLogType type, nint message)
    {
        try
        {
            // Read once into a local so that a concurrent change to the static sink cannot split
            // the null check from the calls below.
            IFentaTecLogger? sink = _logSink;

            // A null message pointer is dropped before marshalling, and nothing is logged until a
            // sink has been set.
            if (sink is null || message == 0)
            {
                return;
            }

            // Streamline lines arrive with their own line break; trimming it keeps the engine log
            // from gaining blank lines.
            string? text = Marshal.PtrToStringUTF8(message)?.TrimEnd('\r', '\n');

            // A line that is empty after trimming carries nothing worth writing, so it is skipped.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // Only Error and Warn keep their weight; every other log type, including any added
            // later, falls to Debug.
            switch (type)
            {
                case SlLogType.Error:
                    sink.Error(LogCategory, text);
                    break;
                case SlLogType.Warn:
                    // The filter is applied to warnings only, so an error with the same text is
                    // still written as an error.
                    if (IsExpectedWarning(text))
                    {
                        // Known and harmless: written as Information.
                        sink.Information(LogCategory, text);
                        break;
                    }

                    sink.Warning(LogCategory, text);
                    break;
                default:
                    sink.Debug(LogCategory, text);
                    break;
            }
        }
        catch (Exception)
        {
        }
    }
}
