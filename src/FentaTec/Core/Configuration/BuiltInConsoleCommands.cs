using System;
using System.Globalization;
using System.Linq;

namespace FentaTec.Core.Configuration;

/// <summary>
/// The commands a console is expected to have, registered by one call rather than hard-coded into
/// every shell. Each configuration command has to be able to CHANGE the setting it reports - a
/// command that can only show you a value is not much use when the value is what you wanted to fix
/// - which is why this lives in the engine, and why it takes file access as a seam.
///
/// Deliberately parallel to, not built on, the two console implementations: both already have the
/// command VOCABULARY built in, and routing them through this registry now would be a behaviour
/// change in the console that is running the game today.
/// </summary>
public static class BuiltInConsoleCommands
{
    /// <summary>
    /// Files are optional because not every host HAS a file system: a headless one running a recorded
    /// console file over a fixture, say. Without one, 'exec' is not registered.
    /// </summary>
    public static void Register(ConsoleSystem console, IConsoleFileSystem? files = null)
    {
        // Registration stops at the first existing name: the registry throws on a duplicate, so
        // calling this twice on one console fails at 'help' and registers nothing after it.
        ArgumentNullException.ThrowIfNull(console);

        var commands = console.Commands;
        commands.Add("help", "Lists commands, or explains one.", Help, "[name]");
        commands.Add("find", "Lists variables and commands whose name contains a fragment.", Find, usage: "<fragment>");
        commands.Add("cvarlist", "Lists console variables.", CVarList, usage: "[fragment]");
        commands.Add("cmdlist", "Lists console commands.", CommandList, usage: "[fragment]");
        commands.Add("reset", "Restores a variable to its default.", Reset, usage: "<variable>");
        commands.Add("toggle", "Flips a switch, or steps a variable through the values given.",
            Toggle, usage: "<variable> [values...]");
        commands.Add("inc", "Adds an amount to a numeric variable.", Increment, usage: "<variable> [amount]");
        commands.Add("echo", "Prints its arguments.", Echo, usage: "<text...>");
        commands.Add("alias", "Defines a named script, or lists the aliases.", Alias, usage: "[name] [command...]");
        commands.Add("unalias", "Removes an alias.", Unalias, usage: "<name>");
        commands.Add("bind", "Binds a key to a command, or lists the bindings.", Bind, usage: "[key] [command...]");
        commands.Add("unbind", "Clears a key binding.", Unbind, usage: "<key>");
        commands.Add("dump_settings", "Prints every variable that differs from its default.", DumpSettings,
            usage: "[fragment]");
        // Without a file system the name 'exec' stays free, so a host may register its own command
        // under it.
        if (files is not null)
            commands.Add("exec", "Runs a console script.", context => Exec(context, files), usage: "<file>");
    }

    static void Help(ConsoleCommandContext context)
    {
        // With no argument this lists every visible command; a name is looked up as a command
        // first and only then as a variable, so a command hides a variable of the same name.
        if (context.Count == 0)
        {
            context.Print("Commands:");
            foreach (var command in context.Console.Commands.Search(string.Empty))
                context.Print($"  {command.Signature,-38} {command.Help}");
            context.Print("Type 'cvarlist' for variables, or 'find <text>' to search both.");
            return;
        }

        var name = context[0];
        if (context.Console.Commands.TryGet(name, out var found))
        {
            context.Print(found.Signature);
            context.Print("  " + found.Help);
            return;
        }

        if (context.Console.Variables.TryGet(name, out var variable))
        {
            context.Print(ConsoleSystem.Describe(variable));
            return;
        }

        context.Error($"Nothing called '{name}'.");
    }

