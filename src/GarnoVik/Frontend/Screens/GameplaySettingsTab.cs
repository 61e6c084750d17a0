/*
 * Builds the gameplay tab: the non-alias g_ and ui_ variables, grouped by their second name
 * segment with the rest under "General", which the sort puts first, followed by a fixed group of
 * interface settings.
 */
using System.Collections.Generic;
using GarnoVik.Frontend.Settings;
using GarnoVik.UI.Widgets;

namespace GarnoVik.Frontend.Screens;

internal static class GameplaySettingsTab
{
    public static List<SettingsGroup> Build(SettingsRowBuilder rowBuilder, UiTheme theme)
    {
        // The g_ and ui_ settings, grouped by their shared word.
        var groups = CvarGroupBuilder.CvarGroups(rowBuilder, theme,
            CvarGroupBuilder.GameplayNames(rowBuilder.Context.Cvars), fallback: "General");

        groups.Add(SettingsGroup.Of("Interface and effects",
            rowBuilder.SettingRows(theme, GraphicsMenu.InterfaceSettings)));

        return groups;
    }
}
