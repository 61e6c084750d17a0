/*
 * Holds the math for cutscene cameras: a lookup from filter names to ids, cubic interpolation of
 * one keyed scalar, moving a camera position and 3x3 frame into a link target's placement,
 * building a look-at frame, and a 3x3 matrix product used for shake. Frames are nine-float arrays
 * indexed row by row as r*3+k. No method shares state; the only shared data is the constant filter
 * table. All arithmetic runs through X87Single, and sums keep a fixed operand order because
 * reordering floating-point terms can change the rounded result.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Flow;

/// <summary>Native constants and helpers used by cutscene camera leaf code.</summary>
public static class Igi2CutsceneCameras
{
    /// <summary>
    /// Filter ids returned by FilterId; the NONE name and every unknown name map to 0.
    /// </summary>
    public const int LineFilter = 1, BandFilter = 2, BandUpdateFilter = 3, HandiCamFilter = 4;
    public const float ShakeTurn = 0.5340708f, ShakeStep = 4096f;
    /// <summary>
    /// Keys compare ordinally, so the match is case-sensitive: "camerafilter_type_line" gives 0,
    /// not LineFilter.
    /// </summary>
    private static readonly Dictionary<string, int> Filters = new(StringComparer.Ordinal)
    {
        ["CAMERAFILTER_TYPE_NONE"] = 0, ["CAMERAFILTER_TYPE_LINE"] = LineFilter,
        ["CAMERAFILTER_TYPE_BAND"] = BandFilter, ["CAMERAFILTER_TYPE_BAND_UPDATE"] = BandUpdateFilter,
        ["CAMERAFILTER_TYPE_HANDICAM"] = HandiCamFilter
    };
    /// <summary>
    /// Only surrounding whitespace is trimmed; a null name becomes the empty key, which misses and
    /// yields 0.
    /// </summary>
    public static int FilterId(string name) => Filters.TryGetValue(name?.Trim() ?? string.Empty, out var id) ? id : 0;

    /// <summary>
    /// Cubic Hermite curve between keys (t1,v1) and (t2,v2), with the neighbours v0 and v3 shaping
    /// the tangents. Example: values 0,0,1,1 at times 0,1,2,3 and t=1.5 give m1=m2=0.5, a=-1,
    /// b=1.5, u=0.5, and the result is 0.5.
    /// </summary>
    public static X87Single InterpolateScalar(double v0, double v1, double v2, double v3,
        double t0, double t1, double t2, double t3, double t)
    {
        // p is the tangent at v2, half the span v3-v1; it is rescaled into m2 below.
        double p = (((X87Single)v3 - (X87Single)v1) * (X87Single)0.5).Value, m1 = 0;
        var d01 = (X87Single)t2 - (X87Single)t0;
        // m1 is the tangent at v1, scaled by 2(t1-t0)/(t2-t0). It stays 0 when t2 equals t0, so
        // repeated key times avoid dividing by zero.
        if (d01.Value != 0.0) { var n = (X87Single)t1 - (X87Single)t0; m1 = ((n + n) / d01 * (((X87Single)v2 - (X87Single)v0) * (X87Single)0.5)).Value; }
        X87Single m2 = (X87Single)0.0, d12 = (X87Single)t3 - (X87Single)t1;
        if (d12.Value != 0.0) { var n = (X87Single)t2 - (X87Single)t1; m2 = (n + n) / d12 * (X87Single)p; }
        double a = ((X87Single)v1 + (X87Single)v1 - ((X87Single)v2 + (X87Single)v2) + m2 + (X87Single)m1).Value;
        double b = ((X87Single)v2 * (X87Single)3.0 - (X87Single)v1 * (X87Single)3.0 - ((X87Single)m1 + (X87Single)m1) - m2).Value;
        // When t1 equals t2, u stays 0 and the method returns v1.
        X87Single u = (X87Single)0.0; var den = ((X87Single)t2 - (X87Single)t1).Value;
        if (den != 0.0) u = ((X87Single)t - (X87Single)t1) / (X87Single)den;
        var u2 = u * u;
        // At u=0 this returns v1, and at u=1 the terms add up to exactly v2.
        return (X87Single)v1 + ((u2 * u * (X87Single)a) + ((X87Single)b * u2) + (u * (X87Single)m1));
    }

    /// <summary>Moves a position and frame from the linked frame into the link target's current placement.</summary>
    public static void TransformRelativeToLink(ref Vector3d position, float[] frame, Vector3d linkedAt,
        IReadOnlyList<float> linkedFrame, IIgi2CameraTarget link)
    {
        // frame, linkedFrame and the link orientation are each read at indices 0..8, so each needs
        // at least nine entries.
        ArgumentNullException.ThrowIfNull(frame); ArgumentNullException.ThrowIfNull(linkedFrame); ArgumentNullException.ThrowIfNull(link);
        var g = linkedFrame; var q = link.CameraTargetOrientation; var center = link.CameraTargetPosition;
        double dx = position.X - linkedAt.X, dy = position.Y - linkedAt.Y, dz = position.Z - linkedAt.Z;
        // Multiplies the offset from linkedAt by the transpose of the linked frame, which gives
        // the offset in that frame's local axes.
        double vx = g[6] * dz + g[3] * dy + g[0] * dx, vy = g[7] * dz + g[1] * dx + g[4] * dy, vz = g[5] * dy + g[8] * dz + g[2] * dx;
        // Rotates the local offset by the target's current orientation. center plus this result
        // becomes the new position.
        double rx = q[1] * vy + q[0] * vx + q[2] * vz, ry = q[4] * vy + q[3] * vx + q[5] * vz, rz = q[7] * vy + q[6] * vx + q[8] * vz;
        position = new(((X87Single)center.X + (X87Single)rx).Value, ((X87Single)center.Y + (X87Single)ry).Value, ((X87Single)center.Z + (X87Single)rz).Value);
        // A scratch copy holds linkedFrame-transpose times frame, so frame is not overwritten
        // while it is still being read. The second loop then stores orientation times c into it.
        var c = new float[9];
        for (int r = 0; r < 3; ++r) for (int k = 0; k < 3; ++k)
            c[r * 3 + k] = ((X87Single)g[r] * (X87Single)frame[k] + (X87Single)g[6 + r] * (X87Single)frame[6 + k] + (X87Single)g[3 + r] * (X87Single)frame[3 + k]).F;
        for (int r = 0; r < 3; ++r) for (int k = 0; k < 3; ++k)
            frame[r * 3 + k] = ((X87Single)q[r * 3] * (X87Single)c[k] + (X87Single)q[r * 3 + 2] * (X87Single)c[6 + k] + (X87Single)q[r * 3 + 1] * (X87Single)c[3 + k]).F;
    }

    /// <summary>
    /// Returns a row-major frame: column 2 is the unit direction toward target, column 0 is that
    /// direction crossed with +Z, and column 1 is the direction crossed with column 0.
    /// </summary>
    public static float[] FollowTarget(Vector3d from, Vector3d target)
    {
        var tx = (X87Single)target.X - (X87Single)from.X; float ty = ((X87Single)target.Y - (X87Single)from.Y).F, tz = ((X87Single)target.Z - (X87Single)from.Z).F;
        X87Single n;
        // When from equals target, the direction falls back to +X.
        if (tx.Value == 0.0 && ty == 0.0f && tz == 0.0f) tx = (X87Single)1f;
        else { n = (X87Single)1.0 / X87Single.Sqrt(tx * tx + (X87Single)ty * (X87Single)ty + (X87Single)tz * (X87Single)tz); tx *= n; ty = ((X87Single)ty * n).F; tz = ((X87Single)tz * n).F; }
        X87Single oz = (X87Single)tz * (X87Single)0.0f;
        // Example: from the origin toward (0,2,0), the direction is (0,1,0), column 0 is (1,0,0)
        // and column 1 is (0,0,-1). A straight vertical direction makes columns 0 and 1 zero.
        float x = ((X87Single)ty - oz).F, y = (-(tx - oz)).F, z = ((X87Single)0.0f * tx - (X87Single)ty * (X87Single)0.0f).F;
        float X = ((X87Single)y * (X87Single)tz - (X87Single)z * (X87Single)ty).F;
        float Y = (-((X87Single)x * (X87Single)tz - (X87Single)z * tx)).F;
        float zz = ((X87Single)x * (X87Single)ty - (X87Single)y * tx).F;
        Unit(ref x, ref y, ref z); Unit(ref X, ref Y, ref zz);
        return new[] { x, -X, tx.F, y, -Y, ty, z, -zz, tz };
    }

    /// <summary>
    /// Row-major 3x3 product o times s: entry (row,column) is the sum over j of
    /// o[row,j]*s[j,column].
    /// </summary>
    public static float[] Shake(IReadOnlyList<float> o, IReadOnlyList<float> s)
    {
        ArgumentNullException.ThrowIfNull(o); ArgumentNullException.ThrowIfNull(s);
        // The third column of the lower rows sums its terms in a different order. Keep both orders.
        var r = new float[9];
        for (int row = 0; row < 3; ++row) for (int column = 0; column < 3; ++column)
        {
            var a = (X87Single)o[3 * row + 2] * (X87Single)s[6 + column]; var b = (X87Single)o[3 * row + 1] * (X87Single)s[3 + column];
            var c = (X87Single)o[3 * row] * (X87Single)s[column]; r[3 * row + column] = row > 0 && column == 2 ? (c + a + b).F : (a + b + c).F;
        }
        return r;
    }
    private static void Unit(ref float x, ref float y, ref float z)
    {
        // A zero vector is left unchanged instead of being divided by a zero length.
        if (x == 0.0f && y == 0.0f && z == 0.0f) return;
        var n = (X87Single)1.0 / X87Single.Sqrt((X87Single)x * (X87Single)x + (X87Single)y * (X87Single)y + (X87Single)z * (X87Single)z);
        x = ((X87Single)x * n).F; y = ((X87Single)y * n).F; z = ((X87Single)z * n).F;
    }
}
