namespace FentaTec.Core.Numerics;

/// <summary>
/// A rotation quaternion of four floats, <c>(X, Y, Z)</c> the vector part and <c>W</c> the
/// scalar, as the animation files store bone rotations.
/// </summary>
public readonly struct Quaternion32 : IEquatable<Quaternion32>
{
    public Quaternion32(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    public float X { get; init; }

    public float Y { get; init; }

    public float Z { get; init; }

    public float W { get; init; }

    /// <summary>The vector part, <c>(X, Y, Z)</c>.</summary>
    public Vector3f Vector => new(X, Y, Z);

    public static Quaternion32 Identity => new(0f, 0f, 0f, 1f);

    /// <summary>A turn of <paramref name="angle"/> radians about <paramref name="axis"/>, which should be unit length.</summary>
    public static Quaternion32 FromAxisAngle(Vector3f axis, float angle)
    {
        var half = angle * 0.5f;
        var sin = MathF.Sin(half);
        return new Quaternion32(axis.X * sin, axis.Y * sin, axis.Z * sin, MathF.Cos(half));
    }

    private float Length => MathF.Sqrt((X * X) + (Y * Y) + (Z * Z) + (W * W));

    /// <summary>The quaternion scaled to unit length; a zero quaternion gives the identity.</summary>
    public Quaternion32 Normalized()
    {
        var length = Length;
        return length > 0f ? new Quaternion32(X / length, Y / length, Z / length, W / length) : Identity;
    }

    /// <summary>The conjugate, which is the inverse of a unit quaternion.</summary>
    public Quaternion32 Conjugate() => new(-X, -Y, -Z, W);

    /// <summary>The Hamilton product: <paramref name="b"/>'s turn taken under <paramref name="a"/>'s.</summary>
    public static Quaternion32 operator *(Quaternion32 a, Quaternion32 b) => new(
        (a.W * b.X) + (a.X * b.W) + (a.Y * b.Z) - (a.Z * b.Y),
        (a.W * b.Y) - (a.X * b.Z) + (a.Y * b.W) + (a.Z * b.X),
        (a.W * b.Z) + (a.X * b.Y) - (a.Y * b.X) + (a.Z * b.W),
        (a.W * b.W) - (a.X * b.X) - (a.Y * b.Y) - (a.Z * b.Z));

    public static bool operator ==(Quaternion32 a, Quaternion32 b) => a.Equals(b);

    public static bool operator !=(Quaternion32 a, Quaternion32 b) => !a.Equals(b);

    public bool Equals(Quaternion32 other) =>
        X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z) && W.Equals(other.W);

    public override bool Equals(object? obj) => obj is Quaternion32 other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(X, Y, Z, W);

    public override string ToString() => FormattableString.Invariant($"({X}, {Y}, {Z}, {W})");
}
