namespace FentaTec.Core.Numerics;

/// <summary>
/// A 4x4 float matrix, stored row-major as <c>M11</c> … <c>M44</c>, applied to column vectors:
/// a point maps to <c>M · (x, y, z, 1)</c>, so the translation is <c>(M14, M24, M34)</c> and
/// <c>a * b</c> applies b first.
/// </summary>
/// <remarks>
/// View space looks along +Z with +X right and +Y up (the rows of a camera orientation); the
/// projections map it to clip space with depth from 0 at the near plane to w at the far plane.
/// </remarks>
public readonly struct Matrix4f : IEquatable<Matrix4f>
{
    public Matrix4f(
        float m11, float m12, float m13, float m14,
        float m21, float m22, float m23, float m24,
        float m31, float m32, float m33, float m34,
        float m41, float m42, float m43, float m44)
    {
        M11 = m11; M12 = m12; M13 = m13; M14 = m14;
        M21 = m21; M22 = m22; M23 = m23; M24 = m24;
        M31 = m31; M32 = m32; M33 = m33; M34 = m34;
        M41 = m41; M42 = m42; M43 = m43; M44 = m44;
    }

    public float M11 { get; init; }
    public float M12 { get; init; }
    public float M13 { get; init; }
    public float M14 { get; init; }
    public float M21 { get; init; }
    public float M22 { get; init; }
    public float M23 { get; init; }
    public float M24 { get; init; }
    public float M31 { get; init; }
    public float M32 { get; init; }
    public float M33 { get; init; }
    public float M34 { get; init; }
    public float M41 { get; init; }
    public float M42 { get; init; }
    public float M43 { get; init; }
    public float M44 { get; init; }

    public static Matrix4f Identity => new(
        1f, 0f, 0f, 0f,
        0f, 1f, 0f, 0f,
        0f, 0f, 1f, 0f,
        0f, 0f, 0f, 1f);

    /// <summary>A move by (<paramref name="x"/>, <paramref name="y"/>, <paramref name="z"/>).</summary>
    public static Matrix4f CreateTranslation(float x, float y, float z) => new(
        1f, 0f, 0f, x,
        0f, 1f, 0f, y,
        0f, 0f, 1f, z,
        0f, 0f, 0f, 1f);

    /// <summary>The rotation <paramref name="rotation"/> followed by the move <paramref name="translation"/>.</summary>
    public static Matrix4f CreateRigid(Matrix3f rotation, Vector3f translation) => new(
        rotation.M11, rotation.M12, rotation.M13, translation.X,
        rotation.M21, rotation.M22, rotation.M23, translation.Y,
        rotation.M31, rotation.M32, rotation.M33, translation.Z,
        0f, 0f, 0f, 1f);

    /// <summary>
    /// A perspective projection with vertical field of view <paramref name="fieldOfViewY"/>
    /// (radians), width over height <paramref name="aspect"/>, and depth from 0 at
    /// <paramref name="near"/> to 1 at <paramref name="far"/>.
    /// </summary>
    public static Matrix4f CreatePerspective(float fieldOfViewY, float aspect, float near, float far)
    {
        var vertical = 1f / MathF.Tan(fieldOfViewY * 0.5f);
        var horizontal = vertical / aspect;
        return new Matrix4f(
            horizontal, 0f, 0f, 0f,
            0f, vertical, 0f, 0f,
            0f, 0f, far / (far - near), -far * near / (far - near),
            0f, 0f, 1f, 0f);
    }

    /// <summary>
    /// An orthographic projection of the box <paramref name="width"/> by
    /// <paramref name="height"/> centred on the view axis, depth from 0 at
    /// <paramref name="near"/> to 1 at <paramref name="far"/>.
    /// </summary>
    public static Matrix4f CreateOrthographic(float width, float height, float near, float far) =>
        CreateOrthographic(-width * 0.5f, width * 0.5f, -height * 0.5f, height * 0.5f, near, far);

    /// <summary>
    /// An orthographic projection of the box from (<paramref name="left"/>,
    /// <paramref name="bottom"/>, <paramref name="near"/>) to (<paramref name="right"/>,
    /// <paramref name="top"/>, <paramref name="far"/>) onto -1 … +1 across and 0 … 1 in depth.
    /// </summary>
    public static Matrix4f CreateOrthographic(float left, float right, float bottom, float top, float near, float far) => new(
        2f / (right - left), 0f, 0f, -(right + left) / (right - left),
        0f, 2f / (top - bottom), 0f, -(top + bottom) / (top - bottom),
        0f, 0f, 1f / (far - near), -near / (far - near),
        0f, 0f, 0f, 1f);

    /// <summary>
    /// The point <paramref name="point"/> (w = 1) through this matrix, divided by the resulting w:
    /// for a projection, the normalised device coordinates.
    /// </summary>
    public Vector3f TransformPoint(Vector3f point)
    {
        var x = (M11 * point.X) + (M12 * point.Y) + (M13 * point.Z) + M14;
        var y = (M21 * point.X) + (M22 * point.Y) + (M23 * point.Z) + M24;
        var z = (M31 * point.X) + (M32 * point.Y) + (M33 * point.Z) + M34;
        var w = (M41 * point.X) + (M42 * point.Y) + (M43 * point.Z) + M44;
        return w == 1f ? new Vector3f(x, y, z) : new Vector3f(x / w, y / w, z / w);
    }

    /// <summary>This matrix with its three axes scaled by <paramref name="scale"/>: a uniform scale applied before it.</summary>
    public Matrix4f WithAxesScaled(float scale) => new(
        M11 * scale, M12 * scale, M13 * scale, M14,
        M21 * scale, M22 * scale, M23 * scale, M24,
        M31 * scale, M32 * scale, M33 * scale, M34,
        M41 * scale, M42 * scale, M43 * scale, M44);

    /// <summary>Writes the sixteen entries column by column (M11, M21, M31, M41, M12, …), the order shaders read.</summary>
    public void CopyColumnMajorTo(Span<float> destination)
    {
        if (destination.Length < 16)
        {
            throw new ArgumentException("A 4x4 matrix needs sixteen values.", nameof(destination));
        }

        destination[0] = M11; destination[1] = M21; destination[2] = M31; destination[3] = M41;
        destination[4] = M12; destination[5] = M22; destination[6] = M32; destination[7] = M42;
        destination[8] = M13; destination[9] = M23; destination[10] = M33; destination[11] = M43;
        destination[12] = M14; destination[13] = M24; destination[14] = M34; destination[15] = M44;
    }

    public static Matrix4f operator *(Matrix4f a, Matrix4f b) => new(
        (a.M11 * b.M11) + (a.M12 * b.M21) + (a.M13 * b.M31) + (a.M14 * b.M41),
        (a.M11 * b.M12) + (a.M12 * b.M22) + (a.M13 * b.M32) + (a.M14 * b.M42),
        (a.M11 * b.M13) + (a.M12 * b.M23) + (a.M13 * b.M33) + (a.M14 * b.M43),
        (a.M11 * b.M14) + (a.M12 * b.M24) + (a.M13 * b.M34) + (a.M14 * b.M44),
        (a.M21 * b.M11) + (a.M22 * b.M21) + (a.M23 * b.M31) + (a.M24 * b.M41),
        (a.M21 * b.M12) + (a.M22 * b.M22) + (a.M23 * b.M32) + (a.M24 * b.M42),
        (a.M21 * b.M13) + (a.M22 * b.M23) + (a.M23 * b.M33) + (a.M24 * b.M43),
        (a.M21 * b.M14) + (a.M22 * b.M24) + (a.M23 * b.M34) + (a.M24 * b.M44),
        (a.M31 * b.M11) + (a.M32 * b.M21) + (a.M33 * b.M31) + (a.M34 * b.M41),
        (a.M31 * b.M12) + (a.M32 * b.M22) + (a.M33 * b.M32) + (a.M34 * b.M42),
        (a.M31 * b.M13) + (a.M32 * b.M23) + (a.M33 * b.M33) + (a.M34 * b.M43),
        (a.M31 * b.M14) + (a.M32 * b.M24) + (a.M33 * b.M34) + (a.M34 * b.M44),
        (a.M41 * b.M11) + (a.M42 * b.M21) + (a.M43 * b.M31) + (a.M44 * b.M41),
        (a.M41 * b.M12) + (a.M42 * b.M22) + (a.M43 * b.M32) + (a.M44 * b.M42),
        (a.M41 * b.M13) + (a.M42 * b.M23) + (a.M43 * b.M33) + (a.M44 * b.M43),
        (a.M41 * b.M14) + (a.M42 * b.M24) + (a.M43 * b.M34) + (a.M44 * b.M44));

    public static bool operator ==(Matrix4f a, Matrix4f b) => a.Equals(b);

    public static bool operator !=(Matrix4f a, Matrix4f b) => !a.Equals(b);

    public bool Equals(Matrix4f other) =>
        M11.Equals(other.M11) && M12.Equals(other.M12) && M13.Equals(other.M13) && M14.Equals(other.M14)
        && M21.Equals(other.M21) && M22.Equals(other.M22) && M23.Equals(other.M23) && M24.Equals(other.M24)
        && M31.Equals(other.M31) && M32.Equals(other.M32) && M33.Equals(other.M33) && M34.Equals(other.M34)
        && M41.Equals(other.M41) && M42.Equals(other.M42) && M43.Equals(other.M43) && M44.Equals(other.M44);

    public override bool Equals(object? obj) => obj is Matrix4f other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(
        HashCode.Combine(M11, M12, M13, M14), HashCode.Combine(M21, M22, M23, M24),
        HashCode.Combine(M31, M32, M33, M34), HashCode.Combine(M41, M42, M43, M44));

    public override string ToString() => FormattableString.Invariant(
        $"[{M11}, {M12}, {M13}, {M14}; {M21}, {M22}, {M23}, {M24}; {M31}, {M32}, {M33}, {M34}; {M41}, {M42}, {M43}, {M44}]");
}
