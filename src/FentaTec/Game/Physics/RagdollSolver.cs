using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;

namespace FentaTec.Game.Physics;

/// <summary>
/// The pure mathematics of the ragdoll solver: quaternion integration
/// and the differential angular velocity recovered from it, and the
/// swing-twist decomposition its joints are limited through.
/// </summary>
public static class RagdollSolver
{
    /// <summary>Below this an axis is too parallel to measure against.</summary>
    public const float ParallelEpsilon = 1e-6f;

    /// <summary>
    /// One semi-implicit Euler step of an orientation: q' = q + ½·(ω, 0)·q,
    /// renormalized.
    /// </summary>
    public static Quaternion32 Advance(Quaternion32 orientation, Vector3d angularVelocity, double step)
    {
        // The angular velocity is a pure quaternion scaled by half the step, so this is ½·ω·dt·q.
        var spin = new Quaternion32(
            (float)(angularVelocity.X * step * 0.5),
            (float)(angularVelocity.Y * step * 0.5),
            (float)(angularVelocity.Z * step * 0.5),
            0.0f) * orientation;
        // The step is additive and lengthens q, so normalizing keeps it a unit rotation.
        return new Quaternion32(
            orientation.X + spin.X,
            orientation.Y + spin.Y,
            orientation.Z + spin.Z,
            orientation.W + spin.W).Normalized();
    }

    /// <summary>
    /// The angular velocity between two orientations, 2/Δt · (c · p⁻¹),
    /// taken the shorter way round.
    /// </summary>
    public static Vector3d Recover(Quaternion32 previous, Quaternion32 current, double step)
    {
        // q and −q are the same rotation; when w is negative the sign is flipped so the velocity
        // takes the shorter way, under π.
        Quaternion32 delta = current * previous.Conjugate();
        // This is a small-angle estimate: the vector part of delta is about sin(θ/2)·axis ≈
        // (θ/2)·axis.
        double scale = 2.0 / step;
        var velocity = new Vector3d(delta.X * scale, delta.Y * scale, delta.Z * scale);
        return delta.W >= 0.0f ? velocity : -velocity;
    }

    /// <summary>
    /// Splits a rotation into the swing about the axis it does not turn
    /// and the twist about the axis it does: rotation = swing·twist.
    /// </summary>
    public static (Quaternion32 Swing, Quaternion32 Twist) SwingTwist(Quaternion32 rotation, Vector3f axis)
    {
        // The axis must be unit length, or the twist takes the wrong scale.
        float projection = rotation.X * axis.X + rotation.Y * axis.Y + rotation.Z * axis.Z;
        var twist = new Quaternion32(axis.X * projection, axis.Y * projection, axis.Z * projection, rotation.W);
        // A zero twist means a rotation of π about an axis perpendicular to this one. The twist is
        // then undefined, so the whole rotation is counted as swing.
        if (MathF.Sqrt(twist.X * twist.X + twist.Y * twist.Y + twist.Z * twist.Z + twist.W * twist.W) < ParallelEpsilon)
        {
            return (rotation, Quaternion32.Identity);
        }

        twist = twist.Normalized();
        return (rotation * twist.Conjugate(), twist);
    }

    /// <summary>
    /// Limits the angle that <paramref name="from"/> makes with
    /// <paramref name="to"/> around a unit axis to [low, high] radians,
    /// returned as the velocity correction taking <paramref name="to"/>
    /// onto the nearest allowed angle.
    /// </summary>
    public static bool LimitAngle(Vector3f axis, Vector3f from, Vector3f to, float low, float high,
                                  out Vector3f correction)
    {
        correction = Vector3f.Zero;

        // Asin only covers −π/2 to π/2; when the vectors face apart, the next step moves the angle
        // into the far half-circle.
        float angle = MathF.Asin(Math.Clamp(Vector3f.Dot(Vector3f.Cross(from, to), axis), -1.0f, 1.0f));
        if (Vector3f.Dot(from, to) < 0.0f)
        {
            angle = MathF.PI - angle;
        }

        // The fold can go past π (for example asin of −0.1 gives π + 0.1), so the angle is wrapped
        // back into [−π, π].
        if (angle > MathF.PI)
        {
            angle -= MathF.Tau;
        }
        else if (angle < -MathF.PI)
        {
            angle += MathF.Tau;
        }

        if (angle >= low && angle <= high)
        {
            return false;
        }

        float clamped = Math.Clamp(angle, low, high);
        Vector3f limited = Rotate(BonePose.ToMatrix(Quaternion32.FromAxisAngle(axis, clamped)), from);
        // The cross product points along the rotation taking to onto limited, and its length is
        // the sine of the angle between them.
        correction = Vector3f.Cross(to, limited);
        // A near-zero correction is reported as no correction.
        return correction.LengthSquared > 1e-12f;
    }

    /// <summary>
    /// The world-space inverse inertia tensor of a body with the given
    /// local one: R · I⁻¹ · Rᵀ.
    /// </summary>
    public static Matrix3f WorldInverseInertia(Quaternion32 orientation, Matrix3f localInverseInertia)
    {
        Matrix3f r = BonePose.ToMatrix(orientation);
        return r * localInverseInertia * r.Transposed();
    }

    public static Vector3f Rotate(in Matrix3f m, in Vector3f v) => new(
        m.M11 * v.X + m.M12 * v.Y + m.M13 * v.Z,
        m.M21 * v.X + m.M22 * v.Y + m.M23 * v.Z,
        m.M31 * v.X + m.M32 * v.Y + m.M33 * v.Z);

    public static Vector3d Rotate(in Matrix3f m, in Vector3d v) => new(
        m.M11 * v.X + m.M12 * v.Y + m.M13 * v.Z,
        m.M21 * v.X + m.M22 * v.Y + m.M23 * v.Z,
        m.M31 * v.X + m.M32 * v.Y + m.M33 * v.Z);
}
