using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Weapons;

/// <summary>Range, ricochet and armour rules for live shots. Range is an effective distance in metres
/// carried in units; penetration compares against each material's resistance.</summary>
public static class GunShotBallistics
{
    public const int MaximumLiveShots = 15;
    public const int MaximumRecordedImpacts = 10;
    public const float UnitsPerMetre = 4096f;

    /// <summary>How far a penetrating shot steps off the struck surface, in units.</summary>
    public const float PenetrationStepOffUnits = 20.48f;

    /// <summary>Chance that a shot penetrates when its power exactly matches the resistance.</summary>
    public const float EqualPenetrationChance = 0.6f;

    public const int TracerInterval = 10;
    public const int TracerLifetimeTicks = 30;

    public static float RangeInUnits(WeaponType weapon)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        return weapon.EffectiveRange * UnitsPerMetre;
    }

    /// <summary>A shot passes when its power exceeds the resistance by a whole point, and on a tie
    /// with <see cref="EqualPenetrationChance"/>.</summary>
    public static bool Penetrates(float penetrationPower, float surfaceResistance, float uniformSample)
    {
        float margin = penetrationPower - surfaceResistance;
        // With power 5: resistance 4 passes, resistance 4.5 stops, resistance 5 passes on a draw
        // under 0.6.
        return margin == 0 ? uniformSample < EqualPenetrationChance : margin >= 1;
    }

    /// <summary>A grazing shot turns back with certainty; at the limit itself never.</summary>
    public static float DeflectionChance(float grazeLimitDegrees, float incidenceRadians)
    {
        // A zero graze limit means the material never deflects, and also avoids dividing by zero.
        if (grazeLimitDegrees == 0)
        {
            return 0;
        }
        float limit = grazeLimitDegrees * GunFiring.DegreesToRadians;
        // With a 10 degree limit, a shot 5 degrees off the surface gives (10 - 5) / 10 = 0.5; a
        // shot steeper than the limit gives a negative chance that never deflects.
        return (limit - (MathF.PI / 2 - incidenceRadians)) / limit;
    }

    /// <summary>A shot deflects at most once.</summary>
    public static bool CanDeflect(bool hasAlreadyDeflected) => !hasAlreadyDeflected;

    /// <summary>Decides what a shot does on entering a surface: it may deflect, and otherwise only a
    /// named object can be penetrated.</summary>
    public static GunShotImpact ResolveEntry(float penetrationPower, GameMaterial material, bool namedObject, float incidenceRadians, bool alreadyDeflected, Func<float> uniformSample)
    {
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(uniformSample);
        // The deflection draw is taken first; a second draw is taken only when the shot did not
        // deflect and the object is named.
        if (CanDeflect(alreadyDeflected) && uniformSample() < DeflectionChance(material.RicochetAngleDegrees, incidenceRadians))
        {
            return GunShotImpact.Deflected;
        }
        if (!namedObject || !Penetrates(penetrationPower, material.BulletResistance, uniformSample()))
        {
            return GunShotImpact.Stopped;
        }
        return GunShotImpact.Penetrated;
    }

    /// <summary>Angle between the shot's direction and the struck surface's normal, in radians.</summary>
    public static float IncidenceRadians(Vector3d direction, Vector3f normal)
    {
        double length = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y + direction.Z * direction.Z);
        if (length <= 0)
        {
            return 0;
        }
        // The direction is reversed so a head-on shot into the surface gives 0 and a grazing one
        // nears pi/2; the clamp guards Acos against rounding just past 1.
        return (float)Math.Acos(Math.Clamp(-direction.X / length * normal.X + -direction.Y / length * normal.Y + -direction.Z / length * normal.Z, -1, 1));
    }

    /// <summary>Range left after a step of travel.</summary>
    public static float ConsumeRange(float remainingRange, float distanceTravelled) => remainingRange - distanceTravelled;
}
