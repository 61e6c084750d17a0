/*
 * Holds the numeric helpers behind cutscene camera frames: shot interpolation, look-at and
 * camera-form orientation, per-tick shake noise and band-filter detection.
 */
using System;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

internal static class CutsceneCameraMath
{
    /// <summary>
    /// Transposes the orientation and negates its middle row to give the orientation in camera
    /// form.
    /// </summary>
    internal static Matrix3f ToCameraOrientation(Matrix3f orientation) { var transposed = orientation.Transposed(); return Matrix3f.FromRows(transposed.Row1, -transposed.Row2, transposed.Row3); }
    /// <summary>
    /// Columns are right, up and forward. Right is the horizontal perpendicular of forward; looking
    /// straight up or down makes it zero, so unit X is used instead, and coincident points give
    /// identity.
    /// </summary>
    internal static Matrix3f LookAt(Vector3d from, Vector3d to) { var delta = to - from; double length = delta.Length; if (length <= double.Epsilon) return Matrix3f.Identity; var forward = new Vector3f((float)(delta.X / length), (float)(delta.Y / length), (float)(delta.Z / length)); var right = new Vector3f(forward.Y, -forward.X, 0); float horizontal = MathF.Sqrt(right.X * right.X + right.Y * right.Y); right = horizontal > 0 ? right * (1 / horizontal) : Vector3f.UnitX; var up = -Vector3f.Cross(right, forward); return new(right.X, up.X, forward.X, right.Y, up.Y, forward.Y, right.Z, up.Z, forward.Z); }
    // Real cutscene scripts occasionally retain repeated zero animation-time keys.  Such
    // degenerate Hermite intervals contribute no motion, so avoid propagating NaNs into
    // every later frame and keep the nearest authored camera matrix.
    internal static double Hermite(double time, double t0, double t1, double t2, double t3, double v0, double v1, double v2, double v3)
    { double m1 = t2 == t0 ? 0 : 2 * (t2 - t1) / (t2 - t0) * ((v2 - v0) * .5), m2 = t3 == t1 ? 0 : 2 * (t2 - t1) / (t3 - t1) * ((v3 - v1) * .5), u = t2 == t1 ? 0 : (time - t1) / (t2 - t1); double a = 2 * v1 - 2 * v2 + m2 + m1, b = 3 * v2 - 3 * v1 - 2 * m1 - m2; return v1 + u * u * u * a + u * u * b + u * m1; }
    /// <summary>
    /// A linear congruential step advances the caller's seed, and its top 24 bits map onto -0.5
    /// through 0.5.
    /// </summary>
    internal static float Noise(ref uint value) { value = value * 1664525 + 1013904223; return (value >> 8) / 16777215f - .5f; }
    /// <summary>
    /// A case-insensitive substring test, so any filter name containing BAND matches.
    /// </summary>
    internal static bool IsBandFilter(string filter) => filter.Contains("BAND", StringComparison.OrdinalIgnoreCase);
}
