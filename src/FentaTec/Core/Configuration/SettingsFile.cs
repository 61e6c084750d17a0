using System.Text;
using FentaTec.Core.Configuration.Presets;

namespace FentaTec.Core.Configuration;

/// <summary>
/// Line-oriented persistence for console settings.
/// </summary>
/// <remarks>
/// Plain text rather than JSON: the game's users already edit .cfg files, the same syntax runs
/// interactively in the console, and one tokenizer (<see cref="CommandTokenizer"/>) serves both.
/// Every statement round-trips as console text, not as structured data.
/// </remarks>
public static class SettingsFile
{
	/// <summary>The prefix of a mod-defined variable, which an operator may pin from a settings file.</summary>
	public const string ModVariablePrefix = "mod_";

	/// <summary>
	/// Executes the file through the console, so aliases and saved settings compose with one
	/// syntax. Returns false when the file does not exist, which is the first-run case.
	/// </summary>
	public static bool Load(ConsoleSystem console, string path)
	{
		ArgumentNullException.ThrowIfNull(console);
		// A missing file returns false without running anything, and so does an unreadable one
		// below.
		if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
		{
			return false;
		}

		string[] lines;
		try
		{
			lines = File.ReadAllLines(path);
		}
		catch (IOException)
		{
			return false;
		}
		catch (UnauthorizedAccessException)
		{
			return false;
		}

		foreach (var raw in lines)
		{
			// One line may hold several statements, each executed on its own.
			foreach (var statement in CommandTokenizer.SplitStatements(raw))
			{
				// An assignment to a name this build does not know is skipped; a mod variable's
				// value is kept so that it survives the next save.
				if (IsRetiredSetting(console, statement))
				{
					continue;
				}
				// Statements run in file order, so a later assignment to the same name wins.
				console.Execute(statement, false);
			}
		}

		return true;
	}

	/// <summary>
	/// The last <paramref name="name"/> assignment in a settings file on disk, or null. Read with
	/// the same tokenizer as <see cref="Load"/>, quotes and escapes included, so a locked value
	/// is seen the way the loader will apply it.
	/// </summary>
	public static string? ReadAssignment(string path, string name)
	{
		if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
		{
			return null;
		}

		try
		{
			return LastAssignment(File.ReadAllLines(path), name);
		}
		catch (IOException)
		{
			return null;
		}
		catch (UnauthorizedAccessException)
		{
			return null;
		}
	}

	/// <summary>
	/// Later assignments override earlier ones, matching the order in which Load applies them; a
	/// statement with only a name is ignored.
	/// </summary>
	public static string? LastAssignment(IEnumerable<string> lines, string name)
	{
		ArgumentNullException.ThrowIfNull(lines);
		ArgumentNullException.ThrowIfNull(name);

		string? value = null;
		foreach (var raw in lines)
		{
			foreach (var statement in CommandTokenizer.SplitStatements(raw))
			{
				var tokens = CommandTokenizer.Tokenize(statement);
				if (tokens.Count >= 2 && tokens[0].Equals(name, StringComparison.OrdinalIgnoreCase))
				{
					value = tokens[1];
				}
			}
		}

		return value;
	}

	private static bool IsRetiredSetting(ConsoleSystem console, string statement)
	{
		var tokens = CommandTokenizer.Tokenize(statement);
		// A lone name is a query or a command call, not an assignment, so it is always run.
		if (tokens.Count < 2)
		{
			return false;
		}

		var name = tokens[0];
		// A name counts as known when it is a variable, a command or an alias; anything else is
		// never executed.
		var known = console.Variables.TryGet(name, out _)
			|| console.Commands.TryGet(name, out _)
			|| console.Aliases.ContainsKey(name);
		if (!known && name.StartsWith(ModVariablePrefix, StringComparison.OrdinalIgnoreCase))
		{
			// Only unknown names with the mod prefix are kept, so their values can be written back
			// by Save.
			console.KeepSetting(name, tokens[1]);
		}
		return !known;
	}

