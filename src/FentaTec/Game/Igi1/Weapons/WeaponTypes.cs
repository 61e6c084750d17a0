/*
 * Declares the world services a gun-shot round calls: casting, striking, sound, effects and
 * ammunition lookup. It also defines a melee strike Zone constant of 13.
 */
namespace FentaTec.Game.Igi1.Weapons;

using FentaTec.Core.Numerics;
using FentaTec.Game.Weapons;

public interface IGunShotWorld
{
    bool Cast(GunShotRound round, Vector3d start, Vector3d limit, out GunShotContact contact);

    void Strike(GunShotRound round, in GunShotContact contact, Vector3f travel);

    void PlaySound(string definition, Vector3d position);

    void Effect(GunShotRound round, in GunShotRecord record);

    AmmoType AmmunitionOf(WeaponType weapon);
}

public static class MeleeStrike
{
    public const int Zone = 13;
}
