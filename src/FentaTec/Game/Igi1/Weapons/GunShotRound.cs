/*
 * Holds the state of one round in flight: position, direction, the remaining amount and the
 * deflected and penetrated flags can be changed while it travels, while the weapon, factors,
 * probability, shooter and origin are fixed when it is created.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.Weapons;

/// <summary>One round of a <see cref="GunShot"/> still being carried down its line.</summary>
public sealed class GunShotRound
{
    public required WeaponType Weapon { get; init; }

    public Vector3d Position { get; set; }

    public Vector3f Direction { get; set; }

    public float Remaining { get; set; }

    public float DamageFactor { get; init; }

    public float PenetrationPower { get; init; }

    public bool Deflected { get; set; }

    public bool Penetrated { get; set; }

    public float Probability { get; init; }

    public object? Shooter { get; init; }

    public Vector3d Origin { get; init; }
}
