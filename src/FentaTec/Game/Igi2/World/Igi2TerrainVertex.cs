using System;
using System.Collections.Generic;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// The terrain surface the way it is drawn: the height and normal of the triangle
/// under a point, the material there and the baked light, all in the engine's x87
/// arithmetic so the sample agrees with what is on screen.
/// </summary>
public static class Igi2TerrainVertex
{
    /// <summary>Vertex light is a byte 0..255 the engine brings to 0..2: it divides by 127.5.</summary>
    private const float LightScale = 0.007843138f;
    /// <summary>The light where a tile has no lightmap.</summary>
    private const float White = 255f;
    /// <summary>
    /// Tiles are searched last to first; the first one holding the point is used, and tile 0 is the
    /// fallback even when the point lies outside it.
    /// </summary>
    public static bool TrySample(IReadOnlyList<Igi2TerrainTile> tiles, float x, float y, out Igi2TerrainSample sample)
    {
        ArgumentNullException.ThrowIfNull(tiles);
        sample = default;
        if (tiles.Count == 0) return false;

        // Back to front, so a detail raster laid over the base wins where it reaches.
        int i = tiles.Count - 1;
        Frame frame;
        // The loop always ends, because it stops at index 0 whatever Holds returns.
        while (true)
        {
            frame = new Frame(tiles[i]);
            if (i == 0 || frame.Holds(x, y)) break;
            i--;
        }

        Igi2TerrainTile tile = tiles[i];
        // The reciprocal is taken once so positions and slopes are scaled by multiplication, as
        // the engine does, rather than by division.
        X87Single du = (X87Single)1f / (X87Single)frame.TexelWidth;
        float dv = ((X87Single)1f / (X87Single)frame.TexelHeight).F;

        // The point in texels from the tile's lower corner, counted from texel centres ...
        float fx = (((X87Single)x - (X87Single)frame.CentreX + (X87Single)frame.HalfWidth) * du - (X87Single)0.5f).F;
        X87Single fy = ((X87Single)y - (X87Single)frame.CentreY + (X87Single)frame.HalfHeight) * (X87Single)dv - (X87Single)0.5f;

        // ... clamped rather than refused.
        if (fx < 0) fx = 0; else if (tile.Width - 1 < fx) fx = tile.Width - 1;
        // Clamping keeps x0 and y0 inside the rasters, so points past the edge take the edge
        // heights.
        if (fy.Value < 0) fy = (X87Single)0f; else if (tile.Height - 1 < fy.Value) fy = (X87Single)(float)(tile.Height - 1);

        int x0 = X87Single.ToInt32((X87Single)fx), y0 = X87Single.ToInt32(fy);
        // On the last row or column x1 or y1 equals x0 or y0, which gives a zero slope across that
        // edge.
        int x1 = Math.Min(tile.Width - 1, x0 + 1), y1 = Math.Min(tile.Height - 1, y0 + 1);
        float fu = ((X87Single)fx - (X87Single)(float)x0).F, fv = (fy - (X87Single)(float)y0).F;

        // Heights at the four corners of the texel, and the one of its two triangles
        // the point is in.
        float h00 = tile.Heights.GetHeight(x0, y0), h10 = tile.Heights.GetHeight(x1, y0);
        float h01 = tile.Heights.GetHeight(x0, y1), h11 = tile.Heights.GetHeight(x1, y1);
        float f7 = ((X87Single)1f - (X87Single)fu).F;
        float height;
        X87Single nx, ny;
        // The diagonal runs from (x1, y0) to (x0, y1): where fu + fv is above 1 the point is in
        // the upper triangle anchored at h11, otherwise in the lower one anchored at h00.
        if (!(f7 >= fv))
        {
            float d11 = ((X87Single)h10 - (X87Single)h11).F;
            X87Single d01 = (X87Single)h01 - (X87Single)h11;
            height = (((X87Single)1f - (X87Single)fv) * (X87Single)d11 + d01 * (X87Single)f7 + (X87Single)h11).F;
            // In this triangle the differences already run against the axes, so they are not
            // negated as they are in the lower triangle.
            nx = d01 * du; ny = (X87Single)d11 * (X87Single)dv;
        }
        else
        {
            float d00 = ((X87Single)h01 - (X87Single)h00).F;
            X87Single d10 = (X87Single)h10 - (X87Single)h00;
            height = ((X87Single)fu * d10 + (X87Single)d00 * (X87Single)fv + (X87Single)h00).F;
            nx = -(d10 * du); ny = -((X87Single)d00 * (X87Single)dv);
        }
        // Normalising (nx, ny, 1) keeps z positive, so the normal always points up; flat ground
        // gives (0, 0, 1).
        X87Single inv = (X87Single)1d / X87Single.Sqrt(nx * nx + ny * ny + (X87Single)1d);
        Vector3f normal = new Vector3f((nx * inv).F, ((X87Single)ny.F * inv).F, inv.F);

        // Which corner is nearest: 0 is (x0, y0), 1 (x1, y0), 2 (x0, y1) and 3 (x1, y1).
        int triangle = 2 * X87Single.ToInt32((X87Single)fv + (X87Single)0.5f) + X87Single.ToInt32((X87Single)fu + (X87Single)0.5f);
        byte material = Material(tile, x0, y0, x1, y1, fu, fv, triangle);

        float light = White;
        if (tile.Lightmap is { } lightmap)
        {
            // The lightmap texel at the nearest corner, averaged over its three channels.
            int lx = (triangle & 1) == 0 ? x0 : x1, ly = triangle < 2 ? y0 : y1;
            Bgra32 bake = lightmap.GetLight(lx, ly);
            // The sum is divided as an int, so the average is truncated before scaling; 255 times
            // the scale gives 2.
            light = (bake.R + bake.G + bake.B) / 3;
        }
        // The light is scaled by 1/127.5, so a white tile samples as 2.
        sample = new Igi2TerrainSample(height, normal, material, i, ((X87Single)light * (X87Single)LightScale).F);
        return true;
    }

