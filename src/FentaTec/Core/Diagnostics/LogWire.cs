using System.Globalization;

namespace FentaTec.Core.Diagnostics;

/// <summary>
/// The machine-readable line encoding of <see cref="LogRecord"/>.
/// <para>
/// Tab-separated with backslash escapes, never a format string: a message may contain whatever it
/// likes - database text, flag values, exception output - without the receiver mis-splitting it. The
/// leading RS (0x1E) marks a wire line; ordinary console output never carries one, so a receiver that
/// reads a mixed stream can classify without guessing.
/// </para>
/// </summary>
/// <remarks>
/// Seven fields, always: timestamp (Unix ms), UTC offset (minutes), level, thread id, category,
/// message, exception. Keeping the shape fixed keeps the decoder one <c>Split</c>.
/// </remarks>
public static class LogWire
{
    /// <summary>The environment variable that asks for this encoding.</summary>
    public const string StreamVariable = "FENTATEC_LOG_STREAM";
    /// <summary>
    /// Compared case-insensitively, so "WIRE" also selects the encoding.
    /// </summary>
    public const string StreamValue = "wire";

    /// <summary>
    /// Marker + schema version: the leading RS byte marks a wire line, followed by the ASCII id and a
    /// tab.
    /// </summary>
    public const string Prefix = "\u001eOIGI1\t";

    private const int FieldCount = 7;

    /// <summary>True when a direct launcher asked for the machine-readable stream.</summary>
    public static bool IsRequested =>
        string.Equals(
            Environment.GetEnvironmentVariable(StreamVariable),
            StreamValue,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Writes one wire line. Carries the exception's text rather than a serialized object: an
    /// <c>Exception</c> is not round-trippable across a process boundary, and the text is what an
    /// operator reads anyway.
    /// </summary>
    public static void Write(TextWriter writer, in LogRecord record)
    {
        ArgumentNullException.ThrowIfNull(writer);

        // 64 extra characters leave room for the four numeric fields and the separators.
        var builder = new System.Text.StringBuilder(Prefix.Length + record.Message.Length + 64);
        builder
            .Append(Prefix)
            .Append(record.Timestamp.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture))
            .Append('\t')
            .Append(((int)record.Timestamp.Offset.TotalMinutes).ToString(CultureInfo.InvariantCulture))
            .Append('\t')
            .Append(((int)record.Level).ToString(CultureInfo.InvariantCulture))
            .Append('\t')
            .Append(record.ThreadId.ToString(CultureInfo.InvariantCulture))
            .Append('\t');
        Escape(builder, record.Category).Append('\t');
        Escape(builder, record.Message).Append('\t');
        // With no exception the seventh field is empty but still present, keeping the count at
        // seven.
        if (record.Exception is not null)
        {
            Escape(builder, record.Exception.ToString());
        }

        writer.WriteLine(builder.ToString());
    }

    /// <summary>
    /// Decodes one wire line, or returns false for a line that is not one. An exception field decodes
    /// back to its captured text appended to the message - there is no object to reconstruct.
    /// </summary>
    public static bool TryDecode(string line, out LogRecord record)
    {
        record = default;
        if (line is null || !line.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // Escaping removes raw tabs from the text fields, so splitting on tab yields exactly seven
        // parts for a well-formed line.
        string[] parts = line[Prefix.Length..].Split('\t');
        if (parts.Length != FieldCount
            || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long unixMs)
            || !int.TryParse(parts[1], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out int offsetMinutes)
            || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int levelValue)
            || levelValue < 0 || levelValue > (int)LogLevel.Fatal
            || !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int threadId))
        {
            return false;
        }

        string message = Unescape(parts[5]);
        string exception = Unescape(parts[6]);
        if (exception.Length > 0)
        {
            // The exception is folded into the message, so a decoded record always has a null
            // Exception.
            message += Environment.NewLine + exception;
        }

        try
        {
            record = new LogRecord(
                DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToOffset(TimeSpan.FromMinutes(offsetMinutes)),
                (LogLevel)levelValue,
                Unescape(parts[4]),
                message,
                ThreadId: threadId);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            // FromUnixTimeMilliseconds and ToOffset throw on out-of-range values; those lines
            // count as not-wire rather than failing the reader.
            return false;
        }
    }

    private static System.Text.StringBuilder Escape(System.Text.StringBuilder into, string value)
    {
        foreach (char c in value)
        {
            switch (c)
            {
                case '\\': into.Append("\\\\"); break;
                case '\t': into.Append("\\t"); break;
                case '\r': into.Append("\\r"); break;
                case '\n': into.Append("\\n"); break;
                default: into.Append(c); break;
            }
        }

        return into;
    }

    private static string Unescape(string value)
    {
        // Fast path: without a backslash there is nothing to unescape, and the string itself is
        // returned.
        if (!value.Contains('\\', StringComparison.Ordinal))
        {
            return value;
        }

        var builder = new System.Text.StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            // A trailing lone backslash is kept literally; an unknown escape such as "\x" decodes
            // to "x".
            if (c == '\\' && i + 1 < value.Length)
            {
                char next = value[++i];
                builder.Append(next switch { 't' => '\t', 'r' => '\r', 'n' => '\n', _ => next });
                continue;
            }

            builder.Append(c);
        }

        return builder.ToString();
    }
}
