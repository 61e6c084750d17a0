using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaTec.Core.Configuration;

/// <summary>
/// The engine's command console: a text interface over every console command, every <see cref="ICVar"/>,
/// the alias and bind tables, and the values kept for CVars that have not registered yet.
///
/// Typing a variable's name alone reports it (<c>fullscreen = "1" ...</c>); typing the name and a value
/// assigns it. Anything that renders text - a console sheet, a dev overlay, a headless test - is just
/// an <see cref="IConsoleOutput"/> subscribed to this one system.
///
/// Main thread only by contract.
/// </summary>
public sealed class ConsoleSystem
{
	// The deepest alias chain we will expand before refusing. Aliases that name aliases are a real idiom,
	// but unbounded recursion on user typed input is not.
	private const int MaxAliasDepth = 16;
	/// <summary>
	/// Raw switch as last set; read it through CheatsEnabled, which also consults CheatsLocked.
	/// </summary>
	private bool _cheatsEnabled;

	private readonly List<IConsoleOutput> _outputs = new();
	private readonly Dictionary<string, string> _aliases = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, string> _binds = new(StringComparer.OrdinalIgnoreCase);

	// Values named before anything had registered a CVar of that name, keyed by CVar name. The CVar takes
	// the value the moment it registers under that name.
	private readonly Dictionary<string, string> _kept = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Time source in seconds for the lines this console writes.
	/// </summary>
	public Func<double> Clock { get; set; } = static () => 0.0;

	/// <summary>Raised for every line handed to <see cref="Write"/>, after all outputs. Scrollback, a test.</summary>
	public event EventHandler<ConsoleLine>? LineWritten;

	public ConsoleSystem(CVarRegistry? variables = null, CommandRegistry? commands = null)
	{
		Variables = variables ?? CVarRegistry.Default;
		Commands = commands ?? new CommandRegistry();
		// Subscribed for the console's lifetime with no unsubscribe, so a console built over the
		// shared default registry stays reachable from it.
		Variables.Added += AdoptKeptSetting;
	}

	/// <summary>The variable namespace this console resolves names against. <see cref="CVarRegistry.Default"/> by default.</summary>
	public CVarRegistry Variables { get; }

	/// <summary>The command namespace. Console commands are registered here.</summary>
	public CommandRegistry Commands { get; }

	/// <summary>
	/// True while cheat commands and cheat variables may run. Reads false whenever
	/// <see cref="CheatsLocked"/> reports true, whatever was set here.
	/// </summary>
	public bool CheatsEnabled
	{
		// A lock that is unset or returns false leaves the switch alone; only a true from the lock
		// forces false.
		get => _cheatsEnabled && CheatsLocked?.Invoke() != true;
		set => _cheatsEnabled = value;
	}

	/// <summary>
	/// Asked on every read of <see cref="CheatsEnabled"/>, so it may go from false to true at any moment
	/// rather than being a snapshot taken here.
	/// </summary>
	public Func<bool>? CheatsLocked { get; set; }

	/// <summary>
	/// The single decision of whether a write may land. Assignments ask only through this, so the
	/// read-only and cheat rules cannot drift apart.
	/// </summary>
	public bool MayAssign(ICVar variable, out string? reason)
	{
		ArgumentNullException.ThrowIfNull(variable);

		// Read-only is checked first, so a read-only cheat variable reports read-only whatever the
		// cheat state.
		if ((variable.Flags & CVarOptions.ReadOnly) != 0)
		{
			reason = $"'{variable.Name}' is read-only.";
			return false;
		}

		if ((variable.Flags & CVarOptions.Cheat) != 0 && !CheatsEnabled)
		{
			reason = $"'{variable.Name}' is a cheat variable and cheats are disabled.";
			return false;
		}

		// On success the reason is empty, never null; on refusal it always names the variable.
		reason = string.Empty;
		return true;
	}

	/// <summary>Current value of the console clock. Works without an output attached.</summary>
	public double Elapsed => Clock();

	/// <summary>Every alias, name to the line it expands to. Read only view; use <see cref="SetAlias"/> to change one.</summary>
	public IReadOnlyDictionary<string, string> Aliases => _aliases;

	/// <summary>Every bind, key identifier to the line it runs. Read only view; use <see cref="SetBind"/> to change one.</summary>
	public IReadOnlyDictionary<string, string> Binds => _binds;

	/// <summary>
	/// Setting values named before their CVar had registered, waiting for the CVar to be registered:
	/// name to value text. Read only.
	/// </summary>
	public IReadOnlyDictionary<string, string> KeptSettings => _kept;

	/// <summary>
	/// Parks a value for a CVar that does not exist yet; when a CVar registers under that name the value
	/// is applied then and removed here.
	/// </summary>
	public void KeepSetting(string name, string value)
	{
		ArgumentException.ThrowIfNullOrEmpty(name);
		ArgumentNullException.ThrowIfNull(value);
		// A second keep for the same name replaces the first; names compare case-insensitively.
		_kept[name] = value;
	}

