using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Host.Infrastructure;

namespace FentaTec.Desktop;

/// <summary>Routes engine logging to the standard output and a per-run file.</summary>
internal sealed class DesktopLogging : IDisposable
{
    private const string LogCategory = "Log";
    private readonly IDisposable _crashLogging;

    private bool _disposed;

    /// <summary>Creates the router with its console and file sinks, verbosity wired from <see cref="LoggingCVars.Verbosity"/>.</summary>
    public static DesktopLogging Start()
    {
        // Environment settings are layered over the level from the verbosity variable, so the
        // environment wins.
        LogLevelPolicy policy = LogLevelPolicy.FromEnvironment(
            LogLevelPolicy.LevelFor(LoggingCVars.Verbosity.Value));

        // The two heartbeat categories log at Information unless the environment already sets them.
        if (!policy.Overrides.ContainsKey("Memory"))
            policy.SetOverride("Memory", LogLevel.Information);
        // An environment override is left untouched; only missing categories get the Information
        // default.
        if (!policy.Overrides.ContainsKey("NetDiag"))
            policy.SetOverride("NetDiag", LogLevel.Information);

        // Up to 1024 entries are kept for replay to sinks added later.
        LogRouter router = new(policy, replayCapacity: 1024);
        router.AddSink(new ConsoleSink(LogWire.IsRequested
            ? ConsoleSinkLayout.Wire
            : ConsoleSinkLayout.Text));

        // Stays null when the file cannot be opened, so LogPath null means console-only logging
        // this run.
        string? logPath = null;
        try
        {
            FileSink fileSink = FileSink.Open(RuntimePaths.GetLogPath());
            router.AddSink(fileSink);
            logPath = fileSink.Path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A file failure is only warned about; startup continues with the console sink alone.
            router.Warning(LogCategory, $"No log file this session: {ex.Message}");
        }

        return new DesktopLogging(router, logPath);
    }

    private DesktopLogging(LogRouter router, string? logPath)
    {
        Logger = router;
        LogPath = logPath;
        _crashLogging = CrashLogging.Install(router);

        // A pinned policy is the operator's word and the handler stands aside.
        if (router.Policy.IsPinned)
            return;
        // Unsubscribed in Dispose; removing a handler that was never added is harmless, so a
        // pinned policy needs no special case there.
        LoggingCVars.Verbosity.Changed += OnVerbosityChanged;
    }

    public LogRouter Logger { get; }

    public string? LogPath { get; }

    public void Dispose()
    {
        // Dispose is idempotent, so the crash hooks and router are released only once.
        if (_disposed)
            return;

        _disposed = true;
        LoggingCVars.Verbosity.Changed -= OnVerbosityChanged;
        _crashLogging.Dispose();
        Logger.Dispose();
    }

    private void OnVerbosityChanged(object? sender, CVarChangedEventArgs e)
    {
        Logger.Policy.Default = LogLevelPolicy.LevelFor(LoggingCVars.Verbosity.Value);
    }
}
