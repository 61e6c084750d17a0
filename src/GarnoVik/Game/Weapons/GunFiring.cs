using GarnoVik.Core.Numerics;

namespace GarnoVik.Game.Weapons;

/// <summary>
/// The rifle/pistol firing block made executable: the trigger gate, the burst limit, the cadence
/// cooldown, the ammunition check and the firing cone — on explicit state passed in, so the
/// decision is deterministic and testable rather than locked to a controlled player.
/// </summary>
public static class GunFiring
{
    /// <summary>Rounds a burst fires at the minimum spread before the cone widens.</summary>
    public const int RoundsAtMinimumSpread = GunTiming.FirstSubCounterDivisor; // 3

    /// <summary>Degrees to radians (π/180).</summary>
    public const float DegreesToRadians = 1.7453292E-2f;

    /// <summary>2π.</summary>
    public const float TwoPi = 6.2831855f;

    /// <summary>The uniform draws multiplied together for the cone radius.</summary>
    public const int ConeRadiusSamples = 3;

    /// <summary>
    /// The firing block, in order — trigger held, then burst room, then the cadence cooldown,
    /// then ammunition — and returns <see cref="GunFireBlock.None"/> when all of them allow one
    /// round now.
    /// </summary>
    /// <remarks>
    /// The live mouse-button poll is folded into <paramref name="triggerHeld"/> at the call site,
    /// the same seam the melee swing gate uses.
    /// </remarks>
    public static GunFireBlock Evaluate(WeaponType weapon, GunState state, bool triggerHeld, bool consumesAmmunition)
    {
        ArgumentNullException.ThrowIfNull(weapon);

        if (!triggerHeld)
        {
            return GunFireBlock.TriggerReleased;
        }

        // The equality test means a burst counter already past the maximum does not block firing.
        if (state.RoundsThisBurst == weapon.MaximumRoundsPerBurst)
        {
            return GunFireBlock.BurstComplete;
        }

        // Any nonzero cooldown blocks firing, and GunState.Tick only counts it down while it is
        // nonzero.
        if (state.CooldownTicks != 0)
        {
            return GunFireBlock.Cooling;
        }

        // The never-loaded value of -2 is not 0, so an unloaded state is not reported as empty
        // here.
        if (consumesAmmunition && state.RoundsInClip == 0)
        {
            return GunFireBlock.Empty;
        }

        return GunFireBlock.None;
    }

    /// <summary>
    /// The cone angle in radians (the weapon's degree spread, converted): the minimum while the
    /// burst is short, the maximum once it runs past three rounds.
    /// </summary>
    public static float ConeAngle(WeaponType weapon, int roundsThisBurst)
    {
        ArgumentNullException.ThrowIfNull(weapon);

        // Rounds 0 through 3 use the minimum spread and the fourth and later rounds use the
        // maximum.
        float degrees = roundsThisBurst > RoundsAtMinimumSpread
            ? weapon.MaximumSpread
            : weapon.MinimumSpread;
        float radians = degrees * DegreesToRadians;

        // The cone angle never goes negative.
        return radians < 0f ? -radians : radians;
    }

    /// <summary>
    /// The cone sampling step: bend the forward axis by <paramref name="radius"/> towards
    /// <paramref name="bearing"/> within its perpendicular plane, then renormalise.
    /// </summary>
    public static Vector3f OffsetInCone(
        Vector3f forward,
        Vector3f right,
        Vector3f up,
        float radius,
        float bearing)
    {
        float sin = MathF.Sin(radius);
        Vector3f lateral =
            right * (MathF.Cos(bearing) * sin)
            + up * (MathF.Sin(bearing) * sin);

        // Normalising afterwards keeps the result a unit vector even when the supplied basis is
        // not exactly orthonormal.
        return (forward * MathF.Cos(radius) + lateral).Normalized();
    }

