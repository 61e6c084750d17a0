/*
 * Defines the world queries a gun shot relies on and a game-specific hit record that converts to
 * and from the shared WeaponHit. A target implementing IIgi2WeaponHitTarget receives shared hits
 * through the default interface method, which recovers or rebuilds the typed record before calling
 * the typed WeaponHit.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi2.Weapons;

public interface IIgi2GunShotWorld
{
    IIgi2CollisionQuery Collision { get; }
    Igi2GameMaterials Materials { get; }

    bool IsWater(IWorldCollider? struck);
    bool IsBoned(IWorldCollider? struck);
    bool IsHuman(IWorldCollider? struck);

    // Implementations may evaluate damage.
    void EvaluateGunShot(Igi2GunShot shot, object? shooter)
    {
    }
}

public readonly record struct Igi2WeaponHit(
    WorldIntersection Intersection,
    float Damage,
    Vector3f ShotVector,
    IIgi2WeaponOwner? Shooter,
    Igi2WeaponTypeTask WeaponType,
    Igi2AmmoTypeTask AmmoType,
    ShotTally? Credit = null)
{
    /// <summary>
    /// An explicit Credit takes priority; otherwise the tally comes from the shooter when it is an
    /// Igi2Human, and is null for any other or missing shooter.
    /// </summary>
    public ShotTally? Tally => Credit ?? (Shooter as Igi2Human)?.Shots;

    /// <summary>
    /// Passes this record as the context, so a receiver can recover the full typed hit rather than
    /// only the shared fields.
    /// </summary>
    public WeaponHit ToShared() => new(
        Intersection.Position,
        Intersection.Normal,
        Damage,
        ShotVector,
        Shooter,
        this,
        (WeaponCategory)WeaponType.WeaponType,
        Intersection.Sector,
        Tally);

    public static Igi2WeaponHit FromShared(in WeaponHit hit) => new(
        new WorldIntersection
        {
            Position = hit.Position,
            Normal = hit.Normal,
            Sector = hit.Bone,
            IsHit = true,
        },
        hit.Damage,
        hit.ShotVector,
        hit.Shooter as IIgi2WeaponOwner,
        new Igi2WeaponTypeTask { WeaponType = (int)hit.Category },
        null!,
        hit.Credit);
}

public interface IIgi2WeaponHitTarget : IWeaponHitTarget
{
    void WeaponHit(in Igi2WeaponHit hit);

    void IWeaponHitTarget.WeaponHit(in WeaponHit hit)
    {
        // Hits built by ToShared carry the original record, which is reused unchanged; any other
        // hit is rebuilt from the shared fields alone.
        var typed = hit.Context is Igi2WeaponHit own ? own : Igi2WeaponHit.FromShared(in hit);
        WeaponHit(in typed);
    }
}