    static void Find(ConsoleCommandContext context)
    {
        // A missing fragment reads as the empty string, which matches every name, so a bare 'find'
        // lists everything rather than failing.
        var fragment = context[0];
        var found = 0;
        foreach (var command in context.Console.Commands.Search(fragment))
        {
            context.Print($"  [cmd] {command.Signature,-32} {command.Help}");
            found++;
        }
        foreach (var variable in context.Console.Variables.Search(fragment))
        {
            context.Print("  [var] " + ConsoleSystem.Describe(variable));
            found++;
        }
        context.Print(found == 0 ? $"Nothing matches '{fragment}'." : $"{found} match(es).");
    }

    static void CVarList(ConsoleCommandContext context)
    {
        // With no argument the fragment is empty and every variable is listed.
        foreach (var variable in context.Console.Variables.Search(context[0]))
            context.Print("  " + ConsoleSystem.Describe(variable));
    }

    static void CommandList(ConsoleCommandContext context)
    {
        foreach (var command in context.Console.Commands.Search(context[0]))
            context.Print($"  {command.Signature,-38} {command.Help}");
    }

    static void Reset(ConsoleCommandContext context)
    {
        if (!TryResolve(context, context[0], out var variable))
            return;

        // Reset goes through the same permission check as an assignment, so a variable the console
        // refuses to change cannot be reset either.
        if (!context.Console.MayAssign(variable, out var refusal))
        {
            context.Error(refusal);
            return;
        }
        variable.Reset();
        context.Print(ConsoleSystem.Describe(variable));
    }

    static void Toggle(ConsoleCommandContext context)
    {
        if (!TryResolve(context, context[0], out var variable))
            return;

        if (context.Count <= 1)
        {
            // A plain switch: there is exactly one sensible thing to toggle it TO.
            var off = variable.ValueText is "0" or "false" or "off";
            Apply(context, variable, off ? "1" : "0");
            return;
        }

        // With a list, step to whatever comes after the current value - wrapping back to the first -
        // which makes it a direct route around a difficulty ladder or a mod choice.
        var position = -1;
        // The list starts at index 1 because index 0 is the variable name; matching ignores case.
        for (var i = 1; i < context.Count; i++)
        {
            if (string.Equals(context[i], variable.ValueText, StringComparison.OrdinalIgnoreCase))
            {
                position = i;
                break;
            }
        }
        // A current value that is missing from the list, or is the last entry, goes to the first
        // listed value: with "toggle skill 1 2 3" and skill at 3, the result is 1.
        var next = position < 0 || position == context.Count - 1 ? 1 : position + 1;
        Apply(context, variable, context[next]);
    }

