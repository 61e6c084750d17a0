/*
 * Tracks one shot's flight state, which the code advancing the shot reads and sets through public
 * properties, and keeps its last 48 positions in a ring buffer for drawing the streak. PushTrail
 * adds the newest sample, TrailAt reads by age back from it, and ShrinkTrail shortens the readable
 * tail one sample at a time.
 */
using GarnoVik.Core.Numerics;
using GarnoVik.Core.Weapons;

namespace GarnoVik.Game.Weapons.Ballistics;

/// <summary>
/// One in-flight shot: a ray and the trail that keeps its streak on screen briefly
/// afterwards.
/// </summary>
public sealed class BallisticRound
{
    /// <summary>
    /// Slot of the newest sample; it starts at 0, so the first push lands in slot 1.
    /// </summary>
    private int _trailHead;
    private readonly Vector3d[] _trail = new Vector3d[48];

    public BallisticRound(Vector3d origin, Vector3d velocity, BallisticProfile profile, WeaponType weapon, AmmoType? ammo)
    {
        ArgumentNullException.ThrowIfNull(weapon);

        Origin = origin;
        Position = origin;
        PreviousPosition = origin;
        Velocity = velocity;
        Profile = profile;
        Weapon = weapon;
        Ammo = ammo;
    }

    public bool Alive { get; set; } = true;

    public int FadeTicks { get; set; } = 90;

    public Vector3d Origin { get; }

    public Vector3d Position { get; set; }

    public Vector3d PreviousPosition { get; set; }

    public Vector3d Velocity { get; set; }

    public BallisticProfile Profile { get; }

    public WeaponType Weapon { get; }

    public AmmoType? Ammo { get; }

    public float DamageFactor { get; set; }

    public WeaponCategory Category { get; set; }

    public float RemainingRange { get; set; }

    public Vector3d? VisualOffset { get; set; }

    public bool IsVisualOnly { get; set; }

    public double VisualEndDistance { get; set; }

    public double TravelledUnits { get; set; }

    public bool HasLeftASurface { get; set; }

    public int TrailCount { get; private set; }

    public void PushTrail(Vector3d position)
    {
        // Advancing before writing keeps the head on the newest sample; once 48 are held, each
        // push overwrites the oldest.
        _trailHead = (_trailHead + 1) % _trail.Length;
        _trail[_trailHead] = position;

        if (TrailCount < _trail.Length)
        {
            TrailCount++;
        }
    }

    /// <param name="age">0 is the most recent sample.</param>
    public Vector3d TrailAt(int age)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(age);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(age, TrailCount);

        // Adding the length keeps the index non-negative: head 2 and age 5 give (2 - 5 + 48) % 48
        // = 45.
        return _trail[(_trailHead - age + _trail.Length) % _trail.Length];
    }

    /// <summary>Drops the oldest trail sample.</summary>
    public void ShrinkTrail()
    {
        // Only the count drops and the head stays put, so the oldest slot falls outside TrailAt's
        // age range until a later push counts it back in.
        if (TrailCount > 0)
        {
            TrailCount--;
        }
    }
}
