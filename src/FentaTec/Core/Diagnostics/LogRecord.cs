namespace FentaTec.Core.Diagnostics;

/// <summary>
/// One log event as seen by the <see cref="LogRouter"/>, carrying <i>what happened</i> rather than the
/// text that happened to reach one console.
/// <para>
/// It crosses process boundaries too: <see cref="LogWire"/> is its line encoding, and a decoded
/// exception arrives as its <c>ToString()</c> appended to the message, not as an object.
/// </para>
/// </summary>
public readonly record struct LogRecord(
    DateTimeOffset Timestamp,
    LogLevel Level,
    string Category,
    string Message,
    Exception? Exception = null,
    int ThreadId = 0)
{
    /// <summary>A record stamped now, with the emitting thread attached.</summary>
    public static LogRecord Now(
        LogLevel level,
        string category,
        string message,
        Exception? exception = null) =>
        new(DateTimeOffset.Now, level, category, message, exception,
            Environment.CurrentManagedThreadId);
}
