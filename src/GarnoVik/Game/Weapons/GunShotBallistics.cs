using GarnoVik.Core.Numerics;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Weapons;

/// <summary>
/// Rifle/pistol shots as deterministic data: up to fifteen independent straight rays per press,
/// each one ticked like a round and deciding ricochet / penetration of every surface it meets.
/// </summary>
public static class GunShotBallistics
{
    /// <summary>The most rounds one firing opens.</summary>
    public const int MaximumLiveShots = 15;

    /// <summary>
    /// The impact FIFO holds the newest ten: past that the oldest let go.
    /// </summary>
    public const int MaximumRecordedImpacts = 10;

    /// <summary>
    /// World units per metre: the factor that turns a weapon's metre range into the distance
    /// counter's units.
    /// </summary>
    public const float UnitsPerMetre = 4096f;

    /// <summary>
    /// Step-off past a struck surface, in world units (5 mm): small enough not to clear a real
    /// check, large enough that float noise cannot strand the origin exactly on its own surface.
    /// </summary>
    public const float PenetrationStepOffUnits = 20.48f;

    /// <summary>The chance an exactly matched power and resistance still penetrates.</summary>
    public const float EqualPenetrationChance = 0.6f;

    /// <summary>
    /// The tracer interval: every tenth fired round is a live tracer, whatever its round type.
    /// </summary>
    public const int TracerInterval = 10;

    /// <summary>
    /// A live tracer's fixed lifetime: once its flight ends it burns this many ticks before
    /// vanishing.
    /// </summary>
    public const int TracerLifetimeTicks = 30;

    /// <summary>The shot range, in world units: the weapon's effective range, metres→units.</summary>
    public static float RangeInUnits(WeaponType weapon)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        return weapon.EffectiveRange * UnitsPerMetre;
    }

    /// <summary>
    /// The penetration verdict for a struck surface of <paramref name="surfaceResistance"/>, given
    /// the round's current <paramref name="penetrationPower"/>: a power gap of at least one always
    /// penetrates; an exactly equal pair penetrates on a draw below
    /// <see cref="EqualPenetrationChance"/>; anything else never penetrates.
    /// </summary>
    public static bool Penetrates(float penetrationPower, float surfaceResistance, float uniformSample)
    {
        float gap = penetrationPower - surfaceResistance;
        if (gap == 0f)
        {
            // Exact float equality is required here, so only an exact match takes the 60% draw.
            return uniformSample < EqualPenetrationChance;
        }

        // A gap strictly between 0 and 1, or any negative gap, never penetrates.
        return gap >= 1f;
    }

    /// <summary>
    /// The chance a struck point deflects the round instead of testing penetration — the
    /// complement of the angle of incidence against the <paramref name="grazeLimitDegrees"/>
    /// window. Read at most once per round.
    /// </summary>
    public static float DeflectionChance(float grazeLimitDegrees, float incidenceRadians)
        => grazeLimitDegrees == 0f
            ? 0f
            : (grazeLimitDegrees * 0.017453292519943295f
                - ((MathF.PI / 2f) - incidenceRadians))
              / (grazeLimitDegrees * 1.7453292519943295e-2f);

    /// <summary>
    /// Only a straight round not yet deflected rolls the deflection chance — a deflected shot can
    /// never bounce a second time.
    /// </summary>
    public static bool CanDeflect(bool hasAlreadyDeflected) => !hasAlreadyDeflected;

    /// <summary>
    /// The per-struck-surface decision: the deflection roll first (only while
    /// <paramref name="alreadyDeflected"/> is false), else a surface that is not a
    /// <paramref name="namedObject"/> stops the round, else a fresh draw rolls penetration.
    /// </summary>
    public static GunShotImpact ResolveEntry(
        float penetrationPower,
        GameMaterial material,
        bool namedObject,
        float incidenceRadians,
        bool alreadyDeflected,
        Func<float> uniformSample)
    {
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(uniformSample);

        // The penetration check draws again, so a penetrating hit consumes two samples and a
        // deflection consumes one.
        if (CanDeflect(alreadyDeflected) && uniformSample() < DeflectionChance(material.RicochetAngleDegrees, incidenceRadians))
        {
            return GunShotImpact.Deflected;
        }

        // A surface that is not a named object stops the round regardless of its power.
        if (!namedObject)
        {
            return GunShotImpact.Stopped;
        }

        return Penetrates(penetrationPower, material.BulletResistance, uniformSample())
            ? GunShotImpact.Penetrated
            : GunShotImpact.Stopped;
    }

    /// <summary>
    /// The angle between the round's straight velocity and the struck surface's normal, in radians
    /// (the deflection chance's input). The direction is normalised first.
    /// </summary>
    public static float IncidenceRadians(Vector3d direction, Vector3f normal)
    {
        double length = Math.Sqrt((direction.X * direction.X) + (direction.Y * direction.Y) + (direction.Z * direction.Z));
        // A zero direction returns 0 radians, which is head-on and gives no deflection.
        if (length <= 0d)
        {
            return 0f;
        }

        // The direction is negated so that a round travelling into the surface measures 0 radians
        // against the outward normal.
        double cosine = ((-direction.X / length) * normal.X) + ((-direction.Y / length) * normal.Y) + ((-direction.Z / length) * normal.Z);
        return (float)Math.Acos(Math.Clamp(cosine, -1d, 1d));
    }

    /// <summary>
    /// Takes the distance a round travelled this step off its remaining range.
    /// </summary>
    public static float ConsumeRange(float remainingRange, float distanceTravelled)
        => remainingRange - distanceTravelled;
}
