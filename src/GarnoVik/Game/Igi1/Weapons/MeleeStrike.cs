namespace GarnoVik.Game.Igi1.Weapons;

using GarnoVik.Game.Ai;
using GarnoVik.Game.Player;
using GarnoVik.Game.Weapons;

/// <summary>The hit zone a melee strike lands in.</summary>
public static class MeleeStrike
{
    /// <summary>
    /// Melee strikes skip zone resolution and always land in this zone.
    /// </summary>
    public const int Zone = 13;
}
