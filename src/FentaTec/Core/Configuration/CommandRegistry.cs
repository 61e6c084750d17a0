using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace FentaTec.Core.Configuration;

/// <summary>
/// The commands a console can run, and how a console asks about one before it runs it.
///
/// This is parallel to <see cref="CVarRegistry"/> rather than a merge of the two: a command and a
/// variable answer the same QUESTIONS to a console (what it is, how you set it) but are otherwise
/// unrelated, and a shell that wants both is a shell that iterates both.
/// </summary>
public sealed class CommandRegistry
{
    /// <summary>
    /// Names are matched without regard to case, so "Help" and "help" are the same command and
    /// cannot both be registered.
    /// </summary>
    readonly Dictionary<string, ConsoleCommand> _byName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Removal from this list is linear, which is fine for the small number of commands a console
    /// has.
    /// </summary>
    readonly List<ConsoleCommand> _ordered = [];

    /// <summary>Registration order.</summary>
    public IReadOnlyList<ConsoleCommand> All => _ordered;

    /// <exception cref="ArgumentException">The name is already taken by a COMMAND.</exception>
    public ConsoleCommand Add(ConsoleCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);

        // First registration wins rather than the later one silently shadowing it: a replacement is
        // done by removing first, so shadowing can only ever be an accident.
        if (!_byName.TryAdd(command.Name, command))
            throw new ArgumentException($"Console command '{command.Name}' is already registered.", nameof(command));

        _ordered.Add(command);
        return command;
    }

    public ConsoleCommand Add(string name, string help, Action<ConsoleCommandContext> execute,
        string usage = "", CommandOptions flags = CommandOptions.None)
        => Add(new ConsoleCommand(name, help, usage, execute, flags));

    public bool Remove(string name)
    {
        // A null name is treated as empty, so removing or looking up null returns false instead of
        // throwing.
        if (!_byName.Remove(name ?? string.Empty, out var command))
            return false;
        _ordered.Remove(command);
        return true;
    }

    public bool TryGet(string name, [NotNullWhen(true)] out ConsoleCommand? command)
        => _byName.TryGetValue(name ?? string.Empty, out command);

    /// <summary>
    /// Case-insensitive substring search over <b>names</b>, sorted by name. Hidden commands are
    /// filtered out unless asked for.
    /// </summary>
    public IEnumerable<ConsoleCommand> Search(string? fragment, bool includeHidden = false)
    {
        var needle = fragment ?? string.Empty;
        // Results are sorted by name, not by registration order; All is the way to get
        // registration order.
        return _ordered
            .Where(command => includeHidden || (command.Flags & CommandOptions.Hidden) == 0)
            .Where(command => needle.Length == 0 ||
                              command.Name.Contains(needle, StringComparison.OrdinalIgnoreCase))
            .OrderBy(command => command.Name, StringComparer.OrdinalIgnoreCase);
    }
}
