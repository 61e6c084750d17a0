namespace GarnoVik.Game.Igi1.Weapons;

using GarnoVik.Core.Numerics;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Player;
using GarnoVik.Game.Weapons;

/// <summary>
/// Every question a round asks of the world: the cast against characters, objects and the level, the
/// report of a strike, the impact sound and visual of a shot's end, and the ammunition a weapon fires.
/// </summary>
public interface IGunShotWorld
{

    /// <summary>
    /// Returns false when nothing is struck between start and limit; the contact is only meaningful
    /// on true.
    /// </summary>
    bool Cast(GunShotRound round, Vector3d start, Vector3d limit, out GunShotContact contact);

    void Strike(GunShotRound round, in GunShotContact contact, Vector3f travel);

    void PlaySound(string definition, Vector3d position);

    void Effect(GunShotRound round, in GunShotRecord record);

    /// <summary>
    /// The ammunition type decides how the round behaves and what it does on impact.
    /// </summary>
    AmmoType AmmunitionOf(WeaponType weapon);
}
