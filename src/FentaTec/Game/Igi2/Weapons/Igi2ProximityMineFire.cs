using System.Collections.Frozen;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// Lays a proximity or remote mine where a trace along the aim hits, posed along the hit's
/// normal; on a miss or a refused hit nothing is laid.
/// </summary>
internal sealed class Igi2ProximityMineFire : IIgi2FireHandler
{
    private bool _remote;

    /// <summary>
    /// The recoil kick of laying a mine.
    /// </summary>
    internal const float Kick = 0.01f;

    internal const float KickDamping = 0.1f;

    // One-line trace reused by every Fire call, which overwrites it.
    private readonly WorldLineTrace _trace;

    public Igi2ProximityMineFire(bool remote)
    {
        _remote = remote;
        _trace = new WorldLineTrace(1);
    }

    public bool HasRelease => false;

    public Igi2FireResult Fire(in Igi2FireRequest request)
    {
        MineParameters Parameters = request.FireTypeParameters switch
        {
            Igi2RemoteMineTask remote => new MineParameters(remote.EffectiveRangeMeters, remote.TimeBeforeArmingSeconds, remote.CountdownTimeSeconds, remote.ActivateRadiusMeters, remote.ExplosionRadiusMeters, remote.RoundsPerMinute, remote.FireSound),
            Igi2ProximityMineTask proximity => new MineParameters(proximity.EffectiveRangeMeters, proximity.TimeBeforeArmingSeconds, proximity.CountdownTimeSeconds, proximity.ActivateRadiusMeters, proximity.ExplosionRadiusMeters, proximity.RoundsPerMinute, proximity.FireSound),
            _ => throw new ArgumentException("Not a mine's fire type.", nameof(request)),
        };

        int LayDelay = 0;
        int FireDelay = 0;

        IIgi2GunShotWorld WorldOrNull = request.Weapon.World;
        IIgi2MineWorld Mines = request.Weapon.Mines;
        if (WorldOrNull is not null && Mines is not null)
        {
            // The effective range in meters is scaled by 4096 into world units, so 10 m traces
            // 40960 units.
            float MaximumRange = ((X87Single)Parameters.EffectiveRangeMeters * (X87Single)4096d).F;
            float[] Orientation = request.Orientation;
            Vector3d Position = request.Position;

            // The trace runs from the weapon along the orientation's [1], [4], [7] column.
            _trace.Starts[0] = Position;
            _trace.Ends[0] = new Vector3d(
                ((X87Single)MaximumRange * (X87Single)Orientation[1] + (X87Single)Position.X).Value,
                ((X87Single)MaximumRange * (X87Single)Orientation[4] + (X87Single)Position.Y).Value,
                ((X87Single)MaximumRange * (X87Single)Orientation[7] + (X87Single)Position.Z).Value);
            // Every trace field is set on each call because the trace is shared and still holds
            // the previous call's values.
            _trace.Count = 1;
            _trace.Mesh = 0;
            _trace.TracePortals = false;
            _trace.IgnoreMaterial = 0;
            _trace.Includes = Igi2GunShot.WeaponCollisionIncludes(new WeaponCollisionQuery(request.Operator, null, 1f));

            // All mask bits are passed, so only Includes limits what the trace can strike.
            WorldOrNull.Collision.TraceLines(_trace, uint.MaxValue);

            WorldIntersection Intersection = _trace.Intersections[0];

            // A mine is laid only on a hit that Refuses lets through.
            if (Intersection.IsHit && !Refuses(Intersection.HitObject, WorldOrNull))
            {
                Vector3f Normal = Intersection.Normal;

                // Renormalize any non-zero normal so the laid mine isn't scaled.
                if (Normal.X != 0f || Normal.Y != 0f || Normal.Z != 0f)
                {
                    X87Single Inverse = (X87Single)1d / X87Single.Sqrt(((X87Single)Normal.X * (X87Single)Normal.X) + (X87Single)Normal.Y * (X87Single)Normal.Y + (X87Single)Normal.Z * (X87Single)Normal.Z);
                    Normal = new Vector3f(((X87Single)Normal.X * Inverse).F, ((X87Single)Normal.Y * Inverse).F, ((X87Single)Normal.Z * Inverse).F);
                }

                // Frames until the mine arms, at 30 per second: 1.5 s gives 45 frames.
                int ArmDelay = (int)((X87Single)Parameters.TimeBeforeArmingSeconds * 30f);

                Mines.Lay(new Igi2Mine(Mines, Intersection.Position, Igi2Pose.FromDirection(Normal), request.WeaponType.FixedModel, ArmDelay, Parameters.CountdownTimeSeconds, Parameters.ActivateRadiusMeters, Parameters.ExplosionRadiusMeters, _remote));

                // LayDelay and FireDelay stay zero on a miss or refusal, so a failed lay costs no
                // fire delay.
                LayDelay = 1;
                // With a RoundsPerMinute of zero, the float division yields infinity and the int
                // conversion result is unspecified.
                FireDelay = (int)((X87Single)60f / Parameters.RoundsPerMinute * 30f);

                // Only a proximity mine plays the fire sound.
                if (!_remote)
                {
                    request.Weapon.Effects.PlaySound(0, Parameters.FireSound, false);
                }
            }
        }

        return new Igi2FireResult(LayDelay, FireDelay, KickDamping, 1f, Kick, Kick);
    }

    public Igi2FireResult Release(in Igi2FireRequest request) => Igi2FireResult.Nothing;

    /// <summary>
    /// Whether a mine may not be laid on the struck collider: a hit with no object passes; a
    /// human, glass, a door or one of the <see cref="Vehicles"/> is refused; anything else passes.
    /// </summary>
    private static bool Refuses(IWorldCollider? struck, IIgi2GunShotWorld world)
    {
        // A hit with no collider, such as bare world geometry, accepts a mine.
        if (struck is null)
        {
            return false;
        }

        if (!world.IsHuman(struck))
        {
            Igi2CollisionOwner? Owner = struck.Owner as Igi2CollisionOwner;
            // A collider with a GlassKey is glass and is refused.
            if (Owner?.GlassKey is null)
            {
                Owner = struck.Owner as Igi2CollisionOwner;
                // Only the exact ordinal name "Door" is refused here; other names fall through to
                // the vehicle check.
                if (Owner?.TypeName != "Door")
                {
                    Igi2CollisionOwner? VehicleOwner = struck.Owner as Igi2CollisionOwner;
                    // An owner that is not an Igi2CollisionOwner is accepted.
                    return VehicleOwner is not null && Vehicles.Contains(VehicleOwner.TypeName);
                }
            }
        }

        return true;
    }

    /// <summary>
    /// The collision owners' type names a mine is never laid on.
    /// </summary>
    private static readonly FrozenSet<string> Vehicles = new HashSet<string>(StringComparer.Ordinal)
    {
        "Vehicle",
        "Car",
        "Plane",
        "Train",
        "Heli",
        "Missile",
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// One mine class's whole cost/timing block, read straight through from
    /// <see cref="Igi2RemoteMineTask"/>/<see cref="Igi2ProximityMineTask"/>.
    /// </summary>
    private readonly record struct MineParameters(
        float EffectiveRangeMeters,
        float TimeBeforeArmingSeconds,
        float CountdownTimeSeconds,
        float ActivateRadiusMeters,
        float ExplosionRadiusMeters,
        int RoundsPerMinute,
        string FireSound);
}
