using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// Finds back-to-back coincident triangle pairs (same plane, opposed normals,
/// overlapping in projection) and moves them to the end of their mesh subset.
/// </summary>
public static class CoincidentSkins
{
    /// <summary>
    /// Dot product of two unit normals at or below this counts as opposed; -0.999 allows roughly
    /// 2.5 degrees of deviation from exactly 180.
    /// </summary>
    private const float OppositeDot = -0.999f;

    /// <summary>
    /// Reorders <paramref name="indices"/> so the coincident skins are LAST within each
    /// subset and records their index count in <c>SkinIndexCount</c>. The vertex stream is never
    /// duplicated or modified; only the index order changes.
    /// </summary>
    public static MeshSubset[] Partition(Vertex3D[] vertices, ushort[] indices, IReadOnlyList<MeshSubset> subsets, float planeTolerance)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        ArgumentNullException.ThrowIfNull(indices);
        ArgumentNullException.ThrowIfNull(subsets);

        // Flags are indexed by global triangle number, so each subset's slice reads
        // coincident[IndexOffset / 3 ...].
        bool[] coincident = Find(vertices, indices, planeTolerance);

        var result = new MeshSubset[subsets.Count];
        for (int s = 0; s < subsets.Count; s++)
        {
            MeshSubset subset = subsets[s];
            // Offsets and counts are taken as multiples of 3; any remainder indices are ignored.
            int firstTriangle = subset.IndexOffset / 3;
            int triangleCount = subset.IndexCount / 3;

            var normal = new List<int>(triangleCount);
            var skin = new List<int>();
            // Normal and skin triangles keep their relative order, so the partition is stable.
            for (int t = firstTriangle; t < firstTriangle + triangleCount; t++)
                (coincident[t] ? skin : normal).Add(t);

            if (skin.Count > 0)
            {
                // Reorder the indices of this subset: normal triangles first, then
                // the coincident skins LAST. Only the index splices below change;
                // the vertex stream is untouched.
                var reordered = new ushort[triangleCount * 3];
                // The buffer holds only this subset's triangles, so writing it back at IndexOffset
                // leaves other subsets alone.
                int cursor = 0;
                foreach (int triangle in normal.Concat(skin))
                {
                    reordered[cursor++] = indices[triangle * 3];
                    reordered[cursor++] = indices[triangle * 3 + 1];
                    reordered[cursor++] = indices[triangle * 3 + 2];
                }
                // Indices are modified in place; the caller's array is the output.
                Array.Copy(reordered, 0, indices, subset.IndexOffset, reordered.Length);
            }

            // SkinIndexCount is the TRAILING index count of this subset: 3·skin.Count.
            result[s] = subset with { SkinIndexCount = skin.Count * 3 };
        }
        return result;
    }

    /// <summary>Marks which triangles belong to a coincident pair.</summary>
    public static bool[] Find(Vertex3D[] vertices, ushort[] indices, float planeTolerance)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        ArgumentNullException.ThrowIfNull(indices);

        int triangleCount = indices.Length / 3;
        var marked = new bool[triangleCount];
        var planes = new Plane[triangleCount];
        var buckets = new Dictionary<long, List<int>>();
        // Floors the tolerance at 1e-7 so a zero or negative value never divides by zero when
        // bucketing.
        float tolerance = MathF.Max(planeTolerance, 1e-7f);

        for (int triangle = 0; triangle < triangleCount; triangle++)
        {
            Vector3f a = vertices[indices[triangle * 3]].Position;
            Vector3f b = vertices[indices[triangle * 3 + 1]].Position;
            Vector3f c = vertices[indices[triangle * 3 + 2]].Position;
            Vector3f raw = Vector3f.Cross(b - a, c - a);
            float length = raw.Length;
            // Degenerate or NaN triangles get an invalid plane and no bucket, and are never
            // marked. The negated test also rejects NaN lengths.
            if (!(length > 1e-12f)) { planes[triangle] = default; continue; }

            // The two planes of a pair carry OPPOSITE normals. Canonicalise so a
            // flipped normal still lands in the same bucket; the triangle's own
            // normal and offset are what the pair test uses.
            Vector3f normal = raw / length;
            // Flipping by the sign of the dominant component gives both faces of a pair the same
            // canonical offset. For example, normals (0,0,1) and (0,0,-1) at z = 5 give offsets 5
            // and -5, and both canonical values are 5.
            float sign = Dominant(normal) < 0f ? -1f : 1f;
            float offset = Vector3f.Dot(normal, a);
            // Only the bucket key uses the canonical value; the pair test uses the signed Offset.
            float canonical = Vector3f.Dot(normal, a) * sign;
            planes[triangle] = new Plane(normal, offset, canonical, true);

            // Coincidental detection is over canonical offset only; the test below
            // additionally demands the opposed-normal signature, so two unrelated
            // walls that merely share a plane are not confused.
            long key = (long)MathF.Round(canonical / tolerance);
            if (!buckets.TryGetValue(key, out List<int>? bucket)) buckets[key] = bucket = [];
            bucket.Add(triangle);
        }

        for (int i = 0; i < triangleCount; i++)
        {
            if (!planes[i].Valid) continue;
            // The key is recomputed exactly as when inserting, so each triangle finds its own
            // bucket among the three scanned.
            long key = (long)MathF.Round(planes[i].Canonical / tolerance);
            for (long dk = key - 1; dk <= key + 1; dk++)
            {
                if (!buckets.TryGetValue(dk, out List<int>? bucket)) continue;
                foreach (int j in bucket)
                {
                    // Each unordered pair is tested once, from its lower index.
                    if (j <= i) continue;
                    // A pair whose members are both already marked cannot change the result.
                    if (marked[i] && marked[j]) continue;
                    Plane pi = planes[i], pj = planes[j];
                    // Strictly opposed normals: a coincident pair is 180 degrees apart.
                    if (Vector3f.Dot(pi.Normal, pj.Normal) > OppositeDot) continue;
                    // Opposed normals negate each other's offset, so a shared plane gives offsets
                    // summing to about zero. For example, 5 + (-5) = 0.
                    if (MathF.Abs(pi.Offset + pj.Offset) > tolerance) continue;
                    if (!Overlap(vertices, indices, i, j, pi.Normal)) continue;
                    // A triangle may pair with several others; the flag records membership only.
                    marked[i] = marked[j] = true;
                }
            }
        }

        return marked;
    }

    /// <summary>
    /// Coarse axis for the canonical plane: dominant axis of the normal.
    /// </summary>
    private static float Dominant(Vector3f n)
    {
        float ax = MathF.Abs(n.X), ay = MathF.Abs(n.Y), az = MathF.Abs(n.Z);
        // Ties prefer X and then Y, matching the order that Flatten drops axes.
        return ax >= ay && ax >= az ? n.X : ay >= az ? n.Y : n.Z;
    }

    /// <summary>Do two triangles in one plane overlap in their projection?</summary>
    private static bool Overlap(Vertex3D[] vertices, ushort[] indices, int t, int u, Vector3f normal)
    {
        // Drop the dominant normal axis; project onto the remaining plane.
        Span<(float X, float Y)> ta = stackalloc (float, float)[3];
        Span<(float X, float Y)> tb = stackalloc (float, float)[3];
        // Flatten drops the axis of largest normal magnitude, so the projection keeps the most
        // area and does not collapse the triangle to a line.
        float ax = MathF.Abs(normal.X), ay = MathF.Abs(normal.Y), az = MathF.Abs(normal.Z);
        for (int k = 0; k < 3; k++)
        {
            ta[k] = Flatten(vertices[indices[t * 3 + k]].Position, ax, ay, az);
            tb[k] = Flatten(vertices[indices[u * 3 + k]].Position, ax, ay, az);
        }
        // Centroid-inside checks catch identical or fully contained triangles, which produce no
        // proper edge crossings.
        if (Inside(Middle(ta), tb) || Inside(Middle(tb), ta)) return true;
        for (int i = 0; i < 3; i++)
        {
            if (Inside(ta[i], tb) || Inside(tb[i], ta)) return true;
            for (int e = 0; e < 3; e++)
                if (SegmentsCross(ta[i], ta[(i + 1) % 3], tb[e], tb[(e + 1) % 3])) return true;
        }
        return false;
    }

    private static (float X, float Y) Flatten(Vector3f p, float ax, float ay, float az)
        => az >= ax && az >= ay ? (p.X, p.Y) : ay >= ax ? (p.X, p.Z) : (p.Y, p.Z);

    private static (float X, float Y) Middle(ReadOnlySpan<(float X, float Y)> t)
        => ((t[0].X + t[1].X + t[2].X) / 3f, (t[0].Y + t[1].Y + t[2].Y) / 3f);

    /// <summary>Is the planar point inside the triangle (either winding)?</summary>
    private static bool Inside((float X, float Y) p, ReadOnlySpan<(float X, float Y)> t)
    {
        float d1 = Side(t[0], t[1], p);
        float d2 = Side(t[1], t[2], p);
        float d3 = Side(t[2], t[0], p);
        // The margin scales with twice the triangle's area, so points on or near an edge count as
        // outside. Triangles that merely share an edge therefore do not overlap.
        float span = MathF.Abs(Side(t[0], t[1], t[2])) * 1e-4f;
        return (d1 > span && d2 > span && d3 > span) || (d1 < -span && d2 < -span && d3 < -span);
    }

    private static bool SegmentsCross((float X, float Y) a, (float X, float Y) b, (float X, float Y) c, (float X, float Y) d)
    {
        float d1 = Side(c, d, a), d2 = Side(c, d, b);
        float d3 = Side(a, b, c), d4 = Side(a, b, d);
        // Strict signs only: touching or collinear segments do not count as crossing.
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    private static float Side((float X, float Y) a, (float X, float Y) b, (float X, float Y) p)
        => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);

    // Plane of one triangle: unit normal, offset and sign-canonical offset.
    private readonly record struct Plane(Vector3f Normal, float Offset, float Canonical, bool Valid);
}
