/*
 * Immutable pairing of a weapon type with its held gun.
 */
using GarnoVik.Game.Weapons;
namespace GarnoVik.Game.Player;
public readonly record struct CarriedWeapon(WeaponType Weapon, HeldGun Gun);
