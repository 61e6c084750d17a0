namespace FentaTec.Game.Igi2.Animation;

/// <summary>The animation family of a held weapon.</summary>
public enum Igi2WeaponAnimFamily
{
    /// <summary>
    /// The values are implicit, from Rifle 0 to Special 9, so the order sets the numbers.
    /// </summary>
    Rifle = 0,
    Pistol,
    Shotgun,
    Knife,
    Grenade,
    Binocular,
    Medipack,
    Mine,
    Bomb,
    Special,
}
