/*
 * Sorts each display setting into a Screen, Output or Language bucket by its CVar name, turns it
 * into rows, and returns the non-empty buckets as settings groups in that fixed order. Resolution
 * and frame-rate limit get dropdowns whose choices are built here through ChoiceRow, and every
 * other setting goes through the row builder's generic SettingRows.
 */
using System.Collections.Generic;
using System.Globalization;
using FentaTec.Core.Configuration;
using FentaTec.Frontend.Settings;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

/// <summary>Builds the Settings &gt; Display tab from the shell-owned CVar tree.</summary>
internal static class DisplaySettingsTab
{
    public static List<SettingsGroup> Build(
        SettingsRowBuilder rowBuilder,
        UiTheme theme)
    {
        List<Control> screen = [];
        List<Control> output = [];
        List<Control> language = [];
        foreach (GraphicsSetting setting in GraphicsMenu.DisplaySettings)
        {
            // The exact-name arm is tested first, so the three screen CVars never reach the
            // language test. Any other name containing "lang" in any case goes to Language, and
            // the rest go to Output.
            List<Control> target = setting.Variable switch
            {
                "r_renderer" or "r_window_mode" or "r_resolution" => screen,
                _ when setting.Variable.Contains("lang", System.StringComparison.OrdinalIgnoreCase) => language,
                _ => output
            };
            switch (setting.Variable)
            {
                case "r_resolution":
                    (Dropdown? resolution, ICVar? cvar) = ChoiceRow(rowBuilder, theme, setting, ResolutionChoices(rowBuilder.Context));
                    if (resolution is not null && cvar is not null)
                    {
                        target.Add(resolution);
                        // Hands the row builder a callback tied to r_window_mode that runs
                        // DescribeRow on this dropdown again. It is only registered when the CVar
                        // exists.
                        rowBuilder.WhileShown("r_window_mode", () => rowBuilder.DescribeRow(resolution, cvar, setting));
                    }
                    break;
                case "r_frame_limit":
                    // A missing r_frame_limit CVar yields a null Control, so the pattern fails and
                    // no row is added.
                    if (ChoiceRow(rowBuilder, theme, setting, FrameRateCapChoices()).Control is { } frameCap)
                    {
                        target.Add(frameCap);
                    }
                    break;
                default:
                    target.AddRange(rowBuilder.SettingRows(theme, [setting]));
                    break;
            }
        }
        List<SettingsGroup> groups = [];
        // The array fixes the on-screen order of the groups, and a bucket that got no rows yields
        // no group at all.
        foreach ((string title, List<Control> controls) in new[]
                 {
                     ("Screen", screen),
                     ("Output", output),
                     ("Language", language)
                 })
        {
            if (controls.Count > 0)
            {
                groups.Add(new SettingsGroup(title, controls));
            }
        }

        return groups;
    }

    private static (Dropdown? Control, ICVar? Cvar) ChoiceRow(
        SettingsRowBuilder rowBuilder,
        UiTheme theme,
        GraphicsSetting setting,
        IReadOnlyList<(string Value, string Label)> choices)
    {
        // When the CVar isn't registered, both results are null and nothing is recorded, so
        // callers skip the row; TabCvars only gains CVars that got a dropdown.
        ICVar? cvar = rowBuilder.Find(setting.Variable);
        if (cvar is null)
        {
            return (null, null);
        }
        Dropdown control = CVarBinding.CreateChoiceControl(theme, cvar, setting.Caption, choices, rowBuilder.Bindings);
        rowBuilder.DescribeRow(control, cvar, setting);
        rowBuilder.TabCvars.Add(cvar);
        return (control, cvar);
    }

    /// <summary>The desktop choice first: an empty value leaves the mode alone.</summary>
    private static List<(string Value, string Label)> ResolutionChoices(ShellContext context)
    {
        List<(string Value, string Label)> choices =
        [
            (string.Empty, "Desktop")
        ];
        foreach ((int width, int height) in context.Host.DisplayResolutions())
        {
            // The label uses invariant digits, so 1920 by 1080 reads "1920 × 1080" in any locale,
            // while the stored value comes from ResolutionText.Format instead.
            string format =
                $"{width.ToString(CultureInfo.InvariantCulture)} × {height.ToString(CultureInfo.InvariantCulture)}";
            choices.Add((ResolutionText.Format(width, height), format));
        }
        return choices;
    }

    private static List<(string Value, string Label)> FrameRateCapChoices()
    {
        // A positive cap becomes a pair such as ("60", "60 fps"), and zero or any other
        // non-positive cap becomes ("0", "Unlimited").
        return GraphicsMenu.FrameRateCaps
            .Select(fps => fps > 0
                ? (fps.ToString(CultureInfo.InvariantCulture), $"{fps.ToString(CultureInfo.InvariantCulture)} fps")
                : ("0", "Unlimited"))
            .ToList();
    }
}
