namespace FentaTec.Game.Weapons;

/// <summary>
/// What kind of item a weapon is: the "Weapon Type" of its config, numbered as the
/// <c>WEAPONTYPE_*</c> constants <see cref="WeaponTypeRegistry"/> gives the weapon scripts, so a
/// config value casts straight to it.
/// </summary>
public enum WeaponCategory
{
    /// <summary>No weapon: a fall, a fence, a blow with nothing in the hand behind it.</summary>
    None = -1,
    Gun = 0,
    Pistol = 1,
    Shotgun = 2,
    Knife = 3,
    Grenade = 4,
    Binocular = 5,
    Medipack = 6,
    ProximityMine = 7,

    /// <summary>
    /// The multiplayer C4 bomb, which no weapon script names: carried and planted, never fired
    /// or thrown. Numbered past the <c>WEAPONTYPE_*</c> constants.
    /// </summary>
    Bomb = 8,
}
