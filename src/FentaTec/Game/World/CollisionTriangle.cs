using System;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// One triangle of the packed map collision mesh.
/// </summary>
public readonly record struct CollisionTriangle(Vector3d A, Vector3d B, Vector3d C)
{
    /// <summary>Axis-aligned bounds test of the triangle against a box.</summary>
    public bool Overlaps(Vector3d min, Vector3d max) =>
        System.Math.Max(A.X, System.Math.Max(B.X, C.X)) >= min.X &&
        System.Math.Min(A.X, System.Math.Min(B.X, C.X)) <= max.X &&
        System.Math.Max(A.Y, System.Math.Max(B.Y, C.Y)) >= min.Y &&
        System.Math.Min(A.Y, System.Math.Min(B.Y, C.Y)) <= max.Y &&
        System.Math.Max(A.Z, System.Math.Max(B.Z, C.Z)) >= min.Z &&
        System.Math.Min(A.Z, System.Math.Min(B.Z, C.Z)) <= max.Z;

    /// <summary>Closest point on the triangle to an arbitrary point (Ericson).</summary>
    public Vector3d ClosestPoint(Vector3d point) => ClosestPoint(point, A, B, C);

    public static Vector3d ClosestPoint(Vector3d p, Vector3d a, Vector3d b, Vector3d c)
    {
        var ab = b - a;
        var ac = c - a;
        var ap = p - a;
        double d1 = Vector3d.Dot(ab, ap);
        double d2 = Vector3d.Dot(ac, ap);
        // These are the Voronoi-region tests in order: vertex A, vertex B, edge AB, vertex C, edge
        // AC, edge BC, and finally the face interior.
        if (d1 <= 0 && d2 <= 0) return a;
        var bp = p - b;
        double d3 = Vector3d.Dot(ab, bp);
        double d4 = Vector3d.Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3) return b;
        double vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
        var cp = p - c;
        double d5 = Vector3d.Dot(ab, cp);
        double d6 = Vector3d.Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6) return c;
        double vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
        double va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
            return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
        // Only reached when the point projects inside the face. The barycentric weights vb and vc
        // come from the sub-areas.
        double denom = 1.0 / (va + vb + vc);
        return a + ab * (vb * denom) + ac * (vc * denom);
    }

    /// <summary>
    /// Nearest pair of points between the segment and this (convex, planar)
    /// triangle: the closest point on the segment to the centroid, then
    /// alternating projections. Returns true when the segment crosses the
    /// triangle itself.
    /// </summary>
    public bool NearestToSegment(Vector3d from, Vector3d to, out Vector3d onSegment, out Vector3d onTriangle)
    {
        // A segment that crosses the plane inside the triangle touches it at
        // the crossing point.
        var normal = Vector3d.Cross(B - A, C - A);
        double df = Vector3d.Dot(from - A, normal);
        double dt = Vector3d.Dot(to - A, normal);
        // A strict sign change is required; an endpoint lying exactly on the plane falls through
        // to the iterative search.
        if (df < 0 && dt > 0 || df > 0 && dt < 0)
        {
            var cross = from + (to - from) * (df / (df - dt));
            // The crossing point counts as inside when the triangle's closest point is within 1e-3
            // units of it.
            if (Vector3d.DistanceSquared(ClosestPoint(cross), cross) < 1e-6)
            {
                onSegment = cross;
                onTriangle = cross;
                return true;
            }
        }

        // Starting from the centroid, four rounds of alternating projection give an approximation,
        // not an exact minimum.
        onSegment = Vector3d.ClosestOnSegment(from, to, (A + B + C) / 3.0);
        onTriangle = ClosestPoint(onSegment);
        for (int i = 0; i < 4; i++)
        {
            onSegment = Vector3d.ClosestOnSegment(from, to, onTriangle);
            onTriangle = ClosestPoint(onSegment);
        }
        return false;
    }
}
