namespace FentaTec.Core.Numerics;

/// <summary>
/// A vector of three floats: directions, normals and offsets in a local frame.
/// </summary>
public readonly struct Vector3f : IEquatable<Vector3f>
{
    public Vector3f(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    /// <summary>A vector with all three components <paramref name="value"/>.</summary>
    public Vector3f(float value)
        : this(value, value, value)
    {
    }

    public float X { get; init; }

    public float Y { get; init; }

    public float Z { get; init; }

    public static Vector3f Zero => default;

    public static Vector3f One => new(1f, 1f, 1f);

    public static Vector3f UnitX => new(1f, 0f, 0f);

    public static Vector3f UnitY => new(0f, 1f, 0f);

    public static Vector3f UnitZ => new(0f, 0f, 1f);

    /// <summary>The Euclidean length.</summary>
    public float Length => MathF.Sqrt((X * X) + (Y * Y) + (Z * Z));

    /// <summary>The squared length, which needs no square root.</summary>
    public float LengthSquared => (X * X) + (Y * Y) + (Z * Z);

    /// <summary>This vector scaled to unit length; the zero vector stays zero.</summary>
    public Vector3f Normalized()
    {
        var length = Length;
        return length > 0f ? new Vector3f(X / length, Y / length, Z / length) : this;
    }

    /// <summary>
    /// This vector divided by its length, or <paramref name="fallback"/> when the length is not
    /// above <paramref name="minimumLength"/>.
    /// </summary>
    public Vector3f NormalizedOr(Vector3f fallback, float minimumLength = 1e-6f)
    {
        var length = Length;
        return length > minimumLength ? new Vector3f(X / length, Y / length, Z / length) : fallback;
    }

    /// <summary>This vector divided by its length, or itself unchanged when the length is not above <paramref name="minimumLength"/>.</summary>
    public Vector3f NormalizedOrSelf(float minimumLength = 1e-6f) => NormalizedOr(this, minimumLength);

    /// <summary>
    /// This vector times the reciprocal of its length, as the engine normalises (one division,
    /// three products), or <paramref name="fallback"/> when the length is not above
    /// <paramref name="minimumLength"/>.
    /// </summary>
    public Vector3f ReciprocalNormalizedOr(Vector3f fallback, float minimumLength = 1e-6f)
    {
        var length = Length;
        if (!(length > minimumLength))
        {
            return fallback;
        }

        var reciprocal = 1f / length;
        return new Vector3f(X * reciprocal, Y * reciprocal, Z * reciprocal);
    }

    /// <summary>As <see cref="ReciprocalNormalizedOr"/>, keeping this vector when it is too short.</summary>
    public Vector3f ReciprocalNormalizedOrSelf(float minimumLength = 1e-6f) => ReciprocalNormalizedOr(this, minimumLength);

    public static float Dot(Vector3f a, Vector3f b) => (a.X * b.X) + (a.Y * b.Y) + (a.Z * b.Z);

    public static Vector3f Cross(Vector3f a, Vector3f b) => new(
        (a.Y * b.Z) - (a.Z * b.Y),
        (a.Z * b.X) - (a.X * b.Z),
        (a.X * b.Y) - (a.Y * b.X));

    public static float Distance(Vector3f a, Vector3f b) => (a - b).Length;

    /// <summary>The point <paramref name="t"/> of the way from <paramref name="a"/> to <paramref name="b"/>.</summary>
    public static Vector3f Lerp(Vector3f a, Vector3f b, float t) => new(
        a.X + ((b.X - a.X) * t),
        a.Y + ((b.Y - a.Y) * t),
        a.Z + ((b.Z - a.Z) * t));

    public static Vector3f operator +(Vector3f a, Vector3f b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static Vector3f operator -(Vector3f a, Vector3f b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static Vector3f operator -(Vector3f v) => new(-v.X, -v.Y, -v.Z);

    public static Vector3f operator *(Vector3f v, float s) => new(v.X * s, v.Y * s, v.Z * s);

    public static Vector3f operator *(float s, Vector3f v) => new(v.X * s, v.Y * s, v.Z * s);

    /// <summary>The component-wise product.</summary>
    public static Vector3f operator *(Vector3f a, Vector3f b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);

    public static Vector3f operator /(Vector3f v, float s) => new(v.X / s, v.Y / s, v.Z / s);

    public static bool operator ==(Vector3f a, Vector3f b) => a.Equals(b);

    public static bool operator !=(Vector3f a, Vector3f b) => !a.Equals(b);

    public bool Equals(Vector3f other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);

    public override bool Equals(object? obj) => obj is Vector3f other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(X, Y, Z);

    public override string ToString() => FormattableString.Invariant($"({X}, {Y}, {Z})");
}
