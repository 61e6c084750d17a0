/*
 * Converts a rotation matrix to a quaternion in x, y, z, w order. It picks the branch for the
 * largest of the trace and the three diagonal entries, so the square root, and with it the divisor
 * s, stays well above zero.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Physics;

/// <summary>
/// Extracts the quaternion of a rotation matrix (Shepperd's method),
/// for seeding a ragdoll from a bone's current pose.
/// </summary>
public static class RagdollPose
{
    public static Quaternion32 QuaternionOf(Matrix3f m)
    {
        float trace = m.M11 + m.M22 + m.M33;
        // For the identity matrix the trace is 3, so s = 2·√4 = 4, w = 0.25·4 = 1 and x, y and z
        // are 0.
        if (trace > 0.0f)
        {
            float s = 2.0f * MathF.Sqrt(trace + 1.0f);
            return new Quaternion32(
                (m.M32 - m.M23) / s,
                (m.M13 - m.M31) / s,
                (m.M21 - m.M12) / s,
                0.25f * s);
        }

        // For a 180° turn about x the diagonal is (1, −1, −1) and the trace is −1. This branch
        // gives s = 2·√4 = 4, x = 1, and 0 for the rest.
        if (m.M11 > m.M22 && m.M11 > m.M33)
        {
            float s = 2.0f * MathF.Sqrt(1.0f + m.M11 - m.M22 - m.M33);
            return new Quaternion32(
                0.25f * s,
                (m.M12 + m.M21) / s,
                (m.M13 + m.M31) / s,
                (m.M32 - m.M23) / s);
        }

        if (m.M22 > m.M33)
        {
            float s = 2.0f * MathF.Sqrt(1.0f + m.M22 - m.M11 - m.M33);
            return new Quaternion32(
                (m.M12 + m.M21) / s,
                0.25f * s,
                (m.M23 + m.M32) / s,
                (m.M13 - m.M31) / s);
        }

        {
            float s = 2.0f * MathF.Sqrt(1.0f + m.M33 - m.M11 - m.M22);
            return new Quaternion32(
                (m.M13 + m.M31) / s,
                (m.M23 + m.M32) / s,
                0.25f * s,
                (m.M21 - m.M12) / s);
        }
    }
}