    /// <summary>
    /// Builds an orthonormal right/up basis around <paramref name="forward"/> — from the
    /// horizontal right axis, or from the up axis when the direction is near vertical — rotates it
    /// by the engine Euler angles of <paramref name="radius"/> and <paramref name="bearing"/>, and
    /// returns the rotated forward column.
    /// </summary>
    public static Vector3f RetailConeDirection(Vector3f forward, float radius, float bearing)
    {
        float orientationX = forward.X;
        float orientationY = forward.Y;
        float orientationZ = forward.Z;
        float rightX;
        float rightY;
        float rightZ;
        float upX;
        float upY;
        float upZ;

        // Beyond |z| 0.95 the horizontal right axis nears zero length, so the basis is built from
        // the up axis instead.
        if (MathF.Abs(orientationZ) <= 0.94999999)
        {
            rightX = orientationY;
            rightY = -orientationX;
            rightZ = 0f;
            // A zero-length axis is left unnormalised rather than divided by zero.
            if (rightX != 0f || rightY != 0f)
            {
                double rightLength = 1d / Math.Sqrt((double)rightX * rightX + (double)rightY * rightY);
                rightX = (float)(rightX * rightLength);
                rightY = (float)(rightY * rightLength);
                rightZ = (float)(0d * rightLength);
            }

            upX = orientationZ * rightY - orientationY * rightZ;
            upY = -(orientationZ * rightX - orientationX * rightZ);
            upZ = orientationY * rightX - orientationX * rightY;
            if (upX != 0f || upY != 0f || upZ != 0f)
            {
                double upLength = 1d / Math.Sqrt(
                    (double)upX * upX + (double)upY * upY + (double)upZ * upZ);
                upX = (float)(upX * upLength);
                upY = (float)(upY * upLength);
                upZ = (float)(upZ * upLength);
            }
        }
        else
        {
            // Near vertical the basis is seeded from the up axis instead.
            upX = 0f;
            upY = -orientationZ;
            upZ = orientationY;
            if (upY != 0f || upZ != 0f)
            {
                double upLength = 1d / Math.Sqrt((double)upY * upY + (double)upZ * upZ);
                upX = (float)(0d * upLength);
                upY = (float)(upY * upLength);
                upZ = (float)(upZ * upLength);
            }

            rightX = orientationY * upZ - orientationZ * upY;
            rightY = -(orientationX * upZ - orientationZ * upX);
            rightZ = orientationX * upY - orientationY * upX;
            if (rightX != 0f || rightY != 0f || rightZ != 0f)
            {
                double rightLength = 1d / Math.Sqrt(
                    (double)rightX * rightX + (double)rightY * rightY + (double)rightZ * rightZ);
                rightX = (float)(rightX * rightLength);
                rightY = (float)(rightY * rightLength);
                rightZ = (float)(rightZ * rightLength);
            }
        }

        // The columns are right, forward and up, so the returned middle column is the rotated
        // forward.
        Matrix3f rotated = new Matrix3f(
            rightX, orientationX, upX,
            rightY, orientationY, upY,
            rightZ, orientationZ, upZ) * Matrix3f.FromEngineEulerAngles(radius, bearing, 0f);

        return new Vector3f(rotated.M12, rotated.M22, rotated.M32);
    }

    /// <summary>
    /// The cone's four-value contract: three radius draws multiplied into its range and one bearing.
    /// </summary>
    public static (float Radius, float Bearing) SampleCone(float coneAngle, ReadOnlySpan<float> uniformSamples)
    {
        if (uniformSamples.Length != 4)
        {
            // Exactly four draws are required: three for the radius and one for the bearing.
            throw new ArgumentException($"Expected {4} samples, got {uniformSamples.Length}.", nameof(uniformSamples));
        }

        // Each draw is in [0,1], so the product is skewed toward zero and shots cluster near the
        // centre. For example, 0.5³ = 0.125 of the cone angle.
        float reverseCubicSqrtStackArtifact = 1.0f;
        for (int index = 0; index < ConeRadiusSamples; index++)
        {
            reverseCubicSqrtStackArtifact *= uniformSamples[index];
        }

        return (reverseCubicSqrtStackArtifact * coneAngle, uniformSamples[3] * TwoPi);
    }
}
