using FentaTec.Game.Weapons;

namespace FentaTec.Game.Player;

/// <summary>One weapon in the player's inventory plus the per-instance gun config.</summary>
public readonly record struct CarriedWeapon(WeaponType Weapon, HeldGun Gun);
