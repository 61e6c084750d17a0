using FentaTec.Core.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// Rasterises a draw record's triangles into a <see cref="LightmapTarget"/> at their lightmap
/// UVs (<see cref="MefVertex.LightmapU"/>, <see cref="MefVertex.LightmapV"/>). It stores each
/// covered texel's world position and normal.
///
/// One model unit is 1/4096 of a world metre. The placement's position is already in metres.
/// </summary>
internal static class LightmapRasteriser
{
    /// <summary>
    /// Rasterises one record's triangles, taking three indices per triangle.
    /// </summary>
    internal static void RasteriseRecord(WorldPlacement placement, ReadOnlySpan<MefVertex> vertices,
                                         MefDrawRecord record, LightmapTarget target)
    {
        var indices = record.Indices.Span;
        // A trailing one or two indices that do not make a full triangle are ignored.
        for (int t = 0; t + 2 < indices.Length; t += 3)
        {
            var a = ResolveVertex(vertices, record, indices[t]);
            var b = ResolveVertex(vertices, record, indices[t + 1]);
            var c = ResolveVertex(vertices, record, indices[t + 2]);
            RasteriseTriangle(placement, a, b, c, target);
        }
    }

    /// <summary>
    /// Resolves a 16-bit index. The index is read relative to the record's base vertex when
    /// the record's indices are relative.
    /// </summary>
    internal static MefVertex ResolveVertex(ReadOnlySpan<MefVertex> vertices, MefDrawRecord record, ushort index)
    {
        // Relative indices are offset by the base vertex, so the same 16-bit index can reach
        // vertices past 65535.
        int absolute = record.IndicesAreRelative ? record.BaseVertex + index : index;
        return vertices[absolute];
    }

    private static void RasteriseTriangle(WorldPlacement placement, MefVertex a, MefVertex b, MefVertex c,
                                          LightmapTarget target)
    {
        // work in texel space
        float ax = a.LightmapU * target.Width, ay = a.LightmapV * target.Height;
        float bx = b.LightmapU * target.Width, by = b.LightmapV * target.Height;
        float cx = c.LightmapU * target.Width, cy = c.LightmapV * target.Height;

        // The determinant is twice the triangle's signed UV area in texels. Its sign, carried
        // through the inverse, keeps the weights positive for either winding.
        float determinant = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
        if (MathF.Abs(determinant) < 1e-8f) return;      // degenerate in UV space
        float inverseDeterminant = 1f / determinant;

        // The box is floored and ceiled, then clamped to the chart, so UVs outside 0 to 1 are cut
        // off rather than wrapped.
        int minX = Math.Clamp((int)MathF.Floor(MathF.Min(ax, MathF.Min(bx, cx))), 0, target.Width - 1);
        int maxX = Math.Clamp((int)MathF.Ceiling(MathF.Max(ax, MathF.Max(bx, cx))), 0, target.Width - 1);
        int minY = Math.Clamp((int)MathF.Floor(MathF.Min(ay, MathF.Min(by, cy))), 0, target.Height - 1);
        int maxY = Math.Clamp((int)MathF.Ceiling(MathF.Max(ay, MathF.Max(by, cy))), 0, target.Height - 1);

        var posA = ToWorldMetres(placement, a.Position);
        var posB = ToWorldMetres(placement, b.Position);
        var posC = ToWorldMetres(placement, c.Position);
        var nA = ToWorldNormal(placement, a.Normal);
        var nB = ToWorldNormal(placement, b.Normal);
        var nC = ToWorldNormal(placement, c.Normal);

        // The tolerance lets a texel centre just outside an edge count as covered. A texel claimed
        // by two triangles keeps whichever was rasterised last.
        const float epsilon = -1e-3f;
        for (int y = minY; y <= maxY; y++)
            for (int x = minX; x <= maxX; x++)
            {
                // Coverage is tested at the texel centre, half a texel in from its corner.
                float px = x + 0.5f, py = y + 0.5f;
                // barycentric weights, with a small tolerance so a texel centre lying on a shared
                // edge is covered by both triangles
                float w0 = ((bx - px) * (cy - py) - (by - py) * (cx - px)) * inverseDeterminant;
                float w1 = ((cx - px) * (ay - py) - (cy - py) * (ax - px)) * inverseDeterminant;
                float w2 = 1f - w0 - w1;
                if (w0 < epsilon || w1 < epsilon || w2 < epsilon) continue;

                var worldPosition = new Vector3d(
                    posA.X * w0 + posB.X * w1 + posC.X * w2,
                    posA.Y * w0 + posB.Y * w1 + posC.Y * w2,
                    posA.Z * w0 + posB.Z * w1 + posC.Z * w2);
                var worldNormal = new Vector3f(
                    nA.X * w0 + nB.X * w1 + nC.X * w2,
                    nA.Y * w0 + nB.Y * w1 + nC.Y * w2,
                    nA.Z * w0 + nB.Z * w1 + nC.Z * w2).NormalizedOr(Vector3f.UnitZ, 1e-8f);

                target.Texels[y * target.Width + x] = new LightmapTexel(worldPosition, worldNormal, IsCovered: true);
            }
    }

    // model-space units -> world metres: 1/4096 metre per unit, and the placement position is
    // already in metres. The result is in double precision.
    internal static Vector3d ToWorldMetres(WorldPlacement placement, Vector3f localUnits)
    {
        var p = placement.Orientation.Transform(localUnits);
        // For example, a local X of 8192 units with the placement at X = 10 gives 12 metres.
        return new Vector3d(p.X / 4096.0 + placement.Position.X,
                            p.Y / 4096.0 + placement.Position.Y,
                            p.Z / 4096.0 + placement.Position.Z);
    }

    // a normal is only rotated by the placement's orientation, then renormalised; it is
    // neither scaled nor translated
    private static Vector3f ToWorldNormal(WorldPlacement placement, Vector3f localNormal)
        => placement.Orientation.Transform(localNormal).NormalizedOr(Vector3f.UnitZ, 1e-8f);
}
