/*
 * Declares the console variables behind the player cheats. DeveloperMode and CheatsEnabled are
 * plain switches, and the nine g_cheat_* values carry the Cheat option. The three float
 * multipliers take 1 as their default, followed by bounds; the switches default to false.
 * PlayerCheatOptions.Current reads all of these and keeps retail values unless CheatsEnabled is
 * on.
 */
using FentaTec.Core.Configuration;

namespace FentaTec.Game.Player;

[CVarContainer]
public static class PlayerCheatCVars
{
    /// <summary>
    /// Shared by every g_cheat_* variable. The two switches above use None, so they are not
    /// themselves marked as cheats.
    /// </summary>
    private const CVarOptions CheatFlags = CVarOptions.Cheat;

    public static readonly BoolCVar DeveloperMode = CVar.Bool(
        "g_developer_mode", false, CVarOptions.None,
        "Shows the developer controls in Extras. Not saved.");

    /// <summary>
    /// Gate read by PlayerCheatOptions.Current: while it is false, or while PlayerCheatLock is
    /// held, every g_cheat_* value is ignored together.
    /// </summary>
    public static readonly BoolCVar CheatsEnabled = CVar.Bool(
        "g_cheats_enabled", false, CVarOptions.None,
        "Puts the g_cheat_* variables in force. Not saved.");

    public static readonly NumericCVar<float> Speed = CVar.Float(
        "g_cheat_speed", 1f, 1f, 8f, CheatFlags,
        "Player movement speed multiplier (cheat). 1 is retail.");

    public static readonly NumericCVar<float> Jump = CVar.Float(
        "g_cheat_jump", 1f, 1f, 8f, CheatFlags,
        "Player jump height multiplier (cheat). 1 is retail.");

    /// <summary>
    /// Its ceiling is 1000, where speed and jump stop at 8.
    /// </summary>
    public static readonly NumericCVar<float> HealthScale = CVar.Float(
        "g_cheat_health_scale", 1f, 1f, 1000f, CheatFlags,
        "Player maximum health multiplier (cheat). 1 is retail.");

    public static readonly BoolCVar InfiniteHealth = CVar.Bool(
        "g_cheat_infinite_health", false, CheatFlags,
        "Make player health infinite (cheat).");

    public static readonly BoolCVar InfiniteAmmo = CVar.Bool(
        "g_cheat_infinite_ammo", false, CheatFlags,
        "Give the player infinite ammunition (cheat).");

    public static readonly BoolCVar AllWeapons = CVar.Bool(
        "g_cheat_all_weapons", false, CheatFlags,
        "Give the player every loaded weapon (cheat).");

    public static readonly BoolCVar UnlockAllLevels = CVar.Bool(
        "g_cheat_unlock_all_levels", false, CheatFlags,
        "Unlock every campaign mission (cheat).");

    public static readonly BoolCVar NoRecoil = CVar.Bool(
        "g_cheat_no_recoil", false, CheatFlags,
        "Disable weapon recoil (cheat).");

    public static readonly BoolCVar NoReload = CVar.Bool(
        "g_cheat_no_reload", false, CheatFlags,
        "Refill the magazine from the reserve without reloading (cheat).");
}
