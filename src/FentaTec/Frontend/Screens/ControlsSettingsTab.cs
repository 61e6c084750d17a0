/*
 * Builds the controls settings groups from the active config profile and wires each widget so that
 * edits are written straight back into that profile or the host. Key bindings go through a
 * filtered copy. Only bindings the host gives a label get a row, edits are applied to the copy by
 * row index, and each entry is then copied back to its original slot. The same reset path serves
 * both the in-tab button and the callback handed back to the caller. With no active profile
 * nothing is built.
 */
using System;
using System.Collections.Generic;
using FentaTec.Input;
using FentaTec.Game.Config;
using FentaTec.Game.Player;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

/// <summary>Mouse look, binding rebind, mobile controls opacity, and reset defaults.</summary>
internal static class ControlsSettingsTab
{
    /// <summary>
    /// resetBindings is an output so the caller can trigger the same reset as the in-tab button; it
    /// stays null when there is no active profile.
    /// </summary>
    public static List<SettingsGroup> Build(ShellContext context, SettingsRowBuilder rowBuilder, UiTheme theme, out Action? resetBindings)
    {
        resetBindings = null;

        var profile = context.Config.Active;
        if (profile is null)
        {
            return [];
        }

        // The slider holds the raw 0–1 sensitivity in steps of 0.05, while the readout converts
        // it, together with the current invert flag, into centimetres per full turn, formatted
        // with invariant culture and no decimals.
        var sensitivity = new Slider(theme, "Mouse sensitivity", 0f, 1f, profile.MouseSensitivity, 0.05f)
        {
            Format = v => FormattableString.Invariant(
                $"{MouseLookSettings.FromSensitivity(v, profile.InvertMouse).TurnDistanceCentimetres():0} cm/360°"),
            Tooltip = "How far the mouse turns the view.\n\n" +
                      "The readout is how much desk a full turn takes on an 800 DPI mouse — halve it for 1600 DPI. " +
                      "Lower is slower and more precise."
        };
        sensitivity.ValueChanged += value => profile.MouseSensitivity = value;

        var invertMouse = new Toggle(theme, "Invert mouse", profile.InvertMouse)
        {
            Tooltip = "Pushing the mouse forward looks down instead of up."
        };
        invertMouse.ValueChanged += value => profile.InvertMouse = value;

        // Three parallel structures share one index: row i, bindingIndices[i] giving that row's
        // slot in the profile, and the copied binding that the rebind calls on visibleBindings
        // address by the same index.
        var bindingRows = new List<KeyBindingRow>(profile.Bindings.Count);
        var bindingIndices = new List<int>(profile.Bindings.Count);
        var visibleBindings = new PlayerProfile();
        for (var i = 0; i < profile.Bindings.Count; i++)
        {
            var binding = profile.Bindings[i];
            var label = context.Host.InputBindingLabel(binding.Action);
            // Bindings the host gives no label get no row and are left untouched in the profile;
            // with bindings [Jump, unlabelled, Fire], Fire becomes visible index 1 and
            // bindingIndices is [0, 2].
            if (label is null)
            {
                continue;
            }

            // Captured per iteration so each row's handlers rebind their own copied entry rather
            // than the last one.
            var visibleIndex = bindingRows.Count;
            visibleBindings.Bindings.Add(binding);
            bindingIndices.Add(i);
            // Bindings that are not keyboard keys, such as mouse buttons or the wheel, get
            // KeyCode.None and rely on the display name for their text.
            var key = InputBindingKeyNames.TryParseKeyboardKey(binding.Key, out var parsed) ? parsed : KeyCode.None;
            var row = new KeyBindingRow(theme, label, key, InputBindingKeyNames.DisplayName(binding))
            {
                Tooltip = $"Press this row, then a key, mouse button or wheel scroll, to rebind {label}."
            };
            row.BindingChanged += key =>
            {
                visibleBindings.RebindKeyboard(visibleIndex, key);
                CommitVisibleBindings();
            };
            row.MouseBindingChanged += button =>
            {
                visibleBindings.RebindMouseButton(visibleIndex, button);
                CommitVisibleBindings();
            };
            row.MouseWheelBindingChanged += direction =>
            {
                visibleBindings.RebindMouseWheel(visibleIndex, direction);
                CommitVisibleBindings();
            };
            bindingRows.Add(row);
        }

        // Writes every visible binding back to its profile slot and redraws every row, not only
        // the one edited, so all rows match the copy after any rebind.
        void CommitVisibleBindings()
        {
            for (var i = 0; i < bindingRows.Count; i++)
            {
                profile.Bindings[bindingIndices[i]] = visibleBindings.Bindings[i];
                RefreshBindingRow(bindingRows[i], visibleBindings.Bindings[i]);
            }
        }

        // The host resets the real profile first, and the copy is then refreshed from it, so later
        // rebinds start from the defaults instead of stale copied entries.
        void ResetVisibleBindings()
        {
            context.Host.ResetInputBindings(profile);
            for (var i = 0; i < bindingRows.Count; i++)
            {
                visibleBindings.Bindings[i] = profile.Bindings[bindingIndices[i]];
                RefreshBindingRow(bindingRows[i], visibleBindings.Bindings[i]);
            }
        }
        resetBindings = ResetVisibleBindings;

        var resetDefaults = new Button(theme, "RESET BINDINGS TO DEFAULTS")
        {
            Accent = ButtonAccent.Danger, TextSize = 16f,
            Padding = new Thickness(18f, 10f), HorizontalAlignment = HorizontalAlignment.Start,
            Tooltip = "Restore the standard WASD keyboard and mouse assignments."
        };
        resetDefaults.Activated += _ => ResetVisibleBindings();

        // Opacity is read from and written to the host rather than the profile, over a 0.2–1
        // range; the readout truncates to a whole percent, so 0.5 shows 50%.
        var touchOpacity = new Slider(theme, "Touch controls opacity", 0.2f, 1f, context.Host.TouchOpacity, 0.05f)
        {
            Format = v => $"{(int)(v * 100)}%",
            Tooltip = "Controls the visibility/transparency of on-screen buttons."
        };
        touchOpacity.ValueChanged += v => context.Host.TouchOpacity = v;

        var customizeControls = new Button(theme, "CUSTOMIZE ON-SCREEN CONTROLS")
        {
            Accent = ButtonAccent.Danger, TextSize = 16f,
            Padding = new Thickness(18f, 10f), HorizontalAlignment = HorizontalAlignment.Start,
            Tooltip = "Interactive drag-and-drop layout editor for mobile touch buttons and joystick."
        };
        customizeControls.Activated += _ => context.Host.EditTouchLayout();

        // Groups appear in this order, and the bindings reset button sits in the Mouse group
        // rather than with the key binding rows.
        return
        [
            SettingsGroup.Of("Mobile Controls & HUD", customizeControls, touchOpacity),
            SettingsGroup.Of("Mouse", sensitivity, invertMouse, resetDefaults),
            SettingsGroup.Of("Key bindings", [.. bindingRows])
        ];
    }

    private static void RefreshBindingRow(KeyBindingRow row, InputBinding binding)
    {
        var key = InputBindingKeyNames.TryParseKeyboardKey(binding.Key, out var parsed) ? parsed : KeyCode.None;
        row.SetBinding(key, InputBindingKeyNames.DisplayName(binding));
    }
}
