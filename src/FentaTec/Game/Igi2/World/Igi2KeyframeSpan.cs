/*
 * Time-keyed helpers: a search for the keyframes around a time, per-component linear interpolation
 * and an axis-angle rotation matrix, with arithmetic carried in X87Single and rounded to float
 * only at the end.
 */
namespace FentaTec.Game.Igi2.World;

using FentaTec.Core.Numerics;

/// <summary>Keyframe helpers.</summary>
internal static class Igi2KeyframeSpan
{
    /// <summary>Finds the keyframes bracketing <paramref name="time"/>; an exact hit returns that keyframe twice.</summary>
    public static (T? Current, T? Forward) Bracket<T>(IEnumerable<T> keyframes, Func<T, float> timeOf, float time)
        where T : class
    {
        // One pass keeps the latest key time below and the earliest above. For key times 2, 6 and
        // 10, a time of 7 gives (6, 10) and a time of 1 gives (null, 2). Among equal key times the
        // first seen is kept.
        T? current = null, forward = null;
        foreach (var keyframe in keyframes)
        {
            float keyTime = timeOf(keyframe);
            if (keyTime == time) { return (keyframe, keyframe); }
            if (keyTime < time && (current is null || keyTime > timeOf(current))) { current = keyframe; }
            if (keyTime > time && (forward is null || keyTime < timeOf(forward!))) { forward = keyframe; }
        }
        return (current, forward);
    }

    /// <summary>Component-wise linear interpolation, computed in x87 precision.</summary>
    public static Vector3f Lerp(Vector3f from, Vector3f to, X87Single t) =>
        new((((X87Single)to.X - from.X) * t + from.X).F,
            (((X87Single)to.Y - from.Y) * t + from.Y).F,
            (((X87Single)to.Z - from.Z) * t + from.Z).F);

    /// <summary>Rotation about an axis as a 3x3 matrix, each component rounded to float.</summary>
    public static float[] RotationAroundAxis(Vector3f axis, float radians)
    {
        // Builds a quaternion from half the angle and expands it. The axis is used as given, so it
        // should be unit length. For axis (0, 0, 1) and π/2 the rows come out about (0, -1, 0),
        // (1, 0, 0) and (0, 0, 1).
        X87Single half = (X87Single)radians * 0.5;
        X87Single sin = X87Single.Sin(half.F);
        X87Single x = sin * axis.X;
        X87Single y = sin * axis.Y;
        X87Single z = sin * axis.Z;
        X87Single w = X87Single.Cos(half.F);
        // Each product is doubled by adding it to itself, giving the 2xx, 2xy and similar terms of
        // the matrix.
        X87Single xx = x * x + x * x;
        X87Single xy = y * x + y * x;
        X87Single xz = z * x + z * x;
        X87Single xw = x * w + x * w;
        X87Single yy = y * y + y * y;
        X87Single yz = z * y + z * y;
        X87Single yw = y * w + y * w;
        X87Single zz = z * z + z * z;
        X87Single zw = w * z + w * z;
        X87Single one = (X87Single)1.0 - xx;
        return new[]
        {
            ((X87Single)1.0 - yy - zz).F, (xy - zw).F, (yw + xz).F,
            (zw + xy).F, (one - zz).F, (yz - xw).F,
            (xz - yw).F, (yz + xw).F, (one - yy).F,
        };
    }
}
