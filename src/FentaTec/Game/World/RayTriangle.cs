/*
 * Finds where a segment crosses a triangle and computes a triangle's unit normal; the two methods
 * share no state.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// Tests a ray against one triangle using the standard Möller–Trumbore
/// intersection algorithm.
/// </summary>
public static class RayTriangle
{
    public const double ParallelEpsilon = 1e-9;

    public static bool Intersect(
        Vector3d origin,
        Vector3d direction,
        Vector3d a,
        Vector3d b,
        Vector3d c,
        out double distance)
    {
        distance = 0;

        var edgeAb = new Vector3d(b.X - a.X, b.Y - a.Y, b.Z - a.Z);
        var edgeAc = new Vector3d(c.X - a.X, c.Y - a.Y, c.Z - a.Z);
        var p = Vector3d.Cross(direction, edgeAc);
        var determinant = Vector3d.Dot(edgeAb, p);

        // Near zero, the direction lies in the triangle's plane or the triangle is degenerate, so
        // report a miss rather than divide by it.
        if (Math.Abs(determinant) < ParallelEpsilon)
            return false;

        var inverseDeterminant = 1.0 / determinant;
        var toOrigin = new Vector3d(origin.X - a.X, origin.Y - a.Y, origin.Z - a.Z);
        var u = Vector3d.Dot(toOrigin, p) * inverseDeterminant;

        if (u < 0 || u > 1)
            return false;

        var q = Vector3d.Cross(toOrigin, edgeAb);
        var v = Vector3d.Dot(direction, q) * inverseDeterminant;

        if (v < 0 || u + v > 1)
            return false;

        distance = Vector3d.Dot(edgeAc, q) * inverseDeterminant;

        // Distance is measured in multiples of direction, so only hits from origin up to but not
        // including origin + direction count; e.g. direction (0,0,10) crossing the triangle 4
        // units out gives 0.4.
        return distance >= 0 && distance < 1;
    }

    public static Vector3d Normal(Vector3d a, Vector3d b, Vector3d c)
    {
        var ab = new Vector3d(b.X - a.X, b.Y - a.Y, b.Z - a.Z);
        var ac = new Vector3d(c.X - a.X, c.Y - a.Y, c.Z - a.Z);
        var normal = Vector3d.Cross(ab, ac);
        var length = Math.Sqrt(Vector3d.Dot(normal, normal));
        // Degenerate triangles return the zero vector; the side the normal points to follows the
        // a→b→c winding.
        return length > 0 ? new Vector3d(normal.X / length, normal.Y / length, normal.Z / length) : default;
    }
}
