namespace FentaTec.Core.Numerics;

/// <summary>
/// A vector of three doubles: world positions and offsets, kept in double precision so that
/// large coordinates keep their small differences.
/// </summary>
public readonly struct Vector3d : IEquatable<Vector3d>
{
    public Vector3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    /// <summary>A vector with all three components <paramref name="value"/>.</summary>
    public Vector3d(double value)
        : this(value, value, value)
    {
    }

    public double X { get; init; }

    public double Y { get; init; }

    public double Z { get; init; }

    public static Vector3d Zero => default;

    public static Vector3d UnitX => new(1d, 0d, 0d);

    public static Vector3d UnitZ => new(0d, 0d, 1d);

    /// <summary>The Euclidean length.</summary>
    public double Length => Math.Sqrt((X * X) + (Y * Y) + (Z * Z));

    /// <summary>The squared length, which needs no square root.</summary>
    public double LengthSquared => (X * X) + (Y * Y) + (Z * Z);

    /// <summary>This vector scaled to unit length; the zero vector stays zero.</summary>
    public Vector3d Normalized()
    {
        var length = Length;
        return length > 0d ? new Vector3d(X / length, Y / length, Z / length) : this;
    }

    /// <summary>This vector narrowed to float, each component rounded.</summary>
    public Vector3f ToVector3f() => new((float)X, (float)Y, (float)Z);

    public static double Dot(Vector3d a, Vector3d b) => (a.X * b.X) + (a.Y * b.Y) + (a.Z * b.Z);

    public static Vector3d Cross(Vector3d a, Vector3d b) => new(
        (a.Y * b.Z) - (a.Z * b.Y),
        (a.Z * b.X) - (a.X * b.Z),
        (a.X * b.Y) - (a.Y * b.X));

    public static double Distance(Vector3d a, Vector3d b) => (a - b).Length;

    public static double DistanceSquared(Vector3d a, Vector3d b) => (a - b).LengthSquared;

    /// <summary>The point <paramref name="t"/> of the way from <paramref name="a"/> to <paramref name="b"/>.</summary>
    public static Vector3d Lerp(Vector3d a, Vector3d b, double t) => new(
        a.X + ((b.X - a.X) * t),
        a.Y + ((b.Y - a.Y) * t),
        a.Z + ((b.Z - a.Z) * t));

    /// <summary>
    /// The point of the segment from <paramref name="start"/> to <paramref name="end"/> nearest
    /// <paramref name="point"/>; a segment of zero length gives its start.
    /// </summary>
    public static Vector3d ClosestOnSegment(Vector3d point, Vector3d start, Vector3d end)
    {
        var along = end - start;
        var lengthSquared = along.LengthSquared;
        if (lengthSquared <= 0d)
        {
            return start;
        }

        var t = Math.Clamp(Dot(point - start, along) / lengthSquared, 0d, 1d);
        return start + (along * t);
    }

    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static Vector3d operator -(Vector3d v) => new(-v.X, -v.Y, -v.Z);

    public static Vector3d operator *(Vector3d v, double s) => new(v.X * s, v.Y * s, v.Z * s);

    public static Vector3d operator *(double s, Vector3d v) => new(v.X * s, v.Y * s, v.Z * s);

    public static Vector3d operator /(Vector3d v, double s) => new(v.X / s, v.Y / s, v.Z / s);

    public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);

    public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);

    /// <summary>Widens a float vector; exact.</summary>
    public static implicit operator Vector3d(Vector3f v) => new(v.X, v.Y, v.Z);

    /// <summary>Narrows to float, rounding each component.</summary>
    public static explicit operator Vector3f(Vector3d v) => new((float)v.X, (float)v.Y, (float)v.Z);

    public bool Equals(Vector3d other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);

    public override bool Equals(object? obj) => obj is Vector3d other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(X, Y, Z);

    public override string ToString() => FormattableString.Invariant($"({X}, {Y}, {Z})");
}
