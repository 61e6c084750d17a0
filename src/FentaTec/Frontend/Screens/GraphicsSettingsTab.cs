using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;
using FentaTec.Core.Graphics;
using FentaTec.Frontend.Settings;
using FentaTec.UI.Kit.Widgets;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

/// <summary>
/// The Graphics tab: the quality preset band first, then each section of the graphics menu
/// with its quality dropdowns and its setting rows.
/// </summary>
internal static class GraphicsSettingsTab
{
	public static List<SettingsGroup> Build(SettingsRowBuilder rowBuilder, UiTheme theme, SettingsDraft draft)
	{
		// The preset band opens the tab, ticked or not: Custom is a legitimate answer — someone
		// visited the menu and moved a slider — and the band explains it where a stray "Custom"
		// under one setting's name would not.
		List<SettingsGroup> groups = [BuildPresetBand(rowBuilder, theme, draft)];

		foreach (GraphicsSection section in GraphicsMenu.Sections)
		{
			List<Control> rows = [];
			foreach (QualityGroup group in section.Groups)
			{
				Dropdown? dropdown = QualityBinding.CreateControl(theme, rowBuilder.Find, group, rowBuilder.Bindings);
				// Groups that produce no control are skipped whole, so they get no tooltip and are
				// never tracked for reset.
				if (dropdown is null) { continue; }

				string restartLabel = rowBuilder.NamesRequiringRestart(group.Variables) ? "   [takes effect on the next level]" : string.Empty;
				string unavailable = rowBuilder.Unavailable(group.Variables);
				// A non-empty reason disables the dropdown, and the same text opens its tooltip.
				dropdown.IsEnabled = unavailable.Length == 0;
				dropdown.Tooltip = $"{unavailable}{group.Help}{restartLabel}\n\nSets: {string.Join(", ", group.Variables)}\n\nReachable from the console by name.";
				rows.Add(dropdown);
				rowBuilder.TrackForReset(group.Variables);
			}

			rows.AddRange(rowBuilder.SettingRows(theme, section.Settings));
			groups.Add(SettingsGroup.Of(section.Title, rows));
		}

		return groups;
	}

	/// <summary>
	/// The preset choice, where it belongs: alone, above everything it summarises.
	/// </summary>
	private static SettingsGroup BuildPresetBand(SettingsRowBuilder rowBuilder, UiTheme theme, SettingsDraft draft)
	{
		GraphicsPresetRegistry registry = rowBuilder.Context.Presets;
		string[] presetNames = Enum.GetNames<GraphicsPreset>();

		// Math.Max turns a miss from IndexOf (-1) into 0, so a recognised preset whose name is not
		// among presetNames shows the first entry rather than an out-of-range index.
		int CurrentIndex() => Math.Max(0, Array.IndexOf(presetNames, registry.Recognise(draft.Holds).ToString()));

		bool compact = ShellSizes.IsCompact(theme);

		Control band;
		Action<int> show;
		Action<Action<int>> onChanged;

		if (compact)
		{
			// On a compact shell a Dropdown takes the place of the strip.
			Dropdown dropdown = new(theme, "Preset", presetNames, CurrentIndex())
			{
				Tooltip = "Sets every graphics variable at once, when you apply. Custom is what the settings become as soon as you change any of them yourself — it is a reading, not a choice."
			};
			band = dropdown;
			show = index => dropdown.SelectedIndex = index;
			onChanged = handler => dropdown.SelectionChanged += handler;
		}
		else
		{
			TabStrip strip = new(theme, presetNames)
			{
				SegmentHeight = 36,
				TabPadding = 18,
				TextSize = 17,
				VerticalAlignment = VerticalAlignment.Center,
				Tooltip = "Sets every graphics variable at once, when you apply. Custom is what the settings become as soon as you change any of them yourself — it is a reading, not a choice."
			};
			strip.SelectedIndex = CurrentIndex();
			band = strip;
			show = index => strip.SelectedIndex = index;
			onChanged = handler => strip.SelectionChanged += handler;
		}

		// Programmatic show() must not echo back into the handlers below.
		bool updating = false;

		void Refresh()
		{
			updating = true;
			try
			{
				show(CurrentIndex());
			}
			finally
			{
				updating = false;
			}
		}

		onChanged(index =>
		{
			// Checking updating first drops the event raised by Refresh's own show(); TryParse
			// guards the index against a name that does not parse back into the enum.
			if (updating || !Enum.TryParse(presetNames[index], out GraphicsPreset preset)) { return; }

			// Each Stage call can raise draft.Changed; holding updating true keeps those events
			// from refreshing the band halfway through, while the draft holds a mix of old and new
			// values.
			updating = true;
			try
			{
				foreach ((ICVar variable, string value) in registry.ValuesOf(preset))
				{
					// Selecting a preset is the user's decision to take these values — the same
					// act as typing one into a box.
					draft.Stage(variable).TrySetText(value, out _);
				}
			}
			finally
			{
				updating = false;
			}

			// One refresh after every value is staged reads the draft as a whole. If the staged
			// values are not all accepted, the band settles on whatever Recognise reports, which
			// can be Custom.
			Refresh();
		});

		EventHandler changed = (_, _) =>
		{
			if (updating) { return; }
			Refresh();
		};

		draft.Changed += changed;
		// The subscription lives in Bindings so that disposing them detaches this closure from the
		// draft; without it the draft would keep refreshing a band that is no longer on screen.
		rowBuilder.Bindings.Add(new Unsubscribe(() => draft.Changed -= changed));

		if (compact)
		{
			// A Dropdown has no panel to carry — its label is the only caption it will ever have.
			return SettingsGroup.Of("General", band);
		}

		// The selector is laid out beside the caption and the help text, not in the group's
		// single auto column where a sentence would squeeze a fixed control to its smallest word.
		StackPanel caption = new()
		{
			Orientation = Orientation.Vertical,
			Spacing = 4,
			VerticalAlignment = VerticalAlignment.Center
		};
		caption.AddChild(new Label(theme.BodyStrong, "Quality preset", theme.BodyTextSize, theme.Text));
		caption.AddChild(new Label(theme.Body, "Start here. Changing any setting below switches the preset to Custom.", 15, theme.TextSecondary) { Wrap = true });

		Grid layout = new()
		{
			ColumnSpacing = 24,
		};
		layout.RowDefinitions.Add(GridLength.Auto);
		layout.ColumnDefinitions.Add(GridLength.Star);
		layout.ColumnDefinitions.Add(GridLength.Auto);

		layout.Add(caption, row: 0, column: 0);
		layout.Add(band, row: 0, column: 1);

		GlassPanel banner = new(theme)
		{
			// A darker tint separates the preset row from the groups below.
			Tint = Bgra32.FromRgba(12, 14, 15, 199),
			Border = UiPalette.White(0.12f),
			Padding = new Thickness(20, 14)
		};
		banner.AddChild(layout);

		// Only the selector goes into the rows; the banner carries the caption and the layout
		// around it.
		return new SettingsGroup("Quality preset", [band]) { Banner = banner };
	}
}
