using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;

using FentaTec.Core.Configuration;

namespace FentaTec.Core.Diagnostics;

/// <summary>
/// A <see cref="ILogSink"/> that writes nothing: every record is queued for a <em>Console
/// view</em> to draw, together with the time since the process started at which the
/// record was stamped.
/// </summary>
/// <remarks>
/// <para>
/// The whole question of severity is answered here, in one switch on
/// <see cref="LogLevel"/> (<see cref="SeverityOf"/>), so a presenter never decides it
/// itself and the console can never disagree with what the log calls a record:
/// <see cref="LogLevel.Warning"/> is a warning; <see cref="LogLevel.Error"/> and
/// <see cref="LogLevel.Fatal"/> are errors; everything else is ordinary output.
/// </para>
/// <para>
/// A record carries its own moment (see <see cref="LogRecord.Timestamp"/>), so
/// <see cref="ConsoleLine.Elapsed"/> is that moment minus the process's own start — read once,
/// from <c>System.Diagnostics.Process.StartTime</c> — rather than the time it was drained.
/// </para>
/// </remarks>
public sealed class ConsoleLineSink : ILogSink, IDisposable
{
    /// <summary>
    /// Lines wait here until a presenter calls Drain; many threads may enqueue while one drains, so
    /// a concurrent queue carries them without a lock.
    /// </summary>
    private readonly ConcurrentQueue<ConsoleLine> _pending = new();

    /// <param name="minimumLevel">
    /// The least severity forwarded to this sink. Defaults to
    /// <see cref="LogLevel.Information"/>.
    /// </param>
    public ConsoleLineSink(LogLevel minimumLevel = LogLevel.Information)
    {
        MinimumLevel = minimumLevel;
    }

    /// <summary>The level below which records are discarded for this sink.</summary>
    public LogLevel MinimumLevel { get; }

    /// <summary>Seconds since this process began, on a monotonic clock read from its
    /// start time.</summary>
    /// <remarks>
    /// <c>ProcessStartTime</c> and <c>ClockStart</c> are read once; the offset between the
    /// process start and the moment the stopwatch began is added to the stopwatch's
    /// elapsed time.
    /// </remarks>
    public static double Elapsed => ClockOffset + Stopwatch.GetElapsedTime(ClockStart).TotalSeconds;

    /// <summary>
    /// Decides which standard pen a record is drawn with: the one place severity is
    /// answered for every presenter of this sink.
    /// </summary>
    public static ConsoleSeverity SeverityOf(LogLevel level) => level switch
    {
        LogLevel.Warning => ConsoleSeverity.Warning,
        LogLevel.Error or LogLevel.Fatal => ConsoleSeverity.Error,
        _ => ConsoleSeverity.Output,
    };

    /// <inheritdoc/>
    public void Emit(in LogRecord record)
    {
        // Negative only when the record was stamped before this process's own start,
        // which is a host reporting against another clock; the floor exists for that case.
        double at = Math.Max(0, (record.Timestamp - ProcessStartTime).TotalSeconds);
        // Severity is worked out once per record, so every line split from a multi-line message is
        // drawn with the same pen.
        var severity = SeverityOf(record.Level);

        var text = LogFormatter.SingleLine(in record);
        // A message with embedded newlines becomes several console lines sharing one severity,
        // category and time; "a\r\nb" yields "a" and "b" once the carriage return is trimmed.
        foreach (var line in text.AsSpan().Split('\n'))
        {
            // The span ranges index back into the original string, so each line is the only copy
            // made; an empty message still enqueues one empty line.
            _pending.Enqueue(new ConsoleLine(text[line].TrimEnd('\r'), severity, record.Category, at));
        }
    }

    /// <summary>
    /// Hands every queued line to <paramref name="write"/> in order, on the caller's
    /// thread.
    /// </summary>
    /// <returns>How many lines were drained.</returns>
    public int Drain(Action<ConsoleLine> write)
    {
        ArgumentNullException.ThrowIfNull(write);
        var count = 0;
        // Lines enqueued while this loop runs are drained in the same call, so under a steady
        // producer the call can run for as long as lines keep arriving.
        while (_pending.TryDequeue(out var line))
        {
            write(line);
            count++;
        }
        return count;
    }

    /// <remarks>
    /// Nothing is buffered here: the queue is drained by whoever displays the console.
    /// </remarks>
    public void Flush() { }

    /// <remarks>
    /// Queued lines are dropped rather than drawn.
    /// </remarks>
    public void Dispose()
    {
        // Emit still works after this, so records logged after disposal go on queueing until
        // someone drains them.
        _pending.Clear();
    }

    // The start of the physical process, paired with a stopwatch started at about the
    // same moment so the running clock advances without another system call per frame.
    // Resolved once: the process start is immutable.
    private static readonly DateTimeOffset ProcessStartTime = ReadProcessStart();
    private static readonly long ClockStart = Stopwatch.GetTimestamp();
    /// <summary>
    /// The offset is taken once, at type initialisation; Elapsed adds the stopwatch's run from
    /// then, so 3.2 s of offset plus 10 s elapsed reads 13.2 s.
    /// </summary>
    private static readonly double ClockOffset =
        Math.Max(0, (DateTimeOffset.Now - ProcessStartTime).TotalSeconds);

    /// <summary>
    /// This runs during static initialisation, so any exception that escaped it would make the
    /// whole type unusable.
    /// </summary>
    private static DateTimeOffset ReadProcessStart()
    {
        // The browser has no process start time to report, so "now" stands in for it.
        if (OperatingSystem.IsBrowser())
        {
            return DateTimeOffset.Now;
        }

        try
        {
            using var process = Process.GetCurrentProcess();
            // The process object is disposed at once, since only its start time is needed.
            return process.StartTime;
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or NotSupportedException or Win32Exception)
        {
            // StartTime throws where it can answer nothing. A clock must never fail a
            // host's composition, and "about now" keeps every line consistent with
            // the others.
            return DateTimeOffset.Now;
        }
    }
}