	/// <summary>
	/// Writes the file to a sibling temporary file and swaps it in, so a crash mid-write never
	/// leaves a truncated settings file. Returns false on any IO failure.
	/// </summary>
	public static bool Save(ConsoleSystem console, string path, GraphicsPresetRegistry? presets = null)
	{
		ArgumentNullException.ThrowIfNull(console);
		if (string.IsNullOrWhiteSpace(path))
		{
			return false;
		}

		var text = Render(console, presets);
		// The temporary file sits beside the target, so the swap below stays on the same volume.
		var temporary = path + ".tmp";
		try
		{
			var directory = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(directory))
			{
				Directory.CreateDirectory(directory);
			}

			File.WriteAllText(temporary, text, Encoding.UTF8);
			if (File.Exists(path))
			{
				// File.Replace needs an existing target, so the first save moves the file into
				// place instead.
				File.Replace(temporary, path, null);
			}
			else
			{
				File.Move(temporary, path);
			}
			return true;
		}
		catch (IOException)
		{
			return false;
		}
		catch (UnauthorizedAccessException)
		{
			return false;
		}
	}

	/// <summary>
	/// Builds the settings document: modified archived variables and kept mod settings, then
	/// aliases, then binds, each sorted so that files diff cleanly.
	/// Default values are omitted, both to keep the file small and to let a future default
	/// win for anyone who never touched the setting.
	/// </summary>
	public static string Render(ConsoleSystem console, GraphicsPresetRegistry? presets = null)
	{
		ArgumentNullException.ThrowIfNull(console);

		var builder = new StringBuilder();
		builder.AppendLine("// FentaTec settings. Written by the game; safe to edit by hand.");
		builder.AppendLine("// Only values that differ from their default are recorded.");
		builder.AppendLine();

		// With a locked preset, a value counts as modified against the locked value rather than
		// the default, so locked values are not written.
		var modified = (presets?.LockedPreset) switch
		{
			null => console.Variables.Modified(CVarOptions.Archive).ToList(),
			_ => console.Variables.Modified(CVarOptions.Archive, presets!.LockedValue).ToList(),
		};
		// A kept setting whose name is now registered is skipped, since the variable itself is
		// written above.
		var keptSettings = Ordered(console.KeptSettings).Where(entry => !console.Variables.TryGet(entry.Key, out _)).ToList();
		if (modified.Count > 0 || keptSettings.Count > 0)
		{
			builder.AppendLine("// Variables");
			foreach (var variable in modified)
			{
				// Values are quoted so that spaces and separators survive the trip back through
				// the tokenizer.
				builder.Append(variable.Name).Append(' ')
					.AppendLine(CommandTokenizer.Quote(variable.ValueText));
			}
			foreach (var entry in keptSettings)
			{
				builder.Append(entry.Key).Append(' ')
					.AppendLine(CommandTokenizer.Quote(entry.Value));
			}
			builder.AppendLine();
		}

		if (console.Aliases.Count > 0)
		{
			builder.AppendLine("// Aliases");
			foreach (var entry in Ordered(console.Aliases))
			{
				builder.Append("alias ")
					.Append(CommandTokenizer.Quote(entry.Key)).Append(' ')
					.AppendLine(CommandTokenizer.Quote(entry.Value));
			}
			builder.AppendLine();
		}

		if (console.Binds.Count > 0)
		{
			builder.AppendLine("// Key bindings");
			foreach (var entry in Ordered(console.Binds))
			{
				builder.Append("bind ")
					.Append(CommandTokenizer.Quote(entry.Key)).Append(' ')
					.AppendLine(CommandTokenizer.Quote(entry.Value));
			}
		}

		return builder.ToString();
	}

	private static IEnumerable<KeyValuePair<string, string>> Ordered(
		IReadOnlyDictionary<string, string> table)
	{
		return table.OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase);
	}
}
