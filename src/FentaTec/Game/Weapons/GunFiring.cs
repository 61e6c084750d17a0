using FentaTec.Core.Numerics;

namespace FentaTec.Game.Weapons;

/// <summary>Trigger gating, spread cones and shot directions for a firing weapon.</summary>
public static class GunFiring
{
    /// <summary>Why a round may not leave this tick, or <see cref="GunFireBlock.None"/> when it may:
    /// trigger released, burst complete, still cooling, or an empty clip.</summary>
    public static GunFireBlock Evaluate(WeaponType weapon, GunState state, bool triggerHeld, bool consumesAmmunition)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        if (!triggerHeld)
        {
            return GunFireBlock.TriggerReleased;
        }
        // Equality, not greater-or-equal, is tested, so a burst limit that RoundsThisBurst has
        // passed no longer blocks.
        if (state.RoundsThisBurst == weapon.MaximumRoundsPerBurst)
        {
            return GunFireBlock.BurstComplete;
        }
        // Cooling is checked after the burst so a finished burst reports BurstComplete even while
        // the wait runs.
        if (state.CooldownTicks != 0)
        {
            return GunFireBlock.Cooling;
        }
        if (consumesAmmunition && state.RoundsInClip == 0)
        {
            return GunFireBlock.Empty;
        }
        return GunFireBlock.None;
    }

    /// <summary>Cone angle for the given round, in radians: the first rounds of a burst open at the
    /// weapon's minimum spread and every later one at the maximum.</summary>
    public static float ConeAngle(WeaponType weapon, int roundsThisBurst)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        // Rounds 0 to 3 use the minimum spread and the 4th later round on uses the maximum; the
        // test is strictly greater than 3.
        float degrees = roundsThisBurst > 3 ? weapon.MaximumSpread : weapon.MinimumSpread;
        float radians = degrees * DegreesToRadians;
        // A negative spread setting still yields a non-negative cone angle.
        return radians < 0 ? -radians : radians;
    }

    /// <summary>Tilts the forward vector by the radius toward the side the bearing picks between the
    /// right and up vectors, normalised.</summary>
    public static Vector3f OffsetInCone(Vector3f forward, Vector3f right, Vector3f up, float radius, float bearing)
    {
        float sin = MathF.Sin(radius);
        // Bearing 0 tilts toward right, a quarter turn toward up; radius 0 returns forward itself.
        Vector3f offset = right * (MathF.Cos(bearing) * sin) + up * (MathF.Sin(bearing) * sin);
        return (forward * MathF.Cos(radius) + offset).Normalized();
    }

    /// <summary>Builds a frame around the forward vector, rotates it by the radius and bearing, and
    /// returns its column one as the fired cone vector.</summary>
    public static Vector3f RetailConeDirection(Vector3f forward, float radius, float bearing)
    {
        float f0 = forward.X;
        float f1 = forward.Y;
        float f2 = forward.Z;
        float n20, n21, n22, n30, n31, n32;
        // When the forward vector is within about 18 degrees of vertical, the side axis is built
        // from the X axis instead of vertical, since the cross with vertical would nearly vanish.
        if (Math.Abs(f2) <= 0.95)
        {
            n30 = f1;
            n31 = -f0;
            n32 = 0;
            // A zero side vector is left unnormalised so no division by zero occurs.
            if (n30 != 0 || n31 != 0)
            {
                double scale = 1.0 / Math.Sqrt((double)n30 * n30 + (double)n31 * n31);
                n30 = (float)(n30 * scale);
                n31 = (float)(n31 * scale);
            }
            n20 = f2 * n31 - f1 * n32;
            n21 = -(f2 * n30 - f0 * n32);
            n22 = f1 * n30 - f0 * n31;
            if (n20 != 0 || n21 != 0 || n22 != 0)
            {
                double scale = 1.0 / Math.Sqrt((double)n20 * n20 + (double)n21 * n21 + (double)n22 * n22);
                n20 = (float)(n20 * scale);
                n21 = (float)(n21 * scale);
                n22 = (float)(n22 * scale);
            }
        }
        else
        {
            n20 = 0;
            n21 = -f2;
            n22 = f1;
            if (n21 != 0 || n22 != 0)
            {
                double scale = 1.0 / Math.Sqrt((double)n21 * n21 + (double)n22 * n22);
                n21 = (float)(n21 * scale);
                n22 = (float)(n22 * scale);
            }
            n30 = f1 * n22 - f2 * n21;
            n31 = -(f0 * n22 - f2 * n20);
            n32 = f0 * n21 - f1 * n20;
            if (n30 != 0 || n31 != 0 || n32 != 0)
            {
                double scale = 1.0 / Math.Sqrt((double)n30 * n30 + (double)n31 * n31 + (double)n32 * n32);
                n30 = (float)(n30 * scale);
                n31 = (float)(n31 * scale);
                n32 = (float)(n32 * scale);
            }
        }
        // The basis holds side, forward and the cross axis as columns, so column one of the
        // rotated frame is the turned forward vector.
        var basis = new Matrix3f(n30, f0, n20, n31, f1, n21, n32, f2, n22);
        Matrix3f o = basis * Matrix3f.FromEngineEulerAngles(radius, bearing, 0f);
        return new Vector3f(o.M12, o.M22, o.M32);
    }

    /// <summary>Three uniform samples multiplied weight the cone radius, a fourth picks the bearing.</summary>
    public static (float Radius, float Bearing) SampleCone(float coneAngle, ReadOnlySpan<float> uniformSamples)
    {
        if (uniformSamples.Length != ConeRadiusSamples + 1)
        {
            throw new ArgumentException($"Expected {ConeRadiusSamples + 1} samples, got {uniformSamples.Length}.", nameof(uniformSamples));
        }
        // Multiplying three uniform draws bunches the radius toward the centre: draws of 0.5 each
        // give 0.125 of the cone angle.
        float radiusTerm = 1;
        for (int i = 0; i < ConeRadiusSamples; i++)
        {
            radiusTerm *= uniformSamples[i];
        }
        return (radiusTerm * coneAngle, uniformSamples[ConeRadiusSamples] * TwoPi);
    }

    public const float DegreesToRadians = 0.017453292f;

    /// <summary>Rounds of a burst that open at the minimum spread.</summary>
    public const int RoundsAtMinimumSpread = 3;

    /// <summary>Uniform draws multiplied into the cone radius term.</summary>
    public const int ConeRadiusSamples = 3;

    public const float TwoPi = 2 * MathF.PI;
}
