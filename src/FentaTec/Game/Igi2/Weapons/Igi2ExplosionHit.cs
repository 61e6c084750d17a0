using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// Victim-side explosion impact data. This mirrors the physical payload of
/// struct <c>ss_exp_dmg::expl_hit</c> in the client at <c>0x004877d0</c>;
/// the unreproduced strategy routing is confined to <see cref="Resolve(Vector3d, float, object?)"/>.
/// </summary>
public readonly record struct Igi2ExplosionHit(
    Igi2ExplosionWorld? World,
    Vector3d Position,
    int Team,
    float Damage,
    float FullRange,
    float FalloffRange,
    int ExplosionTime,
    Igi2WeaponTypeTask WeaponType,
    IIgi2WeaponOwner? Owner,
    Igi2ExplosionFalloff Falloff)
{
    /// <summary>
    /// Converts the payload to the source-coupled shared record. The shared
    /// payload preserves source, team, center, full range and peak damage; the
    /// concrete steering-time world, falloff range, weapon type and owner preserve
    /// the remaining IGI-2 recipient context for arrest propagation.
    /// </summary>
    public ExplosionHit ToShared() => new(
        Position, Team, Damage, FullRange, FalloffRange, Owner, this);

    /// <summary>
    /// Rebuilds a hit from the shared record, which has no world, explosion time, weapon type or
    /// falloff. The world and weapon type stay null, the time becomes 90 and falloff Linear, so
    /// Resolve always takes the world-free Reach path.
    /// </summary>
    public static Igi2ExplosionHit FromShared(in ExplosionHit hit) => new(
        null,
        hit.Position,
        hit.Team,
        hit.Damage,
        hit.FullRange,
        hit.FalloffRange,
        90,
        null,
        hit.Owner as IIgi2WeaponOwner,
        Igi2ExplosionFalloff.Linear);

    /// <summary>
    /// Resolves with no self object.
    /// </summary>
    public X87Single Resolve(Vector3d target, float radius)
        => Resolve(target, radius, null);

    /// <summary>
    /// With a world, the world resolves the hit and receives self; without one, Reach uses only
    /// this payload and self is ignored.
    /// </summary>
    public X87Single Resolve(Vector3d target, float radius, object? self)
        => World is { } world
            ? world.Resolve(this, target, radius, self)
            : Igi2ExplosionWorld.Reach(this, target, radius);
}
