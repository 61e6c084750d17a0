namespace FentaTec.Core.Numerics;

/// <summary>
/// A 3x3 float matrix, stored row-major as <c>M11</c> … <c>M33</c>: the engine's rotations and
/// orientations.
/// </summary>
/// <remarks>
/// Products compose as written (<c>a * b</c> is a times b). <see cref="Transform(Vector3f)"/>
/// multiplies a row vector by the matrix, <c>v · M</c>, as the engine does with an orientation,
/// so the transpose applies the matrix to a column vector, <c>M · v</c>.
/// </remarks>
public readonly struct Matrix3f : IEquatable<Matrix3f>
{
    public Matrix3f(
        float m11, float m12, float m13,
        float m21, float m22, float m23,
        float m31, float m32, float m33)
    {
        M11 = m11; M12 = m12; M13 = m13;
        M21 = m21; M22 = m22; M23 = m23;
        M31 = m31; M32 = m32; M33 = m33;
    }

    public float M11 { get; init; }
    public float M12 { get; init; }
    public float M13 { get; init; }
    public float M21 { get; init; }
    public float M22 { get; init; }
    public float M23 { get; init; }
    public float M31 { get; init; }
    public float M32 { get; init; }
    public float M33 { get; init; }

    public static Matrix3f Identity => new(1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f);

    /// <summary>The first row, <c>(M11, M12, M13)</c>.</summary>
    public Vector3f Row1 => new(M11, M12, M13);

    /// <summary>The second row, <c>(M21, M22, M23)</c>.</summary>
    public Vector3f Row2 => new(M21, M22, M23);

    /// <summary>The third row, <c>(M31, M32, M33)</c>.</summary>
    public Vector3f Row3 => new(M31, M32, M33);

    /// <summary>The first column, <c>(M11, M21, M31)</c>.</summary>
    public Vector3f Column1 => new(M11, M21, M31);

    /// <summary>The second column, <c>(M12, M22, M32)</c>.</summary>
    public Vector3f Column2 => new(M12, M22, M32);

    /// <summary>The third column, <c>(M13, M23, M33)</c>.</summary>
    public Vector3f Column3 => new(M13, M23, M33);

    /// <summary>The matrix whose rows are the three vectors, in order.</summary>
    public static Matrix3f FromRows(Vector3f row1, Vector3f row2, Vector3f row3) => new(
        row1.X, row1.Y, row1.Z,
        row2.X, row2.Y, row2.Z,
        row3.X, row3.Y, row3.Z);

    /// <summary>The matrix from nine values in row order, <c>m11, m12, m13, m21, …</c>.</summary>
    public static Matrix3f FromRowMajor(ReadOnlySpan<float> values)
    {
        if (values.Length < 9)
        {
            throw new ArgumentException("A 3x3 matrix needs nine values.", nameof(values));
        }

        return new Matrix3f(
            values[0], values[1], values[2],
            values[3], values[4], values[5],
            values[6], values[7], values[8]);
    }

    /// <summary>A turn of <paramref name="angle"/> radians about the X axis, Y toward Z.</summary>
    public static Matrix3f RotationX(float angle)
    {
        var cos = MathF.Cos(angle);
        var sin = MathF.Sin(angle);
        return new Matrix3f(1f, 0f, 0f, 0f, cos, -sin, 0f, sin, cos);
    }

    /// <summary>A turn of <paramref name="angle"/> radians about the Y axis, Z toward X.</summary>
    public static Matrix3f RotationY(float angle)
    {
        var cos = MathF.Cos(angle);
        var sin = MathF.Sin(angle);
        return new Matrix3f(cos, 0f, sin, 0f, 1f, 0f, -sin, 0f, cos);
    }

    /// <summary>A turn of <paramref name="angle"/> radians about the Z axis, X toward Y.</summary>
    public static Matrix3f RotationZ(float angle)
    {
        var cos = MathF.Cos(angle);
        var sin = MathF.Sin(angle);
        return new Matrix3f(cos, -sin, 0f, sin, cos, 0f, 0f, 0f, 1f);
    }

    /// <summary>
    /// A turn of <paramref name="angle"/> radians about <paramref name="axis"/> (normalised here),
    /// in the same sense as <see cref="RotationX"/>, <see cref="RotationY"/> and
    /// <see cref="RotationZ"/> about the unit axes.
    /// </summary>
    public static Matrix3f RotationAxis(Vector3d axis, float angle)
    {
        var length = axis.Length;
        if (length <= 0d)
        {
            return Identity;
        }

        float x = (float)(axis.X / length), y = (float)(axis.Y / length), z = (float)(axis.Z / length);
        var cos = MathF.Cos(angle);
        var sin = MathF.Sin(angle);
        var rest = 1f - cos;
        return new Matrix3f(
            cos + (x * x * rest), (x * y * rest) - (z * sin), (x * z * rest) + (y * sin),
            (y * x * rest) + (z * sin), cos + (y * y * rest), (y * z * rest) - (x * sin),
            (z * x * rest) - (y * sin), (z * y * rest) + (x * sin), cos + (z * z * rest));
    }

    /// <summary>
    /// The engine's orientation from Euler angles in radians: <c>Rz(yaw) · Ry(bank) · Rx(pitch)</c>,
    /// each product rounded in x87 single precision as the engine's own routine does, so the
    /// entries match its bits.
    /// </summary>
    public static Matrix3f FromEngineEulerAngles(float pitch, float bank, float yaw)
    {
        X87Single sinG = X87Single.Sin((X87Single)yaw);
        X87Single cosG = X87Single.Cos((X87Single)yaw);
        float sinB = X87Single.Sin((X87Single)bank).F;
        float cosB = X87Single.Cos((X87Single)bank).F;

        // Rz · Ry first; the pitch then mixes its second and third columns.
        float r11 = ((X87Single)cosB * cosG).F;
        float r12 = (-sinG).F;
        float r13 = ((X87Single)sinB * cosG).F;
        float r21 = ((X87Single)cosB * sinG).F;
        float r22 = cosG.F;
        float r23 = ((X87Single)sinB * sinG).F;

        X87Single sinA = X87Single.Sin((X87Single)pitch);
        X87Single cosA = X87Single.Cos((X87Single)pitch);
        return new Matrix3f(
            r11,
            (cosA * (X87Single)r12 + sinA * (X87Single)r13).F,
            (cosA * (X87Single)r13 + -sinA * (X87Single)r12).F,
            r21,
            (cosA * (X87Single)r22 + sinA * (X87Single)r23).F,
            (cosA * (X87Single)r23 + -sinA * (X87Single)r22).F,
            -sinB,
            (sinA * (X87Single)cosB).F,
            (cosA * (X87Single)cosB).F);
    }

    /// <summary>
    /// The Euler angles <see cref="FromEngineEulerAngles"/> would build this rotation from, as
    /// (pitch, bank, yaw) in radians. Near gimbal lock the yaw is taken as zero and the pitch
    /// carries the whole turn.
    /// </summary>
    public Vector3f ToEngineEulerAngles()
    {
        var cosBank = MathF.Sqrt((M11 * M11) + (M21 * M21));
        if (cosBank > 1e-4f)
        {
            return new Vector3f(MathF.Atan2(M32, M33), MathF.Atan2(-M31, cosBank), MathF.Atan2(M21, M11));
        }

        return new Vector3f(MathF.Atan2(-M23, M22), MathF.Atan2(-M31, cosBank), 0f);
    }

    public Matrix3f Transposed() => new(M11, M21, M31, M12, M22, M32, M13, M23, M33);

    public float Determinant =>
        (M11 * ((M22 * M33) - (M23 * M32)))
        - (M12 * ((M21 * M33) - (M23 * M31)))
        + (M13 * ((M21 * M32) - (M22 * M31)));

    /// <summary>The row vector <paramref name="v"/> times this matrix, <c>v · M</c>.</summary>
    public Vector3f Transform(Vector3f v) => new(
        (v.X * M11) + (v.Y * M21) + (v.Z * M31),
        (v.X * M12) + (v.Y * M22) + (v.Z * M32),
        (v.X * M13) + (v.Y * M23) + (v.Z * M33));

    /// <summary>The row vector <paramref name="v"/> times this matrix, <c>v · M</c>, in double precision.</summary>
    public Vector3d Transform(Vector3d v) => new(
        (v.X * M11) + (v.Y * M21) + (v.Z * M31),
        (v.X * M12) + (v.Y * M22) + (v.Z * M32),
        (v.X * M13) + (v.Y * M23) + (v.Z * M33));

    /// <summary>This matrix times the column vector <paramref name="v"/>, <c>M · v</c>.</summary>
    public Vector3f Rotate(Vector3f v) => new(
        (M11 * v.X) + (M12 * v.Y) + (M13 * v.Z),
        (M21 * v.X) + (M22 * v.Y) + (M23 * v.Z),
        (M31 * v.X) + (M32 * v.Y) + (M33 * v.Z));

    /// <summary>This matrix times the column vector <paramref name="v"/>, <c>M · v</c>, in double precision.</summary>
    public Vector3d Rotate(Vector3d v) => new(
        (M11 * v.X) + (M12 * v.Y) + (M13 * v.Z),
        (M21 * v.X) + (M22 * v.Y) + (M23 * v.Z),
        (M31 * v.X) + (M32 * v.Y) + (M33 * v.Z));

    /// <summary>Writes the nine entries in row order into <paramref name="destination"/>.</summary>
    public void CopyTo(Span<float> destination)
    {
        if (destination.Length < 9)
        {
            throw new ArgumentException("A 3x3 matrix needs nine values.", nameof(destination));
        }

        destination[0] = M11; destination[1] = M12; destination[2] = M13;
        destination[3] = M21; destination[4] = M22; destination[5] = M23;
        destination[6] = M31; destination[7] = M32; destination[8] = M33;
    }

    public static Matrix3f operator *(Matrix3f a, Matrix3f b) => new(
        (a.M11 * b.M11) + (a.M12 * b.M21) + (a.M13 * b.M31),
        (a.M11 * b.M12) + (a.M12 * b.M22) + (a.M13 * b.M32),
        (a.M11 * b.M13) + (a.M12 * b.M23) + (a.M13 * b.M33),
        (a.M21 * b.M11) + (a.M22 * b.M21) + (a.M23 * b.M31),
        (a.M21 * b.M12) + (a.M22 * b.M22) + (a.M23 * b.M32),
        (a.M21 * b.M13) + (a.M22 * b.M23) + (a.M23 * b.M33),
        (a.M31 * b.M11) + (a.M32 * b.M21) + (a.M33 * b.M31),
        (a.M31 * b.M12) + (a.M32 * b.M22) + (a.M33 * b.M32),
        (a.M31 * b.M13) + (a.M32 * b.M23) + (a.M33 * b.M33));

    public static bool operator ==(Matrix3f a, Matrix3f b) => a.Equals(b);

    public static bool operator !=(Matrix3f a, Matrix3f b) => !a.Equals(b);

    public bool Equals(Matrix3f other) =>
        M11.Equals(other.M11) && M12.Equals(other.M12) && M13.Equals(other.M13)
        && M21.Equals(other.M21) && M22.Equals(other.M22) && M23.Equals(other.M23)
        && M31.Equals(other.M31) && M32.Equals(other.M32) && M33.Equals(other.M33);

    public override bool Equals(object? obj) => obj is Matrix3f other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(
        HashCode.Combine(M11, M12, M13), HashCode.Combine(M21, M22, M23), HashCode.Combine(M31, M32, M33));

    public override string ToString() => FormattableString.Invariant(
        $"[{M11}, {M12}, {M13}; {M21}, {M22}, {M23}; {M31}, {M32}, {M33}]");
}
