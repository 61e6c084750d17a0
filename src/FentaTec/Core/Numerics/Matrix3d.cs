namespace FentaTec.Core.Numerics;

/// <summary>
/// A 3x3 double matrix, row-major <c>M11</c> … <c>M33</c>, for the physics that needs more
/// precision than the float orientations carry: rotations and inertia tensors.
/// </summary>
/// <remarks>
/// Unlike <see cref="Matrix3f.Transform(Vector3d)"/>, <see cref="Transform"/> multiplies a
/// column vector, <c>M · v</c>, so a body rotation maps body axes to world axes and
/// <c>R · I · Rᵀ</c> is the world inertia.
/// </remarks>
public readonly struct Matrix3d
{
    public Matrix3d(
        double m11, double m12, double m13,
        double m21, double m22, double m23,
        double m31, double m32, double m33)
    {
        M11 = m11; M12 = m12; M13 = m13;
        M21 = m21; M22 = m22; M23 = m23;
        M31 = m31; M32 = m32; M33 = m33;
    }

    public double M11 { get; init; }
    public double M12 { get; init; }
    public double M13 { get; init; }
    public double M21 { get; init; }
    public double M22 { get; init; }
    public double M23 { get; init; }
    public double M31 { get; init; }
    public double M32 { get; init; }
    public double M33 { get; init; }

    /// <summary>The float matrix widened entry by entry.</summary>
    public static Matrix3d From(Matrix3f m) => new(
        m.M11, m.M12, m.M13,
        m.M21, m.M22, m.M23,
        m.M31, m.M32, m.M33);

    /// <summary>Narrowed to float entry by entry.</summary>
    public Matrix3f ToMatrix3f() => new(
        (float)M11, (float)M12, (float)M13,
        (float)M21, (float)M22, (float)M23,
        (float)M31, (float)M32, (float)M33);

    private double Determinant =>
        (M11 * ((M22 * M33) - (M23 * M32)))
        - (M12 * ((M21 * M33) - (M23 * M31)))
        + (M13 * ((M21 * M32) - (M22 * M31)));

    public Matrix3d Transposed() => new(M11, M21, M31, M12, M22, M32, M13, M23, M33);

    /// <summary>The inverse, from the adjugate over the determinant; the matrix must be invertible.</summary>
    public Matrix3d Inverted()
    {
        var determinant = Determinant;
        if (determinant == 0d)
        {
            throw new InvalidOperationException("The matrix is singular and has no inverse.");
        }

        var inverse = 1d / determinant;
        return new Matrix3d(
            ((M22 * M33) - (M23 * M32)) * inverse,
            ((M13 * M32) - (M12 * M33)) * inverse,
            ((M12 * M23) - (M13 * M22)) * inverse,
            ((M23 * M31) - (M21 * M33)) * inverse,
            ((M11 * M33) - (M13 * M31)) * inverse,
            ((M13 * M21) - (M11 * M23)) * inverse,
            ((M21 * M32) - (M22 * M31)) * inverse,
            ((M12 * M31) - (M11 * M32)) * inverse,
            ((M11 * M22) - (M12 * M21)) * inverse);
    }

    /// <summary>This matrix times the column vector <paramref name="v"/>, <c>M · v</c>.</summary>
    public Vector3d Transform(Vector3d v) => new(
        (M11 * v.X) + (M12 * v.Y) + (M13 * v.Z),
        (M21 * v.X) + (M22 * v.Y) + (M23 * v.Z),
        (M31 * v.X) + (M32 * v.Y) + (M33 * v.Z));

    /// <summary>The transpose times the column vector <paramref name="v"/>, <c>Mᵀ · v</c>: for a rotation, world back to body axes.</summary>
    public Vector3d TransformTransposed(Vector3d v) => new(
        (M11 * v.X) + (M21 * v.Y) + (M31 * v.Z),
        (M12 * v.X) + (M22 * v.Y) + (M32 * v.Z),
        (M13 * v.X) + (M23 * v.Y) + (M33 * v.Z));

    public static Matrix3d operator *(Matrix3d a, Matrix3d b) => new(
        (a.M11 * b.M11) + (a.M12 * b.M21) + (a.M13 * b.M31),
        (a.M11 * b.M12) + (a.M12 * b.M22) + (a.M13 * b.M32),
        (a.M11 * b.M13) + (a.M12 * b.M23) + (a.M13 * b.M33),
        (a.M21 * b.M11) + (a.M22 * b.M21) + (a.M23 * b.M31),
        (a.M21 * b.M12) + (a.M22 * b.M22) + (a.M23 * b.M32),
        (a.M21 * b.M13) + (a.M22 * b.M23) + (a.M23 * b.M33),
        (a.M31 * b.M11) + (a.M32 * b.M21) + (a.M33 * b.M31),
        (a.M31 * b.M12) + (a.M32 * b.M22) + (a.M33 * b.M32),
        (a.M31 * b.M13) + (a.M32 * b.M23) + (a.M33 * b.M33));

    public static Matrix3d operator *(Matrix3d m, double s) => new(
        m.M11 * s, m.M12 * s, m.M13 * s,
        m.M21 * s, m.M22 * s, m.M23 * s,
        m.M31 * s, m.M32 * s, m.M33 * s);

    public override string ToString() => FormattableString.Invariant(
        $"[{M11}, {M12}, {M13}; {M21}, {M22}, {M23}; {M31}, {M32}, {M33}]");
}