	/// <summary>Applies a pending value to a CVar the moment it registers under that name.</summary>
	private void AdoptKeptSetting(object? sender, CVarAddedEventArgs e)
	{
		// Remove first, so the value is applied at most once even if the same name registers again
		// later.
		if (!_kept.Remove(e.Variable.Name, out string? text)) return;

		// A stale value the CVar no longer accepts is dropped silently.
		if (MayAssign(e.Variable, out _)) e.Variable.TrySetText(text, out _);
	}

	public void AddOutput(IConsoleOutput output)
	{
		ArgumentNullException.ThrowIfNull(output);
		_outputs.Add(output);
	}

	public bool RemoveOutput(IConsoleOutput output) => _outputs.Remove(output);

	/// <summary>
	/// Hands a line to every output and to <see cref="LineWritten"/>.
	/// </summary>
	public void Write(ConsoleLine line)
	{
		// Outputs run in the order they were added; an output that throws stops the later outputs
		// and the event.
		foreach (IConsoleOutput output in _outputs) output.Write(line);
		LineWritten?.Invoke(this, line);
	}

	/// <summary>Convenience for code that already has plain text. Commands use this.</summary>
	public void Write(string text, ConsoleSeverity severity = ConsoleSeverity.Output)
		=> Write(new ConsoleLine(text, severity, string.Empty, Elapsed));

	/// <summary>
	/// Runs every statement in <paramref name="line"/>. Returns true when they all parsed and ran;
	/// individual failures are written to the outputs rather than thrown, because a console that throws on
	/// a typo is a console nobody uses.
	/// </summary>
	public bool Execute(string line, bool echo = false)
	{
		if (echo && !string.IsNullOrWhiteSpace(line)) Write(new ConsoleLine($"] {line.Trim()}", ConsoleSeverity.Echo, string.Empty, Elapsed));

		bool ok = true;
		// Uses &= rather than &&, so every statement still runs after an earlier one fails.
		foreach (string statement in CommandTokenizer.SplitStatements(line)) ok &= ExecuteStatement(statement, 0);
		return ok;
	}

	/// <summary>
	/// Runs the command bound to <paramref name="key"/>, the way a physical button press does. Returns
	/// false when the key has no bind, so the caller can tell a bound key from an unused one.
	/// </summary>
	public bool ExecuteBind(string key) => _binds.TryGetValue(key ?? string.Empty, out string? line) && Execute(line);

