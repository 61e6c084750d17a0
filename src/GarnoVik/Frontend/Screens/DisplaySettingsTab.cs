/*
 * Builds the display tab's controls by walking the graphics menu's display settings in order. The
 * resolution and frame-limit settings become dropdowns with computed choices through ChoiceRow,
 * and every other setting gets the row builder's standard rows. ChoiceRow returns a pair of nulls
 * when the variable cannot be found, and the caller then adds nothing for it.
 */
using System.Collections.Generic;
using System.Linq;
using GarnoVik.Core.Configuration;
using GarnoVik.Frontend.Settings;
using GarnoVik.UI.Widgets;

namespace GarnoVik.Frontend.Screens;

internal static class DisplaySettingsTab
{
    public static List<Control> Build(SettingsRowBuilder rowBuilder, UiTheme theme)
    {
        var controls = new List<Control>();
        foreach (var setting in GraphicsMenu.DisplaySettings)
        {
            switch (setting.Variable)
            {
                // The resolution is a dropdown whose choices are what the platform
                // actually has.
                case "r_resolution":
                    // The property pattern matches only when both the dropdown and the variable
                    // are non-null, that is, when Find located the variable.
                    if (ChoiceRow(rowBuilder, theme, setting,
                            ResolutionChoices(rowBuilder.Context)) is
                        { Control: { } resolution, Variable: { } cvar })
                    {
                        controls.Add(resolution);
                        // Hands WhileShown the name r_window_mode and a callback that runs
                        // DescribeRow again on the same resolution row, which ChoiceRow has
                        // already described once.
                        rowBuilder.WhileShown("r_window_mode",
                            () => rowBuilder.DescribeRow(resolution, cvar, setting));
                    }
                    break;
                case "r_frame_limit":
                    // Only the dropdown is needed here, so the variable half of the pair is
                    // dropped.
                    if (ChoiceRow(rowBuilder, theme, setting,
                            FrameRateCapChoices()).Control is { } cap)
                    {
                        controls.Add(cap);
                    }
                    break;
                default:
                    // The setting is wrapped in a one-element array because SettingRows takes a
                    // sequence; every row it returns is appended.
                    controls.AddRange(rowBuilder.SettingRows(theme, new[] { setting }));
                    break;
            }
        }

        return controls;
    }

    private static (Dropdown? Control, ICVar? Variable) ChoiceRow(SettingsRowBuilder rowBuilder,
        UiTheme theme, GraphicsSetting setting, IReadOnlyList<(string Value, string Label)> choices)
    {
        // When the variable is missing, no control is created, nothing is bound and TabCvars is
        // left untouched.
        var cvar = rowBuilder.Find(setting.Variable);
        if (cvar is null)
        {
            return (null, null);
        }

        var control = CVarBinding.CreateChoiceControl(theme, cvar, setting.Caption, choices,
            rowBuilder.Bindings);
        rowBuilder.DescribeRow(control, cvar, setting);
        rowBuilder.TabCvars.Add(cvar);
        return (control, cvar);
    }

    /// <summary>
    /// The first entry is always the empty "Desktop" value, followed by one entry per mode in the
    /// order the host reports them.
    /// </summary>
    private static List<(string Value, string Label)> ResolutionChoices(ShellContext context)
    {
        // The empty value is the desktop: the window takes the size the platform is in.
        // The other sizes are the display modes the platform reports.
        var choices = new List<(string, string)> { (string.Empty, "Desktop") };
        foreach (var (width, height) in context.Host.DisplayResolutions())
        {
            // The value is whatever ResolutionText.Format produces, while the label puts narrow
            // spaces around a multiplication sign, for example "1920 × 1080".
            choices.Add((ResolutionText.Format(width, height), $"{width}\u2005\u00d7\u2005{height}"));
        }

        return choices;
    }

    // The values are the setting's own units — frames per second; zero is unlimited.
    private static List<(string Value, string Label)> FrameRateCapChoices() =>
        GraphicsMenu.FrameRateCaps.Select(fps => fps > 0
                ? ($"{fps}", $"{fps} fps")
                : ("0", "Unlimited"))
            .ToList();
}
