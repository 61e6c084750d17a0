/*
 * Turns the cheat console variables into one immutable value, or the retail values when cheats are
 * off. Current rereads every variable on each access and passes the set through Activate with the
 * switch-and-lock result.
 */
using FentaTec.Core.Configuration;

namespace FentaTec.Game.Player;

public readonly record struct PlayerCheatOptions(
    float SpeedMultiplier,
    float JumpMultiplier,
    float HealthMultiplier,
    bool InfiniteHealth,
    bool InfiniteAmmo,
    bool AllWeapons,
    bool UnlockAllLevels,
    bool NoRecoil,
    bool NoReload)
{
    /// <summary>
    /// All multipliers at 1 and all switches false: play with no cheat applied.
    /// </summary>
    public static PlayerCheatOptions Retail { get; } = new(1f, 1f, 1f, false, false, false, false, false, false);

    public static PlayerCheatOptions Current =>
        Activate(
            new(
                PlayerCheatCVars.Speed.Value,
                PlayerCheatCVars.Jump.Value,
                PlayerCheatCVars.HealthScale.Value,
                PlayerCheatCVars.InfiniteHealth.Value,
                PlayerCheatCVars.InfiniteAmmo.Value,
                PlayerCheatCVars.AllWeapons.Value,
                PlayerCheatCVars.UnlockAllLevels.Value,
                PlayerCheatCVars.NoRecoil.Value,
                PlayerCheatCVars.NoReload.Value),
            PlayerCheatCVars.CheatsEnabled.Value && !PlayerCheatLock.IsHeld);

    /// <summary>
    /// The choice is all or nothing. With CheatsEnabled true but a lock held, cheatsEnabled is
    /// false and Retail replaces every field.
    /// </summary>
    public static PlayerCheatOptions Activate(PlayerCheatOptions configured, bool cheatsEnabled) =>
        cheatsEnabled ? configured : Retail;
}
