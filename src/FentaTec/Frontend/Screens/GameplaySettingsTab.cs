/*
 * Builds the Gameplay settings tab as an ordered list of groups. First come whatever groups
 * CvarGroupBuilder makes from the game-owned CVar names, with "General" passed as the title, then
 * the shared interface rows, then a Cheats group built from the table below.
 */
using System.Collections.Generic;
using FentaTec.Core.Configuration;
using FentaTec.Frontend.Settings;
using FentaTec.Game.Player;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

/// <summary>
/// Settings · Gameplay: the game-owned tree, then the interface rows and the developer cheats, which live here rather than
/// in the developer console because that is where a player goes to change how the game behaves.
/// </summary>
internal static class GameplaySettingsTab
{
    /// <summary>
    /// Rows appear in this order, with the master toggle first. Each entry pairs a CVar name with a
    /// caption and help text, and the help comes from the CVar's own Help except for the toggle,
    /// whose text is written here.
    /// </summary>
    private static readonly GraphicsSetting[] CheatSettings =
    [
        new(PlayerCheatCVars.CheatsEnabled.Name, "Enable Cheats",
            "Puts the cheats below in force. Off, every one of them is ignored. Not saved: every launch starts with cheats off."),
        new(PlayerCheatCVars.InfiniteHealth.Name, "Infinite Health", PlayerCheatCVars.InfiniteHealth.Help),
        new(PlayerCheatCVars.InfiniteAmmo.Name, "Infinite Ammo", PlayerCheatCVars.InfiniteAmmo.Help),
        new(PlayerCheatCVars.NoReload.Name, "No Reload", PlayerCheatCVars.NoReload.Help),
        new(PlayerCheatCVars.NoRecoil.Name, "No Recoil", PlayerCheatCVars.NoRecoil.Help),
        new(PlayerCheatCVars.AllWeapons.Name, "Give All Weapons", PlayerCheatCVars.AllWeapons.Help),
        new(PlayerCheatCVars.UnlockAllLevels.Name, "Unlock All Levels", PlayerCheatCVars.UnlockAllLevels.Help),
        new(PlayerCheatCVars.Speed.Name, "Speed Multiplier", PlayerCheatCVars.Speed.Help),
        new(PlayerCheatCVars.Jump.Name, "High Jump Multiplier", PlayerCheatCVars.Jump.Help),
        new(PlayerCheatCVars.HealthScale.Name, "Health Multiplier", PlayerCheatCVars.HealthScale.Help)
    ];

    public static List<SettingsGroup> Build(
        SettingsRowBuilder rowBuilder,
        UiTheme theme)
    {
        List<SettingsGroup> groups = CvarGroupBuilder.CvarGroups(rowBuilder, theme,
            CvarGroupBuilder.GameplayNames(rowBuilder.Context.Cvars), "General");
        // Added after the CVar groups, so interface and cheats always come last, in that order.
        groups.Add(SettingsGroup.Of("Interface and effects", rowBuilder.SettingRows(theme, GraphicsMenu.InterfaceSettings)));
        groups.Add(SettingsGroup.Of("Cheats", rowBuilder.SettingRows(theme, CheatSettings)));
        return groups;
    }
}