    /// <summary>
    /// Which material runs under the point: the corners' when all four agree; where
    /// three agree, the odd corner's only close to it; and the nearest corner's when
    /// no three agree.
    /// </summary>
    private static byte Material(Igi2TerrainTile tile, int x0, int y0, int x1, int y1, float u, float v, int nearest)
    {
        Igi2TerrainMap? m = tile.Materials;
        // A tile without a material raster reads as material 0.
        if (m is null) return 0;
        byte m00 = m.GetMaterial(x0, y0), m10 = m.GetMaterial(x1, y0), m01 = m.GetMaterial(x0, y1), m11 = m.GetMaterial(x1, y1);
        if (m00 == m10 && m00 == m01 && m00 == m11) return m00;

        if (m00 == m10 && m00 == m01)
        {
            // Here m11 is the odd corner and it wins only where u + v is above 1.5, the corner
            // half of its triangle.
            X87Single weight = (X87Single)v + (X87Single)u;
            return weight.Value > 1.5 ? m11 : m00;
        }
        if (m10 == m01 && m10 == m11)
        {
            X87Single weight = (X87Single)v + (X87Single)u;
            return weight.Value < 0.5 ? m00 : m10;
        }
        if (m01 == m00 && m01 == m11)
        {
            // In this case and the next the test runs along the other diagonal, measured by u + 1
            // - v.
            X87Single weight = (X87Single)u + (X87Single)1f - (X87Single)v;
            return weight.Value > 1.5 ? m10 : m01;
        }
        if (m00 == m10 && m00 == m11)
        {
            X87Single weight = (X87Single)u + (X87Single)1f - (X87Single)v;
            return weight.Value < 0.5 ? m01 : m11;
        }
        // With no three corners agreeing, the nearest corner's material is used, numbered as in
        // TrySample.
        return nearest switch { 0 => m00, 1 => m10, 2 => m01, _ => m11 };
    }

    /// <summary>A tile's centre, half extents and texel size in world units.</summary>
    private readonly struct Frame
    {
        public Frame(Igi2TerrainTile tile)
        {
            // Centres are held relative to the terrain origin, so sample points must use the same
            // frame.
            CentreX = ((X87Single)tile.Centre.X - (X87Single)tile.TerrainOrigin.X).F;
            CentreY = ((X87Single)tile.Centre.Y - (X87Single)tile.TerrainOrigin.Y).F;
            // World sizes are scaled by 4096 into engine units before the half extents and texel
            // sizes are taken.
            X87Single wx = (X87Single)tile.WorldWidth * (X87Single)4096f, wy = (X87Single)tile.WorldHeight * (X87Single)4096f;
            HalfWidth = (wx * (X87Single)0.5f).F; HalfHeight = ((X87Single)0.5f * wy).F;
            TexelWidth = (wx / (X87Single)(double)tile.Width).F; TexelHeight = (wy / (X87Single)(double)tile.Height).F;
        }

        public float CentreX { get; }
        public float CentreY { get; }
        public float HalfWidth { get; }
        public float HalfHeight { get; }
        public float TexelWidth { get; }
        public float TexelHeight { get; }

        /// <summary>
        /// Whether the point lies strictly inside the tile, less half a texel at each edge.
        /// </summary>
        public bool Holds(float x, float y)
        {
            X87Single u = (X87Single)TexelWidth * (X87Single)0.5f;
            // The comparisons are strict, so a point exactly on the inset edge belongs to the tile
            // below it.
            if (!(((X87Single)CentreX - (X87Single)HalfWidth + u).Value < x && x < ((X87Single)HalfWidth + (X87Single)CentreX - u).Value)) return false;
            X87Single v = (X87Single)TexelHeight * (X87Single)0.5f;
            return ((X87Single)CentreY - (X87Single)HalfHeight + v).Value < y && y < ((X87Single)HalfHeight + (X87Single)CentreY - v).Value;
        }
    }
}
