using System.Globalization;

namespace FentaTec.Core.Diagnostics;

/// <summary>
/// Renders <see cref="LogRecord"/>s into the text layouts the sinks write, and into
/// the short tags that prefix them.
/// </summary>
/// <remarks>
/// Every layout except <see cref="ConsoleSinkLayout.Wire"/>'s is this class's; the wire
/// layout is written by <see cref="LogWire"/>.
/// </remarks>
public static class LogFormatter
{
    /// <summary>The three-letter tag for a level; "---" for any other value.</summary>
    public static string Tag(LogLevel level) => level switch
    {
        LogLevel.Trace => "TRC",
        LogLevel.Debug => "DBG",
        LogLevel.Information => "INF",
        LogLevel.Warning => "WRN",
        LogLevel.Error => "ERR",
        LogLevel.Fatal => "FTL",

        _ => "---"
    };

    /// <summary>
    /// Writes one line for the log file: the record's date and time with its offset,
    /// then the tag, category, message and exception.
    /// </summary>
    public static void WriteFileLine(TextWriter writer, in LogRecord record)
    {
        ArgumentNullException.ThrowIfNull(writer);

        writer.Write(record.Timestamp.ToString(
            "yyyy-MM-dd HH:mm:ss.fff zzz",
            CultureInfo.InvariantCulture));
        writer.Write(' ');
        WriteBody(writer, in record);
    }

    /// <summary>
    /// Writes one line for the console: time of day, then the tag, category, message
    /// and exception.
    /// </summary>
    public static void WriteConsoleLine(TextWriter writer, in LogRecord record)
    {
        WriteTimeOfDay(writer, in record);
        WriteBody(writer, in record);
    }

    /// <summary>
    /// Writes the part of a line that follows the timestamp and is identical
    /// wherever the record goes: the tag, the text, and the exception.
    /// </summary>
    public static void WriteBody(TextWriter writer, in LogRecord record)
    {
        ArgumentNullException.ThrowIfNull(writer);

        writer.Write(Tag(record.Level));
        WriteText(writer, in record);
    }

    /// <summary>The part of a line after its tag, through the exception.</summary>
    public static void WriteText(TextWriter writer, in LogRecord record)
    {
        ArgumentNullException.ThrowIfNull(writer);

        writer.Write(' ');
        // An empty category leaves out the "category: " prefix, so the line goes straight from tag
        // to message.
        if (record.Category.Length > 0)
        {
            writer.Write(record.Category);
            writer.Write(": ");
        }

        writer.WriteLine(record.Message);
        if (record.Exception != null)
        {
            // The exception's full text, with stack trace and inner exceptions, follows on its own
            // lines, so one record can span many lines.
            writer.WriteLine(record.Exception.ToString());
        }
    }

    /// <summary>
    /// Writes a user-facing diagnostic line: no timestamp, category field, or level tag;
    /// warnings and errors are prefixed, and an exception is written only for errors.
    /// </summary>
    public static void WritePlainLine(TextWriter writer, in LogRecord record)
    {
        ArgumentNullException.ThrowIfNull(writer);

        // Fatal, and any value above Error, is also prefixed "error: ", because the arm tests the
        // range rather than one exact level.
        writer.Write(record.Level switch
        {
            LogLevel.Warning => "warning: ",
            >= LogLevel.Error => "error: ",
            _ => string.Empty,
        });
        writer.WriteLine(record.Message);
        if (record.Exception is not null && record.Level >= LogLevel.Error)
        {
            writer.WriteLine(record.Exception.ToString());
        }
    }

    /// <summary>
    /// Writes the console timestamp (the record's time of day, to the
    /// millisecond) and field separator.
    /// </summary>
    public static void WriteTimeOfDay(TextWriter writer, in LogRecord record)
    {
        ArgumentNullException.ThrowIfNull(writer);

        writer.Write(record.Timestamp.ToString(
            "HH:mm:ss.fff",
            CultureInfo.InvariantCulture));
        writer.Write(' ');
    }

    /// <summary>
    /// The record's text with no newline at the end, for consumers that store text
    /// rather than stream it. An exception travels as its type name and message in
    /// parentheses; the full text is the log file's job.
    /// </summary>
    public static string SingleLine(in LogRecord record)
    {
        // The type name is the short name without a namespace, so the console line stays one line
        // while the file keeps the full trace.
        return record.Exception is null
            ? record.Message
            : FormattableString.Invariant($"{record.Message} ({record.Exception.GetType().Name}: {record.Exception.Message})");
    }
}
