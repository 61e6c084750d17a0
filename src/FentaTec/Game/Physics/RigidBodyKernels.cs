using FentaTec.Core.Numerics;

namespace FentaTec.Game.Physics;

/// <summary>
/// The arithmetic a rigid body shares between its integrators, at the precision the caller names.
/// <para>
/// The orientation is nine floats read row by row: the rotation from the body's frame to the
/// world's, so a body-frame vector turns to world axes as <c>m · v</c> and the world's up axis in
/// the body's frame is the third row. Forces and their points are given in the body's frame;
/// velocity is the world's and angular momentum the body's.
/// </para>
/// </summary>
public static class RigidBodyKernels
{
    /// <summary>
    /// The unit vector along <paramref name="v"/>; a zero (or non-finite length) vector is returned
    /// as it is.
    /// </summary>
    public static Vector3f Normalise<TFpu>(Vector3f v) where TFpu : struct, IX87<TFpu>
    {
        TFpu x = (TFpu)v.X, y = (TFpu)v.Y, z = (TFpu)v.Z;
        TFpu length = TFpu.Sqrt(x * x + y * y + z * z);
        if (!(length.Value > 0.0) || double.IsInfinity(length.Value))
        {
            return v;
        }

        TFpu inverse = (TFpu)1f / length;
        return new Vector3f((x * inverse).F, (y * inverse).F, (z * inverse).F);
    }

    /// <summary>The velocity of a point on the body: the body's velocity plus spin × arm.</summary>
    public static Vector3f PointVelocity<TFpu>(Vector3f velocity, Vector3f spin, Vector3f arm)
        where TFpu : struct, IX87<TFpu>
    {
        TFpu wx = (TFpu)spin.X, wy = (TFpu)spin.Y, wz = (TFpu)spin.Z;
        TFpu rx = (TFpu)arm.X, ry = (TFpu)arm.Y, rz = (TFpu)arm.Z;
        return new Vector3f(
            ((TFpu)velocity.X + (wy * rz - wz * ry)).F,
            ((TFpu)velocity.Y + (wz * rx - wx * rz)).F,
            ((TFpu)velocity.Z + (wx * ry - wy * rx)).F);
    }

    /// <summary>
    /// Applies the queued forces for one tick: each body-frame force turns to world axes and adds
    /// force × inverse mass to <paramref name="velocity"/>, and its moment about the centre
    /// (point × force, in the body's frame) adds to <paramref name="angularMomentum"/>.
    /// </summary>
    /// <returns>The sum of the forces, in world axes.</returns>
    public static Vector3f SumForces<TFpu>(ReadOnlySpan<PointForce> forces, float[] m, float inverseMass,
        ref Vector3f velocity, ref Vector3f angularMomentum) where TFpu : struct, IX87<TFpu>
    {
        ArgumentNullException.ThrowIfNull(m);
        TFpu fx = (TFpu)0f, fy = (TFpu)0f, fz = (TFpu)0f;
        TFpu lx = (TFpu)angularMomentum.X, ly = (TFpu)angularMomentum.Y, lz = (TFpu)angularMomentum.Z;
        foreach (PointForce force in forces)
        {
            TFpu bx = (TFpu)force.Force.X, by = (TFpu)force.Force.Y, bz = (TFpu)force.Force.Z;
            fx += (TFpu)m[0] * bx + (TFpu)m[1] * by + (TFpu)m[2] * bz;
            fy += (TFpu)m[3] * bx + (TFpu)m[4] * by + (TFpu)m[5] * bz;
            fz += (TFpu)m[6] * bx + (TFpu)m[7] * by + (TFpu)m[8] * bz;
            TFpu px = (TFpu)force.Position.X, py = (TFpu)force.Position.Y, pz = (TFpu)force.Position.Z;
            lx += py * bz - pz * by;
            ly += pz * bx - px * bz;
            lz += px * by - py * bx;
        }

        TFpu scale = (TFpu)inverseMass;
        velocity = new Vector3f(((TFpu)velocity.X + fx * scale).F, ((TFpu)velocity.Y + fy * scale).F,
            ((TFpu)velocity.Z + fz * scale).F);
        angularMomentum = new Vector3f(lx.F, ly.F, lz.F);
        return new Vector3f(fx.F, fy.F, fz.F);
    }

