/*
 * Builds the graphics tab: a leading "General" group holding a preset dropdown, then one group per
 * menu section that combines quality-group controls with that section's plain setting rows. The
 * dropdown stages every value of the chosen preset into the draft and re-reads which preset the
 * draft matches after each draft change. A local updating flag keeps its own writes from
 * re-triggering these handlers. The draft subscription is added to rowBuilder.Bindings as an
 * Unsubscribe.
 */
using System;
using System.Collections.Generic;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Configuration.Presets;
using GarnoVik.Frontend.Settings;
using GarnoVik.UI.Widgets;

namespace GarnoVik.Frontend.Screens;

internal static class GraphicsSettingsTab
{
    public static List<SettingsGroup> Build(SettingsRowBuilder rowBuilder, UiTheme theme, SettingsDraft draft)
    {
        // The preset control leads: choosing one fills the rest in.
        List<SettingsGroup> groups = new()
        {
            SettingsGroup.Of("General", new Control[] { BuildPresetControl(rowBuilder, theme, draft) })
        };

        foreach (var section in GraphicsMenu.Sections)
        {
            List<Control> controls = new();
            foreach (var group in section.Groups)
            {
                // A group that yields no control is skipped entirely, with no tooltip and no reset
                // tracking.
                var control = QualityBinding.CreateControl(theme, rowBuilder.Find, group, rowBuilder.Bindings);
                if (control is not null)
                {
                    // The latch note is added only when NamesRequiringRestart returns true for the
                    // group's variables.
                    var latch = rowBuilder.NamesRequiringRestart(group.Variables) ? "   [takes effect on the next level]" : string.Empty;

                    // Disabled wherever there is a reason the group is unavailable.
                    var reason = rowBuilder.Unavailable(group.Variables);
                    // An empty reason enables the control. A non-empty one disables it and is
                    // placed, with no separator, at the very start of the tooltip.
                    control.IsEnabled = reason.Length == 0;

                    control.Tooltip = $"{reason}{group.Help}{latch}\n\nSets: {string.Join(", ", group.Variables)}\n\nReachable from the console by name.";
                    controls.Add(control);
                    rowBuilder.TrackForReset(group.Variables);
                }
            }

            controls.AddRange(rowBuilder.SettingRows(theme, section.Settings));
            groups.Add(SettingsGroup.Of(section.Title, controls));
        }

        return groups;
    }

    private static Dropdown BuildPresetControl(SettingsRowBuilder rowBuilder, UiTheme theme, SettingsDraft draft)
    {
        var presetNames = Enum.GetNames<GraphicsPreset>();
        var registry = rowBuilder.Context.Presets;
        int PresetIndex()
        {
            // Looks up the name of the preset that the registry recognises in the draft; a name
            // that is not among the enum names falls back to index 0.
            var index = Array.IndexOf(presetNames, registry.Recognise(draft.Holds).ToString());
            return index >= 0 ? index : 0;
        }

        var presets = new Dropdown(theme, "Preset", presetNames, PresetIndex())
        {
            Tooltip = "Sets every graphics variable at once, when you apply. Custom is what the settings become as soon as you change any of them yourself — it is a reading, not a choice."
        };

        // Set while this code is writing the draft or the selection, so the two handlers ignore
        // the echoes of those writes.
        var updating = false;
        presets.SelectionChanged += index =>
        {
            // Returns early during the code's own writes, or when the selected name does not parse
            // as a preset.
            if (updating || !Enum.TryParse(presetNames[index], out GraphicsPreset preset))
            {
                return;
            }

            updating = true;
            try
            {
                foreach (var (cvar, value) in registry.ValuesOf(preset))
                {
                    // The success flag is discarded, and the loop moves on to the next pair
                    // whatever the result.
                    draft.Stage(cvar).TrySetText(value, out _);
                }
            }
            finally
            {
                // Runs even if staging throws, so the flag cannot stay stuck at true.
                updating = false;
            }

            // Any draft events raised while staging found updating set and were skipped, so the
            // preset reading is taken once here.
            Refresh();
        };

        void Refresh()
        {
            // Holding the flag makes the SelectionChanged handler return early if setting
            // SelectedIndex raises it, so the preset is not staged again.
            updating = true;
            try
            {
                presets.SelectedIndex = PresetIndex();
            }
            finally
            {
                updating = false;
            }
        }

        // Any staged change is a change from every preset, so the reading is revisited
        // on each one rather than only when the preset was what changed it — taking
        // shadows down takes High down, and a dropdown still reading "High" afterwards
        // would name a profile the options are no longer at.
        void OnDraftChanged(object? sender, EventArgs args)
        {
            if (!updating)
            {
                Refresh();
            }
        }

        draft.Changed += OnDraftChanged;
        // The unsubscription is added to the same bindings list as the controls, so the draft
        // handler is removed along with them.
        rowBuilder.Bindings.Add(new Unsubscribe(() => draft.Changed -= OnDraftChanged));

        return presets;
    }
}
