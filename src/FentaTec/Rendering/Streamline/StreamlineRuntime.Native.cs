using System.Runtime.InteropServices;
using FentaTec.Core.Diagnostics;

namespace FentaTec.Rendering.Streamline;

/// <summary>
/// The runtime's calls into the interposer: start-up and shut-down, the feature queries, frame
/// tokens and the device hooks.
/// </summary>
internal sealed partial class StreamlineRuntime
{
    /// <summary>
    /// Calls <c>slInit</c> with the plugin folder, the log folder, the features and the log
    /// callback; the native strings it reads live only for the call.
    /// </summary>
    private unsafe bool Initialise(StreamlineOptions options)
    {
        // Set before slInit, so the lines it logs while starting already reach the log.
        _logSink = _logger;

        nint plugins = Marshal.StringToHGlobalUni(Directory);
        nint logs = string.IsNullOrEmpty(options.LogDirectory) ? 0 : Marshal.StringToHGlobalUni(options.LogDirectory);
        nint engineVersion = Marshal.StringToCoTaskMemUTF8(EngineVersionString());
        nint projectId = Marshal.StringToCoTaskMemUTF8(ProjectId);
        try
        {
            SlPreferences preferences = SlPreferences.Create(RenderApi);
            // Direct3D 12 hands Streamline the device and the upgraded factory itself; Vulkan goes
            // through the interposer's own entry points. Tags are always given per frame.
            preferences.Flags |= SlPreferenceFlags.UseFrameBasedResourceTagging;
            if (RenderApi == SlRenderApi.D3D12)
            {
                preferences.Flags |= SlPreferenceFlags.UseManualHooking;
            }

            preferences.LogLevel = _logger.IsEnabled(LogLevel.Debug, LogCategory) ? SlLogLevel.Verbose : SlLogLevel.Default;
            preferences.LogMessageCallback = &OnStreamlineLog;
            preferences.NumPathsToPlugins = 1;
            preferences.PathToLogsAndData = logs;
            preferences.NumFeaturesToLoad = (uint)_features.Length;
            preferences.EngineVersion = engineVersion;
            preferences.ProjectId = projectId;

            SlResult result;
            fixed (uint* features = _features)
            {
                preferences.PathsToPlugins = (nint)(&plugins);
                preferences.FeaturesToLoad = (nint)features;
                result = _api.Init(&preferences, SlAbi.SdkVersion);
            }

            if (result != SlResult.Ok)
            {
                _logger.Warning(LogCategory, $"slInit failed: {Describe(result)}; running without it.");
                return false;
            }

            IsAvailable = true;
            _logger.Information(LogCategory, $"Initialised from '{Directory}' for {RenderApi}.");
            return true;
        }
        finally
        {
            Marshal.FreeHGlobal(plugins);
            if (logs != 0)
            {
                Marshal.FreeHGlobal(logs);
            }

            Marshal.FreeCoTaskMem(engineVersion);
            Marshal.FreeCoTaskMem(projectId);
        }
    }

    /// <summary>Whether the adapter can run a feature; anything but Ok says why not.</summary>
    public unsafe SlResult IsFeatureSupported(uint feature, ref SlAdapterInfo adapter)
    {
        fixed (SlAdapterInfo* info = &adapter)
        {
            return _api.IsFeatureSupported(feature, info);
        }
    }

    /// <summary>Whether a feature's plugin is loaded; a failed query counts as not loaded.</summary>
    public unsafe bool IsFeatureLoaded(uint feature)
    {
        byte loaded = 0;
        return _api.IsFeatureLoaded(feature, &loaded) == SlResult.Ok && loaded != 0;
    }

    public unsafe SlResult SetFeatureLoaded(uint feature, bool loaded)
        => _api.SetFeatureLoaded(feature, loaded ? (byte)1 : (byte)0);

    /// <summary>Hands Streamline the Direct3D 12 device it is to work on.</summary>
    public unsafe SlResult SetD3DDevice(nint device) => _api.SetD3DDevice(device);

    /// <summary>
    /// Swaps a DXGI interface for Streamline's proxy of it; on failure the original stays in
    /// <paramref name="native"/>.
    /// </summary>
    public unsafe SlResult UpgradeInterface(ref nint native)
    {
        fixed (nint* pointer = &native)
        {
            return _api.UpgradeInterface(pointer);
        }
    }

    /// <summary>
    /// Opens a frame for tagging, constants and markers under the next serial. A frame still open
    /// is kept, so every caller within one frame shares its token.
    /// </summary>
    public unsafe bool BeginFrame()
    {
        if (FrameOpen)
        {
            return true;
        }

        if (!IsAvailable)
        {
            return false;
        }

        uint index = FrameIndex + 1;
        nint token = 0;
        SlResult result = _api.GetNewFrameToken(&token, &index);
        if (result != SlResult.Ok || token == 0)
        {
            _logger.Debug(LogCategory, $"slGetNewFrameToken failed: {Describe(result)}.");
            return false;
        }

        CurrentFrame = token;
        FrameIndex = index;
        _framePresented = false;
        return true;
    }

    /// <summary>What a feature asks of the device and instance, or null when it cannot be read.</summary>
    private unsafe StreamlineFeatureRequirements? QueryRequirements(uint feature)
    {
        SlFeatureRequirements requirements = SlFeatureRequirements.Create();
        SlResult result = _api.GetFeatureRequirements(feature, &requirements);
        if (result != SlResult.Ok)
        {
            _logger.Debug(LogCategory, $"No requirements for {Describe(feature)}: {Describe(result)}.");
            return null;
        }

        return StreamlineFeatureRequirements.From(in requirements);
    }

    /// <summary>
    /// One feature command by name, or zero when the feature is not usable on the device or the
    /// interposer does not offer it.
    /// </summary>
    private unsafe nint Function(uint feature, string name)
    {
        if (_usable is null || !_usable(feature))
        {
            return 0;
        }

        nint native = Marshal.StringToCoTaskMemUTF8(name);
        try
        {
            nint function = 0;
            SlResult result = _api.GetFeatureFunction(feature, (byte*)native, &function);
            if (result != SlResult.Ok)
            {
                _logger.Debug(LogCategory, $"{Describe(feature)} offers no {name}: {Describe(result)}.");
                return 0;
            }

            return function;
        }
        finally
        {
            Marshal.FreeCoTaskMem(native);
        }
    }

    /// <summary>
    /// Shuts Streamline down when it was started. The interposer itself stays loaded, since other
    /// runtimes in the process may share it.
    /// </summary>
    public unsafe void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (IsAvailable)
        {
            IsAvailable = false;
            SlResult result = _api.Shutdown();
            if (result != SlResult.Ok)
            {
                _logger.Warning(LogCategory, $"slShutdown failed: {Describe(result)}.");
            }
        }

        CurrentFrame = 0;
        _framePresented = true;
        _featureApi = null;
        Interlocked.CompareExchange(ref _logSink, null, _logger);
    }
}
