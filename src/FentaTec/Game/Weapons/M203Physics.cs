/*
 * Turns an M203 launch direction and muzzle speed into a velocity in world units per tick and an
 * orientation matrix whose middle column is the direction. M203Simulation.Spawn always calls
 * LaunchVelocity, and calls LaunchOrientation only when no orientation is supplied.
 */
using System;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Weapons;

/// <summary>
/// M203 projectile calibration:
/// muzzle 270 km/h, explosion radius 5 metres, activation radius 1 metre, no distance falloff.
/// </summary>
public static class M203Physics
{
    /// <summary>
    /// Equals 4,096,000 / 108,000, the product of the two private multipliers that LaunchVelocity
    /// applies.
    /// </summary>
    public const float KilometresPerHourToUnitsPerTick = 37.925926f;
    public const float UnitsPerMetre = 4096f;
    public const float DefaultMuzzleVelocityKilometresPerHour = 270f;
    public const float DefaultExplosionRadiusMetres = 5f;
    public const float DefaultActivateRadiusMetres = 1f;
    public const float DamageFactor = 1f;
    public const float FalloffMetres = 0f;

    private const float NativeMuzzleSpeedMultiplier = 4_096f * 1_000f;
    private const float NativeVelocityMultiplier = 1f / 108_000f;

    public static Matrix3f LaunchOrientation(Vector3f direction)
    {
        float x = direction.X;
        float y = direction.Y;
        float z = direction.Z;
        float a, b, c, d, e;
        float perpendicular = 0f;
        float zAxisLength = System.MathF.Abs(direction.Z);
        // Near-vertical directions take the second branch because the horizontal perpendicular (y,
        // -x) shrinks as x and y shrink.
        if (zAxisLength <= 0.95f)
        {
            d = y;
            e = -x;
            float length = MathF.Sqrt(e * e + d * d);
            // Guards the zero-length case.
            if (d == 0f && e == 0f) {
                perpendicular = 0f;
            } else {
                perpendicular = 1f / length;
                d *= perpendicular;
                e *= perpendicular;
                // Zeroes the third component, so the first basis vector stays horizontal.
                perpendicular *= 0f;
            }
            // Crossing (d, e, perpendicular) with the direction gives the third column; direction
            // (1, 0, 0) yields the columns (0, -1, 0), (1, 0, 0) and (0, 0, 1).
            a = z * e - y * perpendicular;
            b = -(z * d - x * perpendicular);
            c = y * d - x * e;
            NormalizeBasisVector(ref a, ref b, ref c);
        }
        else
        {
            a = 0f;
            b = -z;
            c = y;
            float length = MathF.Sqrt(c * c + b * b);
            // Also guards the zero-length case.
            if (b != 0f || c != 0f) {
                perpendicular = 1f / length;
                a *= perpendicular;
                b *= perpendicular;
                c *= perpendicular;
            }
            // (0, -z, y) is perpendicular to the direction, and the first column is the direction
            // crossed with it.
            d = y * c - z * b;
            e = -(x * c - z * a);
            perpendicular = x * b - y * a;
            NormalizeBasisVector(ref d, ref e, ref perpendicular);
        }

        return Matrix3f.FromRows(new Vector3f(d, x, a), new Vector3f(e, y, b), new Vector3f(perpendicular, z, c));
    }

    private static void NormalizeBasisVector(ref float x, ref float y, ref float z)
    {
        // A zero vector stays zero rather than being divided by a zero length.
        if (x == 0f && y == 0f && z == 0f) {
            return;
        }

        float length = Single.Sqrt(x * x + y * y + z * z);
        float inverseLength = 1f / length;
        x *= inverseLength;
        y *= inverseLength;
        z *= inverseLength;
    }

    public static Vector3f LaunchVelocity(Vector3f direction, float muzzleVelocityKilometresPerHour)
    {
        // For a unit direction, 270 km/h gives 270 × 4,096,000 / 108,000 = 10,240 units per tick;
        // the direction is not normalized, so its length scales the result.
        float speed = muzzleVelocityKilometresPerHour * NativeMuzzleSpeedMultiplier;
        return new Vector3f(
            speed * direction.X * NativeVelocityMultiplier,
            speed * direction.Y * NativeVelocityMultiplier,
            speed * direction.Z * NativeVelocityMultiplier);
    }
}