    /// <summary>
    /// Whether a body may rest this tick: it touches something, nothing wakes it, no force waits
    /// on it, and it moves slower than <paramref name="restSpeed"/> and spins slower than the root
    /// of <paramref name="restSpinSquared"/>.
    /// </summary>
    public static bool MayRest<TFpu>(int contactCount, bool wake, int pendingForces, float speed, float restSpeed,
        Vector3f spin, float restSpinSquared) where TFpu : struct, IX87<TFpu>
    {
        if (contactCount <= 0 || wake || pendingForces > 0 || !(speed < restSpeed))
        {
            return false;
        }

        TFpu x = (TFpu)spin.X, y = (TFpu)spin.Y, z = (TFpu)spin.Z;
        return (x * x + y * y + z * z).Value < restSpinSquared;
    }

    /// <summary>The unit quaternion (x, y, z, w) of the rotation <paramref name="m"/> holds.</summary>
    public static (float X, float Y, float Z, float W) ToQuaternion<TFpu>(float[] m) where TFpu : struct, IX87<TFpu>
    {
        ArgumentNullException.ThrowIfNull(m);
        TFpu m00 = (TFpu)m[0], m01 = (TFpu)m[1], m02 = (TFpu)m[2];
        TFpu m10 = (TFpu)m[3], m11 = (TFpu)m[4], m12 = (TFpu)m[5];
        TFpu m20 = (TFpu)m[6], m21 = (TFpu)m[7], m22 = (TFpu)m[8];
        TFpu trace = m00 + m11 + m22;
        TFpu one = (TFpu)1f;
        // The largest of w, x, y, z is taken from the diagonal, so the root is never of a small
        // number and the division by it stays exact enough.
        if (trace.Value > 0.0)
        {
            TFpu s = TFpu.Sqrt(trace + one) * (TFpu)2f;
            return (((m21 - m12) / s).F, ((m02 - m20) / s).F, ((m10 - m01) / s).F, (s * (TFpu)0.25f).F);
        }

        if (m00.Value > m11.Value && m00.Value > m22.Value)
        {
            TFpu s = TFpu.Sqrt(one + m00 - m11 - m22) * (TFpu)2f;
            return ((s * (TFpu)0.25f).F, ((m01 + m10) / s).F, ((m02 + m20) / s).F, ((m21 - m12) / s).F);
        }

        if (m11.Value > m22.Value)
        {
            TFpu s = TFpu.Sqrt(one + m11 - m00 - m22) * (TFpu)2f;
            return (((m01 + m10) / s).F, (s * (TFpu)0.25f).F, ((m12 + m21) / s).F, ((m02 - m20) / s).F);
        }

        TFpu t = TFpu.Sqrt(one + m22 - m00 - m11) * (TFpu)2f;
        return (((m02 + m20) / t).F, ((m12 + m21) / t).F, (t * (TFpu)0.25f).F, ((m10 - m01) / t).F);
    }

    /// <summary>
    /// Scales the quaternion to unit length; <paramref name="w"/> keeps the caller's precision. A
    /// zero quaternion is left as it is.
    /// </summary>
    public static void NormaliseQuaternion<TFpu>(ref float x, ref float y, ref float z, ref TFpu w)
        where TFpu : struct, IX87<TFpu>
    {
        TFpu qx = (TFpu)x, qy = (TFpu)y, qz = (TFpu)z;
        TFpu length = TFpu.Sqrt(qx * qx + qy * qy + qz * qz + w * w);
        if (!(length.Value > 0.0))
        {
            return;
        }

        TFpu inverse = (TFpu)1f / length;
        x = (qx * inverse).F;
        y = (qy * inverse).F;
        z = (qz * inverse).F;
        w *= inverse;
    }

    /// <summary>Writes the rotation of the unit quaternion (x, y, z, w) into <paramref name="m"/>.</summary>
    public static void ToMatrix<TFpu>(float x, float y, float z, TFpu w, float[] m) where TFpu : struct, IX87<TFpu>
    {
        ArgumentNullException.ThrowIfNull(m);
        TFpu qx = (TFpu)x, qy = (TFpu)y, qz = (TFpu)z;
        TFpu one = (TFpu)1f, two = (TFpu)2f;
        m[0] = (one - two * (qy * qy + qz * qz)).F;
        m[1] = (two * (qx * qy - qz * w)).F;
        m[2] = (two * (qx * qz + qy * w)).F;
        m[3] = (two * (qx * qy + qz * w)).F;
        m[4] = (one - two * (qx * qx + qz * qz)).F;
        m[5] = (two * (qy * qz - qx * w)).F;
        m[6] = (two * (qx * qz - qy * w)).F;
        m[7] = (two * (qy * qz + qx * w)).F;
        m[8] = (one - two * (qx * qx + qy * qy)).F;
    }
}
