namespace FentaTec.Core.Diagnostics;

/// <summary>
/// A <see cref="ILogSink"/> that formats each record and writes it to the terminal.
/// </summary>
/// <remarks>
/// <para>
/// Owns the engine's console-output policy: which lines go to standard output and which
/// to standard error (<see cref="LogLevel.Warning"/> and above go to standard error),
/// the way records are formatted (<see cref="ConsoleSinkLayout"/>), and colour.
/// </para>
/// <para>
/// Records are written in full, with their category and exception detail. Colour is
/// not carried in the record; this sink enables it only for the text layout on an
/// interactive console, so <see cref="ConsoleSinkLayout.Plain"/> and redirected or
/// browser runs remain uncoloured.
/// </para>
/// <para>
/// Writers are injected and must be thread-safe, as <see cref="Console.Out"/> and
/// <see cref="Console.Error"/> are. No instance state is mutated while writing.
/// </para>
/// </remarks>
public sealed class ConsoleSink : ILogSink, IDisposable
{
    private readonly ConsoleSinkLayout _layout;
    private readonly TextWriter _out;
    private readonly TextWriter _error;
    private readonly bool _colour;

    /// <summary>Initialises a sink over <see cref="Console.Out"/> and
    /// <see cref="Console.Error"/>.</summary>
    /// <param name="layout">The formatting layout; text by default.</param>
    /// <param name="minimumLevel">Records below this level are discarded.</param>
    /// <remarks>
    /// Colour is enabled for text layout when neither output stream is redirected.
    /// The decision is made once, at construction.
    /// </remarks>
    public ConsoleSink(
        ConsoleSinkLayout layout = ConsoleSinkLayout.Text,
        LogLevel minimumLevel = LogLevel.Trace)
        : this(Console.Out, Console.Error, layout, minimumLevel, colour: CanColour()) { }

    /// <summary>
    /// Initialises a sink over the supplied writers; the caller states the colour outright.
    /// </summary>
    public ConsoleSink(
        TextWriter output,
        TextWriter error,
        ConsoleSinkLayout layout = ConsoleSinkLayout.Text,
        LogLevel minimumLevel = LogLevel.Trace,
        bool colour = false)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(error);
        _out = output;
        _error = error;
        _layout = layout;
        // Colour is forced off for Plain and Wire layouts even when the caller asks for it, so
        // only the text layout is ever coloured.
        _colour = colour && layout == ConsoleSinkLayout.Text;
        MinimumLevel = minimumLevel;
    }

    /// <summary>The level below which records are filtered out.</summary>
    public LogLevel MinimumLevel { get; }

    /// <inheritdoc/>
    public void Emit(in LogRecord record)
    {
        // Wire output always goes to standard output whatever the level, so a reader of that
        // stream sees every record in order.
        if (_layout == ConsoleSinkLayout.Wire)
        {
            LogWire.Write(_out, in record);
            return;
        }

        // The split is at Warning: Trace, Debug and Information go to standard output, while
        // Warning, Error and Fatal go to standard error.
        var writer = record.Level >= LogLevel.Warning ? _error : _out;
        if (_layout == ConsoleSinkLayout.Plain)
        {
            LogFormatter.WritePlainLine(writer, in record);
            return;
        }
        if (!_colour)
        {
            LogFormatter.WriteConsoleLine(writer, in record);
            return;
        }

        // Colouring changes process-wide console state, so concurrent coloured writes from other
        // threads can still mix their colours.
        WriteColoured(writer, in record);
    }

    /// <inheritdoc/>
    public void Flush()
    {
        _out.Flush();
        _error.Flush();
    }

    /// <summary>Flushes any buffered output.</summary>
    public void Dispose()
    {
        // The writers are not closed; the default ones are the process's console streams, which
        // this sink does not own.
        Flush();
    }

    // The tag is the point of the coloured line, so it alone carries the colour:
    // the timestamp and the message stay the terminal's own colour.
    // The writer is flushed before the colour changes, so nothing buffered earlier
    // is drawn in the wrong colour - and the colour is restored before this returns,
    // because the next writer to touch the terminal is not necessarily ours.
    private static void WriteColoured(TextWriter writer, in LogRecord record)
    {
        LogFormatter.WriteTimeOfDay(writer, in record);
        // This flush must come before the colour change, or the buffered timestamp would be drawn
        // in the tag's colour.
        writer.Flush();

        var previous = Console.ForegroundColor;
        // Warnings and errors get the console's usual colours, and the quiet levels
        // stay out of their way.
        Console.ForegroundColor = record.Level switch
        {
            LogLevel.Trace or LogLevel.Debug => ConsoleColor.DarkGray,
            LogLevel.Information => ConsoleColor.Gray,
            LogLevel.Warning => ConsoleColor.Yellow,
            _ => ConsoleColor.Red,
        };
        writer.Write(LogFormatter.Tag(record.Level));
        // The tag must reach the terminal while its colour is set; without this flush it could be
        // drawn after the colour has been restored.
        writer.Flush();
        Console.ForegroundColor = previous;

        LogFormatter.WriteText(writer, in record);
    }

    // A host with no terminal to probe (browser) or with redirected output gets plain text.
    private static bool CanColour() => !OperatingSystem.IsBrowser()
        && !Console.IsOutputRedirected
        && !Console.IsErrorRedirected;
}
