/*
 * Stateless helpers for camera frames: axis conversion, look-at orientation, shot curve
 * interpolation, seeded shake noise and filter classification.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

internal static class CutsceneCameraMath
{
    internal static Matrix3f ToCameraOrientation(Matrix3f orientation)
    {
        var worldToCamera = orientation.Transposed();
        return Matrix3f.FromRows(worldToCamera.Row1, -worldToCamera.Row2, worldToCamera.Row3);
    }

    internal static Matrix3f LookAt(Vector3d from, Vector3d to)
    {
        Vector3d delta = to - from;
        double distance = delta.Length;
        if (distance <= double.Epsilon) return Matrix3f.Identity;
        var direction = new Vector3f((float)(delta.X / distance), (float)(delta.Y / distance), (float)(delta.Z / distance));
        var font = new Vector3f(direction.Y, -direction.X, 0);
        float length = MathF.Sqrt(font.X * font.X + font.Y * font.Y);
        // Looking straight up or down leaves no horizontal direction, so the side axis falls back
        // to UnitX.
        font = length > 0 ? font * (1 / length) : Vector3f.UnitX;
        var left = -Vector3f.Cross(font, direction);
        return new Matrix3f(font.X, left.X, direction.X, font.Y, left.Y, direction.Y, font.Z, left.Z, direction.Z);
    }

    internal static double Hermite(double time, double t0, double t1, double t2, double t3, double v0, double v1, double v2, double v3)
    {
        // Tangents are scaled by span ratios, and zero-length spans give a zero tangent. When t2
        // equals t1, x is 0 and v1 is returned.
        double m1 = t2 == t0 ? 0 : 2 * (t2 - t1) / (t2 - t0) * ((v2 - v0) / 2);
        double m2 = t3 == t1 ? 0 : 2 * (t2 - t1) / (t3 - t1) * ((v3 - v1) / 2);
        double x = t2 == t1 ? 0 : (time - t1) / (t2 - t1);
        double a = 2 * v1 - 2 * v2 + m2 + m1;
        double b = 3 * v2 - 3 * v1 - 2 * m1 - m2;
        return v1 + x * x * x * a + x * x * b + x * m1;
    }

    internal static float Noise(ref uint value)
    {
        // Linear congruential step: the top 24 bits, scaled to [0, 1] and reduced by 0.5, give
        // values in [-0.5, 0.5].
        value = value * 1664525u + 1013904223u;
        return (value >> 8) / 16777215f - 0.5f;
    }

    internal static bool IsBandFilter(string filter)
        => filter.Contains("BAND", StringComparison.OrdinalIgnoreCase);
}
