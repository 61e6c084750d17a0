/*
 * Immutable value holding a weapon type, its clip ammo and per-fire-type ammo.
 */
using FentaTec.Game.Igi2.Weapons;

namespace FentaTec.Game.Igi2.Pickups;

public readonly record struct Igi2GunPickupGrant(
    Igi2WeaponTypeTask WeaponType,
    int AmmoInClip,
    IReadOnlyList<int> AmmoForFireType
);
