namespace FentaTec.Game.Weapons;

/// <summary>
/// What kind of item a weapon is: the "Weapon Type" of its config, numbered as the
/// <c>WEAPONTYPE_*</c> constants <see cref="WeaponTypeRegistry"/> gives the weapon scripts, so a
/// config value casts straight to it.
/// </summary>
public enum WeaponCategory
{
    Gun = 0,
    Pistol = 1,
    Shotgun = 2,
    Knife = 3,
    Grenade = 4,
    Binocular = 5,
    Medipack = 6,
    ProximityMine = 7,
}