    static void Increment(ConsoleCommandContext context)
    {
        if (!TryResolve(context, context[0], out var variable))
            return;

        var amount = 1d;
        // The amount is parsed with the invariant culture, so "0.5" works on every locale and
        // "0,5" never does; a negative amount decrements.
        if (context.Count > 1 &&
            !double.TryParse(context[1], NumberStyles.Float, CultureInfo.InvariantCulture, out amount))
        {
            context.Error($"'{context[1]}' is not a number.");
            return;
        }

        var current = variable.ValueText;
        if (!double.TryParse(current, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            context.Error($"'{variable.Name}' does not hold a number.");
            return;
        }

        // The sum is written back in invariant form so the variable's own parse sees the same
        // text; 2 plus 0.5 becomes "2.5".
        Apply(context, variable, (number + amount).ToString(CultureInfo.InvariantCulture));
    }

    static void Echo(ConsoleCommandContext context)
        => context.Print(context.Rest(0));

    static void Alias(ConsoleCommandContext context)
    {
        if (context.Count == 0)
        {
            foreach (var alias in context.Console.Aliases.OrderBy(alias => alias.Key, StringComparer.OrdinalIgnoreCase))
                context.Print($"  {alias.Key,-20} {CommandTokenizer.Quote(alias.Value)}");
            return;
        }

        if (context.Count == 1)
        {
            context.Print(context.Console.Aliases.TryGetValue(context[0], out var value)
                ? context[0] + " = " + CommandTokenizer.Quote(value)
                : $"No alias called '{context[0]}'.");
            return;
        }

        // Every argument after the name is joined with single spaces, so quoting inside the alias
        // body is lost and runs of spaces collapse.
        context.Console.SetAlias(context[0], context.Rest(1));
    }

    static void Unalias(ConsoleCommandContext context)
    {
        if (context.Count == 0) { context.Error("usage: unalias <name>"); return; }
        // An empty body is what removes an alias, so the unalias and alias commands rely on
        // SetAlias treating empty as removal.
        context.Console.SetAlias(context[0], string.Empty);
    }

    static void Bind(ConsoleCommandContext context)
    {
        if (context.Count == 0)
        {
            foreach (var bind in context.Console.Binds.OrderBy(bind => bind.Key, StringComparer.OrdinalIgnoreCase))
                context.Print($"  {bind.Key,-16} {CommandTokenizer.Quote(bind.Value)}");
            return;
        }

        if (context.Count == 1)
        {
            context.Print(context.Console.Binds.TryGetValue(context[0], out var value)
                ? context[0] + " = " + CommandTokenizer.Quote(value)
                : $"'{context[0]}' is not bound.");
            return;
        }

        // The key is taken as typed; the script is the remaining arguments joined with spaces.
        context.Console.SetBind(context[0], context.Rest(1));
    }

    static void Unbind(ConsoleCommandContext context)
    {
        if (context.Count == 0) { context.Error("usage: unbind <key>"); return; }
        // As with unalias, an empty script is passed to clear the binding.
        context.Console.SetBind(context[0], string.Empty);
    }

    /// <summary>
    /// This is what makes configuration an INTERFACE rather than a file format: a user who changed
    /// a hundred things should not have to read their config to see what they changed.
    /// </summary>
    static void DumpSettings(ConsoleCommandContext context)
    {
        var fragment = context[0];
        var printed = 0;
        foreach (var variable in context.Console.Variables.Modified())
        {
            // An empty fragment means no filter; otherwise the name is matched as a
            // case-insensitive substring.
            if (fragment.Length > 0 && !variable.Name.Contains(fragment, StringComparison.OrdinalIgnoreCase))
                continue;
            // Each line is written as "name value" with the value quoted, so the output can be run
            // again as console input.
            context.Print(variable.Name + " " + CommandTokenizer.Quote(variable.ValueText));
            printed++;
        }
        context.Print(printed == 0 ? "Everything is at its default." : $"{printed} setting(s) differ from default.");
    }

    static void Exec(ConsoleCommandContext context, IConsoleFileSystem files)
    {
        if (context.Count == 0) { context.Error("usage: exec <file>"); return; }
        if (!files.TryReadText(context[0], out var text))
        {
            context.Error($"Cannot read '{context[0]}'.");
            return;
        }
        // Lines are split on '\n' and a trailing '\r' is removed, so both LF and CRLF files run
        // the same; each line goes through Execute on its own, so statements and comments are
        // handled per line.
        foreach (var line in text.Split('\n'))
            context.Console.Execute(line.TrimEnd('\r'));
    }

    static void Apply(ConsoleCommandContext context, ICVar variable, string value)
    {
        // The permission check comes before parsing, so a refused variable reports the refusal and
        // not a parse error.
        if (!context.Console.MayAssign(variable, out var refusal))
        {
            context.Error(refusal);
            return;
        }
        if (!variable.TrySetText(value, out var failure))
        {
            // A parse failure without its own message falls back to a generic one that names the
            // value and the variable.
            context.Error(failure ?? $"'{value}' is not valid for {variable.Name}.");
            return;
        }
        context.Print(ConsoleSystem.Describe(variable));
    }

    static bool TryResolve(ConsoleCommandContext context, string name, out ICVar variable)
    {
        if (context.Console.Variables.TryGet(name, out variable!))
            return true;
        // An empty name means no argument was given, so this prints usage for the calling command
        // instead of a lookup miss.
        context.Error(name.Length == 0
            ? "usage: " + context.Name + " <variable>"
            : $"No variable called '{name}'.");
        variable = null!;
        return false;
    }
}
