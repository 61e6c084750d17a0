namespace FentaTec.Core.Numerics;

/// <summary>
/// A rotation quaternion in double precision, <c>(X, Y, Z)</c> the vector part and <c>W</c> the
/// scalar: a rigid body's attitude, integrated tick by tick without drifting from a rotation.
/// </summary>
public readonly struct QuaternionD
{
    public QuaternionD(double x, double y, double z, double w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    public double X { get; init; }

    public double Y { get; init; }

    public double Z { get; init; }

    public double W { get; init; }

    /// <summary>
    /// The unit quaternion of the rotation <paramref name="m"/> (<see cref="Matrix3d.Transform"/>
    /// convention), taken from the largest of the trace and the diagonal so that no branch
    /// divides by a small number.
    /// </summary>
    public static QuaternionD FromMatrix(Matrix3d m)
    {
        var trace = m.M11 + m.M22 + m.M33;
        QuaternionD q;
        if (trace > 0d)
        {
            var s = Math.Sqrt(trace + 1d) * 2d;
            q = new QuaternionD((m.M32 - m.M23) / s, (m.M13 - m.M31) / s, (m.M21 - m.M12) / s, 0.25 * s);
        }
        else if (m.M11 > m.M22 && m.M11 > m.M33)
        {
            var s = Math.Sqrt(1d + m.M11 - m.M22 - m.M33) * 2d;
            q = new QuaternionD(0.25 * s, (m.M12 + m.M21) / s, (m.M13 + m.M31) / s, (m.M32 - m.M23) / s);
        }
        else if (m.M22 > m.M33)
        {
            var s = Math.Sqrt(1d + m.M22 - m.M11 - m.M33) * 2d;
            q = new QuaternionD((m.M12 + m.M21) / s, 0.25 * s, (m.M23 + m.M32) / s, (m.M13 - m.M31) / s);
        }
        else
        {
            var s = Math.Sqrt(1d + m.M33 - m.M11 - m.M22) * 2d;
            q = new QuaternionD((m.M13 + m.M31) / s, (m.M23 + m.M32) / s, 0.25 * s, (m.M21 - m.M12) / s);
        }

        return q.Normalized();
    }

    /// <summary>The rotation matrix of this unit quaternion.</summary>
    public Matrix3d ToMatrix()
    {
        double xx = X * X, yy = Y * Y, zz = Z * Z;
        double xy = X * Y, xz = X * Z, yz = Y * Z;
        double wx = W * X, wy = W * Y, wz = W * Z;
        return new Matrix3d(
            1d - (2d * (yy + zz)), 2d * (xy - wz), 2d * (xz + wy),
            2d * (xy + wz), 1d - (2d * (xx + zz)), 2d * (yz - wx),
            2d * (xz - wy), 2d * (yz + wx), 1d - (2d * (xx + yy)));
    }

    /// <summary>
    /// The attitude after turning at the world-frame angular velocity <paramref name="omega"/>
    /// (radians per unit time) for <paramref name="dt"/>: the exact turn about the axis of
    /// omega, taken ahead of this one, renormalised.
    /// </summary>
    public QuaternionD Integrate(Vector3d omega, double dt)
    {
        var speed = omega.Length;
        if (!(speed * dt != 0d))
        {
            return this;
        }

        var half = speed * dt * 0.5;
        var sin = Math.Sin(half) / speed;
        var turn = new QuaternionD(omega.X * sin, omega.Y * sin, omega.Z * sin, Math.Cos(half));
        return (turn * this).Normalized();
    }

    /// <summary>This quaternion scaled to unit length; a zero quaternion gives the identity.</summary>
    public QuaternionD Normalized()
    {
        var length = Math.Sqrt((X * X) + (Y * Y) + (Z * Z) + (W * W));
        return length > 0d ? new QuaternionD(X / length, Y / length, Z / length, W / length) : new QuaternionD(0d, 0d, 0d, 1d);
    }

    /// <summary>The Hamilton product: <paramref name="b"/>'s turn, then <paramref name="a"/>'s.</summary>
    public static QuaternionD operator *(QuaternionD a, QuaternionD b) => new(
        (a.W * b.X) + (a.X * b.W) + (a.Y * b.Z) - (a.Z * b.Y),
        (a.W * b.Y) - (a.X * b.Z) + (a.Y * b.W) + (a.Z * b.X),
        (a.W * b.Z) + (a.X * b.Y) - (a.Y * b.X) + (a.Z * b.W),
        (a.W * b.W) - (a.X * b.X) - (a.Y * b.Y) - (a.Z * b.Z));

    public override string ToString() => FormattableString.Invariant($"({X}, {Y}, {Z}, {W})");
}
