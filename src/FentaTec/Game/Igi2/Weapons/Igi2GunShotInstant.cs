using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// A hitscan shot in flight.
/// </summary>
public sealed class Igi2GunShotInstant
{
    /// <summary>
    /// Where the shot is.
    /// </summary>
    public required Vector3d Position { get; init; }

    /// <summary>
    /// The direction of travel.
    /// </summary>
    public required Vector3f Direction { get; init; }

    /// <summary>
    /// This is how far the shot can still travel.
    /// </summary>
    public required float Range { get; init; }

    /// <summary>
    /// The damage factor, settled when the shot is made.
    /// </summary>
    public required float DamageFactor { get; init; }

    /// <summary>
    /// The penetration power left in the shot.
    /// </summary>
    public required float Penetration { get; set; }

    /// <summary>
    /// The type of the weapon that fired it.
    /// </summary>
    public required Igi2WeaponTypeTask WeaponType { get; init; }

    /// <summary>
    /// The round's ammo type.
    /// </summary>
    public Igi2AmmoTypeTask? AmmoType { get; init; }
}
