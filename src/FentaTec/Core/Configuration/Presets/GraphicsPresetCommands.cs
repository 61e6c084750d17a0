/*
 * Adds a gfx_preset console command. With no arguments it prints the current preset, the number of
 * managed settings and any lock. Otherwise it parses the first argument as a preset name and
 * applies it through the registry.
 */
namespace FentaTec.Core.Configuration.Presets;

/// <summary>
/// Registers the <c>gfx_preset</c> console command.
/// </summary>
public static class GraphicsPresetCommands
{
	public const string CommandName = "gfx_preset";

	public static void Register(ConsoleSystem console, GraphicsPresetRegistry? presets = null)
	{
		ArgumentNullException.ThrowIfNull(console);
		// When no registry is passed, the command binds to the shared Default registry.
		var registry = presets ?? GraphicsPresetRegistry.Default;

		console.Commands.Add(CommandName, "Reports or applies a graphics preset.", context => Execute(context, registry), "[vanilla | enhanced | high | ultra]", CommandOptions.None);
	}

	private static void Execute(ConsoleCommandContext context, GraphicsPresetRegistry registry)
	{
		if (context.Count == 0)
		{
			context.Print("gfx_preset = " + Name(registry.Current));
			context.Print(registry.LockedPreset is { } locked
				? $"  managing {registry.Managed.Count} setting(s); this build is locked to {Name(locked)}"
				: $"  managing {registry.Managed.Count} setting(s); choices: vanilla | enhanced | high | ultra");
			return;
		}

		// Parsing ignores case. IsDefined rejects numeric text that names no member, such as "7",
		// and Custom is refused as an applicable choice.
		if (!Enum.TryParse<GraphicsPreset>(context[0], ignoreCase: true, out var preset) || !Enum.IsDefined(preset) || preset == GraphicsPreset.Custom)
		{
			context.Error("'" + context[0] + "' is not a preset. Choose vanilla, enhanced, high or ultra.");
			return;
		}
		// A locked build still accepts its own preset, so the locked preset can be applied again.
		if (registry.LockedPreset is { } lockedPreset && lockedPreset != preset)
		{
			context.Error("This build is locked to the " + Name(lockedPreset) + " preset.");
			return;
		}

		var applied = registry.Apply(preset);
		context.Print($"Applied '{Name(preset)}' to {applied} setting(s).");
	}

	private static string Name(GraphicsPreset preset)
	{
		return preset.ToString().ToLowerInvariant();
	}
}
