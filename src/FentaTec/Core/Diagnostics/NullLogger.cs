namespace FentaTec.Core.Diagnostics;

/// <summary>
/// A logger that gates everything off: <see cref="IsEnabled"/> is always <c>false</c>, so callers
/// that check it first do no work.
///
/// Stateless; one shared instance.
/// </summary>
public sealed class NullLogger : IFentaTecLogger
{
    /// <summary>
    /// Private constructor so Instance is the only instance.
    /// </summary>
    private NullLogger() { }

    /// <summary>Always false.</summary>
    public bool IsEnabled(LogLevel level, string category) => false;

    /// <summary>No-op.</summary>
    public void Log(in LogRecord record) { }

    /// <summary>The shared instance.</summary>
    public static NullLogger Instance { get; } = new();

    /// <summary>
    /// Explicit implementation forwards to the public no-op.
    /// </summary>
    void IFentaTecLogger.Log(in LogRecord record) => Log(record);
}
