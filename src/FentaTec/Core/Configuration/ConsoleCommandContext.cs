using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaTec.Core.Configuration;

/// <summary>
/// What a command is given when a console runs it: its arguments, and the answer that goes BACK
/// TO THAT CONSOLE ONLY.
///
/// Output is the important part. A remote operator's `help` must not be printed into the local
/// console, and a capture console must not see diagnostics that belong to the person at the
/// machine - so a command never writes to a channel itself, it writes to the requester.
/// </summary>
public sealed class ConsoleCommandContext
{
    public ConsoleCommandContext(ConsoleSystem console, string name, IReadOnlyList<string> arguments)
    {
        Console = console;
        Name = name;
        Arguments = arguments;
    }

    public ConsoleSystem Console { get; }
    public string Name { get; }
    public IReadOnlyList<string> Arguments { get; }

    public int Count => Arguments.Count;

    /// <summary>Argument by position; the empty string past the end, so callers do not count first.</summary>
    public string this[int index] => index >= 0 && index < Arguments.Count ? Arguments[index] : string.Empty;

    /// <summary>Everything from <paramref name="start"/> on, joined - for commands whose last argument is free text.</summary>
    public string Rest(int start) => start >= Arguments.Count
        ? string.Empty
        : string.Join(' ', Arguments.Skip(start));

    // Back to the issuer only.
    public void Print(string text) => Console.Write(new ConsoleLine(text, ConsoleSeverity.Output));
    /// <summary>
    /// All four outputs go through the console that ran the command, differing only in severity.
    /// </summary>
    public void Notice(string text) => Console.Write(new ConsoleLine(text, ConsoleSeverity.Notice));
    public void Warn(string text) => Console.Write(new ConsoleLine(text, ConsoleSeverity.Warning));
    public void Error(string text) => Console.Write(new ConsoleLine(text, ConsoleSeverity.Error));
}