	/// <summary>
	/// Names the alias <paramref name="name"/> expands to; an empty <paramref name="expansion"/> deletes it.
	/// </summary>
	public void SetAlias(string name, string expansion)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(name);
		// Removing an absent alias is a no-op, so deleting twice is harmless.
		if (string.IsNullOrEmpty(expansion)) _aliases.Remove(name); else _aliases[name] = expansion;
	}

	/// <summary>
	/// Points <paramref name="key"/> at <paramref name="command"/>; an empty <paramref name="command"/> unbinds it.
	/// </summary>
	public void SetBind(string key, string command)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(key);
		if (string.IsNullOrEmpty(command)) _binds.Remove(key); else _binds[key] = command;
	}

	/// <summary>
	/// Completes a partial first word against visible command names, visible variable names and aliases,
	/// sorted, with their longest common prefix. Once the input holds a space there is nothing to complete.
	/// </summary>
	public ConsoleCompletion Complete(string input)
	{
		string prefix = (input ?? string.Empty).TrimStart();
		// Only a leading space is trimmed away; any later space means arguments have started, so
		// "sv_ch" completes but "sv_cheats 1" returns none.
		if (prefix.Contains(' ')) return ConsoleCompletion.None;

		var names = new List<string>();
		foreach (ConsoleCommand command in Commands.All)
		{
			if ((command.Flags & CommandOptions.Hidden) == 0 && command.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) names.Add(command.Name);
		}

		foreach (ICVar variable in Variables.All)
		{
			// A hidden variable is still settable if the user types it, but completion is a
			// discoverability aid and does not advertise it.
			const CVarOptions Shown = CVarOptions.Hidden;
			if ((variable.Flags & Shown) == 0 && variable.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				names.Add(variable.Name);
		}

		// Commands, variables and aliases end up in one list sorted by name, so the order is stable
		// and users can learn it.
		foreach (string alias in _aliases.Keys)
		{
			if (alias.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) names.Add(alias);
		}

		names.Sort(StringComparer.OrdinalIgnoreCase);
		// Names are not de-duplicated, so a command and an alias sharing a name appear twice.
		return new ConsoleCompletion(names, LongestCommonPrefix(names, prefix));
	}

	/// <summary>
	/// Ranked suggestions for the whole console: commands, CVars, saved settings, aliases, binds, scene
	/// presets and matching history - one list, each entry carrying what a user needs to complete it.
	/// See <see cref="ConsoleSuggester"/> for the ranking and the inputs.
	/// </summary>
	public IReadOnlyList<ConsoleSuggestion> Suggest(string input, int limit = 32)
		=> ConsoleSuggester.Suggest(this, input, limit);

	/// <summary>
	/// One line describing a variable: name, current value, default when it differs, range and help text.
	/// </summary>
	public static string Describe(ICVar variable)
	{
		ArgumentNullException.ThrowIfNull(variable);

		var text = $"{variable.Name} = {CommandTokenizer.Quote(variable.ValueText)}";
		// The default is shown only when the stored value differs, keeping the common line short.
		if (!variable.IsDefault) text += $"  (default {CommandTokenizer.Quote(variable.DefaultText)})";
		if (variable.RangeText.Length > 0) text += $"  [{variable.RangeText}]";
		if (variable.Help.Length > 0) text += $"  -- {variable.Help}";
		return text;
	}

	private bool ExecuteStatement(string statement, int depth)
	{
		IReadOnlyList<string> tokens = CommandTokenizer.Tokenize(statement);
		// Blank or comment-only statements count as success, so trailing ';' does not fail a line.
		if (tokens.Count == 0) return true;

		string name = tokens[0];

		// Aliases first, and re tokenized: the alias body is a whole command line of its own (it may
		// carry ';', so it goes back through SplitStatements), and arguments typed after the alias are
		// appended to it, quoted, as real tokens.
		if (_aliases.TryGetValue(name, out string? expansion))
		{
			// Depth counts nested expansions, so a self-referencing alias stops after 16 levels
			// instead of overflowing the stack.
			if (depth >= MaxAliasDepth)
			{
				Write($"Alias '{name}' expands too deeply; stopped to avoid a loop.", ConsoleSeverity.Error);
				return false;
			}

			// Each extra argument is re-quoted, so "say_it "a b"" passes "a b" as one token after
			// re-tokenizing.
			string extra = tokens.Count > 1 ? " " + string.Join(' ', tokens.Skip(1).Select(CommandTokenizer.Quote)) : string.Empty;
			bool ok = true;
			foreach (string inner in CommandTokenizer.SplitStatements(expansion! + extra))
			{
				ok &= ExecuteStatement(inner, depth + 1);
			}

			return ok;
		}

		// Aliases shadow commands and commands shadow variables when names collide.
		if (Commands.TryGet(name, out ConsoleCommand? command)) return Invoke(command!, tokens);
		if (Variables.TryGet(name, out ICVar? variable)) return tokens.Count == 1 ? Report(variable!) : Assign(variable!, tokens);

		Write($"Unknown command or variable '{name}'. Try 'find {name}'.", ConsoleSeverity.Error);
		return false;
	}

	private bool Invoke(ConsoleCommand command, IReadOnlyList<string> tokens)
	{
		if ((command.Flags & CommandOptions.Cheat) != 0 && !CheatsEnabled)
		{
			Write($"'{command.Name}' is a cheat command and cheats are disabled.", ConsoleSeverity.Error);
			return false;
		}

		// The command name is dropped; the context gets only the arguments, copied into a new
		// array.
		command.Execute(new ConsoleCommandContext(this, command.Name, [.. tokens.Skip(1)]));
		return true;
	}

	private bool Report(ICVar variable)
	{
		Write(Describe(variable));
		return true;
	}

	private bool Assign(ICVar variable, IReadOnlyList<string> tokens)
	{
		if (!MayAssign(variable, out string? refused)) { Write(refused!, ConsoleSeverity.Error); return false; }

		// One argument after the name is the normal "name value" form; with several, the value was typed
		// unquoted with spaces and is joined back together.
		string text = tokens.Count == 2 ? tokens[1] : string.Join(' ', tokens.Skip(1));

		if (!variable.TrySetText(text, out string? failure))
		{
			Write(failure ?? $"'{text}' is not valid for {variable.Name}.", ConsoleSeverity.Error);
			return false;
		}

		// The value is already stored; this is only a notice, and it is sent only after a
		// successful assignment.
		if ((variable.Flags & CVarOptions.RequiresRestart) != 0)
			Write($"{variable.Name} takes effect after a restart.", ConsoleSeverity.Notice);
		return true;
	}

	private static string LongestCommonPrefix(List<string> names, string fallback)
	{
		// With no matches the typed prefix is returned unchanged, so accepting does not erase
		// input.
		if (names.Count == 0) return fallback;

		string prefix = names[0];
		foreach (string name in names)
		{
			int shared = 0;
			while (shared < prefix.Length && shared < name.Length && char.ToLowerInvariant(prefix[shared]) == char.ToLowerInvariant(name[shared])) shared++;
			// Casing follows the first sorted name: "Fog" and "fov" share "F" from whichever sorts
			// first.
			prefix = prefix[..shared];
			if (prefix.Length == 0) break;
		}

		return prefix;
	}
}
