/*
 * Carries everything needed to launch one projectile; ExplodeTime defaults to 0 and Thrower to
 * null when a caller omits them.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Weapons;

public readonly record struct Igi2ProjectileLaunch(
    int ProjectileTaskType,
    Vector3d Position,
    float[] Orientation,
    Vector3f ParentSpeed,
    float Speed,
    float EffectiveRange,
    int HeldTime,
    Igi2WeaponTypeTask WeaponType,
    Igi2AmmoTypeTask AmmoType,
    int ExplodeTime = 0,
    IIgi2WeaponOwner? Thrower = null)
{
}
