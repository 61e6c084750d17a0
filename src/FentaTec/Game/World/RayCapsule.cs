/*
 * Casts a segment against a capsule: a cylinder of the given radius around the axis from axisA to
 * axisB, capped by spheres at both ends. Intersect moves the segment into a frame whose Z runs
 * along the axis, then tests the side and both end spheres. A local Consider keeps the earliest
 * hit, and SolveSphere supplies the end-sphere roots.
 */
using System;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>Retail movement-blend body hit; shares the axis segment of a standing capsule.</summary>
public static class RayCapsule
{
    /// <summary>
    /// The returned distance is the fraction of direction travelled, in [0, 1), not a length. For
    /// axis (0,0,0)–(0,0,10), radius 1, origin (−5,0,5) and direction (10,0,0), the side gives
    /// roots 0.4 and 0.6, so the result is 0.4 with normal (−1,0,0).
    /// </summary>
    public static bool Intersect(
        Vector3d origin, Vector3d direction,
        Vector3d axisA, Vector3d axisB, double radius,
        out double distance, out Vector3d normal)
    {
        distance = 0.0;
        normal = default;
        Vector3d axis = new(axisB.X - axisA.X, axisB.Y - axisA.Y, axisB.Z - axisA.Z);
        double length = Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y + axis.Z * axis.Z);
        if (length <= 0.0 || radius <= 0.0) return false;
        Vector3d z = new(axis.X / length, axis.Y / length, axis.Z / length);
        // A reference nearly parallel to the axis would make the cross product vanish, so a near-Z
        // axis uses +X instead.
        Vector3d reference = Math.Abs(z.Z) < 0.99 ? new(0.0, 0.0, 1.0) : new(1.0, 0.0, 0.0);
        Vector3d x = Vector3d.Cross(z, reference);
        double xl = Math.Sqrt(x.X * x.X + x.Y * x.Y + x.Z * x.Z);
        if (xl <= 0.0) return false;
        x = new(x.X / xl, x.Y / xl, x.Z / xl);
        Vector3d y = Vector3d.Cross(z, x);
        Vector3d delta = origin - axisA;
        double ox = Vector3d.Dot(delta, x), oy = Vector3d.Dot(delta, y), oz = Vector3d.Dot(delta, z);
        double dx = Vector3d.Dot(direction, x), dy = Vector3d.Dot(direction, y), dz = Vector3d.Dot(direction, z);
        double best = double.MaxValue;
        Vector3d bestNormal = default;
        void Consider(double at, double px, double py, double pz)
        {
            // Roots behind the origin, at or past the segment end, or not earlier than the current
            // best are dropped, so the earliest root wins whichever part offers it.
            if (at < 0.0 || at >= 1.0 || at >= best) return;
            double zc = Math.Clamp(pz, 0.0, length);
            double sideDistance = Math.Sqrt(px * px + py * py + (pz - zc) * (pz - zc));
            // A hit lying exactly on the axis has no direction to take a normal from, so it is
            // dropped.
            if (sideDistance <= 0.0) return;
            best = at;
            bestNormal = new(
                px / sideDistance * x.X + py / sideDistance * y.X + (pz - zc) / sideDistance * z.X,
                px / sideDistance * x.Y + py / sideDistance * y.Y + (pz - zc) / sideDistance * z.Y,
                px / sideDistance * x.Z + py / sideDistance * y.Z + (pz - zc) / sideDistance * z.Z);
        }

        // A direction almost parallel to the axis cannot cross the side, so only the end spheres
        // are tried. Both side roots are offered so that a start inside the cylinder still reports
        // where it leaves.
        double a = dx * dx + dy * dy;
        if (a > 1e-12)
        {
            double b = 2.0 * (ox * dx + oy * dy), c = ox * ox + oy * oy - radius * radius;
            double q = b * b - 4.0 * a * c;
            if (q >= 0.0)
            {
                double root = Math.Sqrt(q);
                double at = (-b - root) / (2.0 * a), other = (-b + root) / (2.0 * a);
                double zAt = oz + dz * at, zOther = oz + dz * other;
                if (zAt >= 0.0 && zAt <= length) Consider(at, ox + dx * at, oy + dy * at, zAt);
                if (zOther >= 0.0 && zOther <= length) Consider(other, ox + dx * other, oy + dy * other, zOther);
            }
        }

        if (!SolveSphere(ox, oy, oz, dx, dy, dz, radius, out double endA, out _)) endA = double.MaxValue;
        // An end-sphere root only counts on that sphere's outer half, at or before axisA's end or
        // at or beyond axisB's, because the rest lies inside the cylinder.
        if (endA < best && oz + dz * endA <= 0.0) Consider(endA, ox + dx * endA, oy + dy * endA, oz + dz * endA);
        if (!SolveSphere(ox, oy, oz - length, dx, dy, dz, radius, out double endB, out _)) endB = double.MaxValue;
        if (endB < best && oz + dz * endB >= length) Consider(endB, ox + dx * endB, oy + dy * endB, oz + dz * endB);

        if (best < double.MaxValue)
        {
            distance = best;
            normal = bestNormal;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the nearest non-negative root against a sphere centred on the offset origin, or the
    /// far root when the start is inside. It returns false for a zero direction, no real root, or
    /// both roots behind.
    /// </summary>
    static bool SolveSphere(double ox, double oy, double oz, double dx, double dy, double dz,
        double radius, out double distance, out double branch)
    {
        distance = 0.0; branch = 0.0;
        double a = dx * dx + dy * dy + dz * dz;
        if (a <= 1e-12) return false;
        double b = 2.0 * (ox * dx + oy * dy + oz * dz);
        double c = ox * ox + oy * oy + oz * oz - radius * radius;
        double q = b * b - 4.0 * a * c;
        if (q < 0.0) return false;
        double root = Math.Sqrt(q);
        double near = (-b - root) / (2.0 * a), far = (-b + root) / (2.0 * a);
        if (near >= 0.0) { distance = near; branch = far; return true; }
        if (far >= 0.0) { distance = far; branch = near; return true; }
        return false;
    }
}
