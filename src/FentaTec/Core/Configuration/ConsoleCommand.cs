using System;
using System.Collections.Generic;

namespace FentaTec.Core.Configuration;

/// <summary>
/// A command a console can run.
///
/// Usage is written in a small, stable convention rather than parsed from argv-style code:
/// <c>&lt;required&gt;</c>, <c>[optional]</c>, and <c>|</c> between alternatives an argument may
/// take, so that a command registered ONCE gains correct completion in every shell -
/// which is what keeps a multi-console interface from drifting apart.
/// </summary>
public sealed record ConsoleCommand(
    string Name,
    string Help,
    string Usage,
    Action<ConsoleCommandContext> Execute,
    CommandOptions Flags = CommandOptions.None,
    Func<int, IReadOnlyList<string>>? CompleteArgument = null)
{
    /// <summary>
    /// How to write the command: name plus usage, which is what help prints and what a console's
    /// completion can show as you move between arguments.
    /// </summary>
    public string Signature => Usage.Length == 0 ? Name : $"{Name} {Usage}";

    /// <summary>
    /// What the argument at <paramref name="index"/> is, taken from the usage with its brackets
    /// removed rather than re-declared in a second place that could disagree with it.
    /// </summary>
    public string ArgumentUsage(int index)
    {
        if (index < 0 || Usage.Length == 0)
            return string.Empty;

        var bracketDepth = 0;
        var argument = 0;
        var start = 0;
        var found = string.Empty;

        // The loop runs one past the end with a virtual space, so the last argument is closed
        // without a separate step.
        for (var i = 0; i <= Usage.Length; i++)
        {
            var character = i < Usage.Length ? Usage[i] : ' ';
            if (character is '<' or '[')
                bracketDepth++;
            else if (character is '>' or ']')
                bracketDepth = Math.Max(0, bracketDepth - 1);

            // Spaces inside brackets do not split, so "[values...]" and "<a | b>" each count as
            // one argument.
            var boundary = char.IsWhiteSpace(character) && bracketDepth == 0;
            if (!boundary || i == start)
                continue;

            found = Strip(Usage[start..i]);
            if (argument == index)
                return found;

            argument++;
            start = i + 1;
        }

        // A last argument ENDING in "..." (echo <text...>) says it repeats, so it answers for
        // every index past the end of the usage.
        return found.EndsWith("...", StringComparison.Ordinal) ? found : string.Empty;
    }

    /// <summary>
    /// The choices for <paramref name="index"/>: an explicit list wins, because some arguments
    /// are not derivable from a usage string - a variable name, say.
    /// </summary>
    public IReadOnlyList<string> ArgumentChoices(int index)
    {
        if (CompleteArgument is not null)
            return CompleteArgument(index);

        var usage = ArgumentUsage(index);
        // Only usage with '|' offers choices: for "<on|off>" the choices are "on" and "off".
        if (!usage.Contains('|', StringComparison.Ordinal))
            return [];

        var options = new List<string>();
        foreach (var option in usage.Split('|', StringSplitOptions.RemoveEmptyEntries |
                                                StringSplitOptions.TrimEntries))
            options.Add(option);
        return options;
    }

    static string Strip(string token)
    {
        var value = token.Trim();
        // Nested brackets are stripped too, so "[<name>]" becomes "name".
        while (value.Length >= 2 &&
               ((value[0] == '[' && value[^1] == ']') || (value[0] == '<' && value[^1] == '>')))
            value = value[1..^1].Trim();
        return value;
    }
}
