/*
 * Packs per-page records of the surface cache into flat arrays for the GPU. Describe walks each
 * placed instance and each of its pages, skips pages the layout has not allocated, and writes a
 * 40-float record per page into an array indexed by page number. It also builds a list of 8-texel
 * tiles covering each allocated page. WritePlacement fills the second part of each record: the
 * instance transform relative to a shared origin, and a bounding sphere around the card's volume.
 * CentreOf returns the mean of the instance positions.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Presentation.Lighting;

internal static class SurfaceCachePageRecords
{
    /// <summary>
    /// Tiles are square, with this many texels a side; a page 20 wide spans (20 + 7) / 8 = 3 tiles.
    /// </summary>
    internal const int TileSize = 8;
    /// <summary>
    /// Record stride: 24 floats of card data written by Describe, 12 of transform and 4 of bounding
    /// sphere written by WritePlacement.
    /// </summary>
    internal const int FloatsPerPage = 40;
    /// <summary>
    /// Margin added along a card's direction, both in front of the card and behind its depth, when
    /// WritePlacement bounds it.
    /// </summary>
    internal const float CardSkin = 0.25f;

    internal static Vector3d CentreOf(SurfaceCacheInstances instances)
    {
        // With no instances there is nothing to average, so the default vector is returned instead
        // of dividing by a count of zero.
        if (instances.Instances.Length == 0)
        {
            return default;
        }

        // Sums in double precision and divides once at the end; positions (0,0,0) and (2,4,6) give
        // (1,2,3).
        var sum = default(Vector3d);
        foreach (SurfaceCacheInstances.Placed placed in instances.Instances)
        {
            sum = new Vector3d(
                sum.X + placed.Position.X,
                sum.Y + placed.Position.Y,
                sum.Z + placed.Position.Z);
        }

        int count = instances.Instances.Length;
        return new Vector3d(sum.X / count, sum.Y / count, sum.Z / count);
    }

    internal static (float[] Placements, int[] Tiles) Describe(
        SurfaceCacheCapture.Result capture,
        SurfaceCacheInstances instances,
        Vector3d origin)
    {
        SurfaceCacheLayout layout = instances.Layout;
        // Sized for every page in the layout; skipped pages keep all-zero records, since a new
        // float array starts zeroed.
        var placements = new float[layout.Pages.Length * FloatsPerPage];
        var tiles = new System.Collections.Generic.List<int>();

        foreach (SurfaceCacheInstances.Placed placed in instances.Instances)
        {
            for (int k = 0; k < placed.PageCount; k++)
            {
                // Each instance owns a consecutive range of pages starting at FirstPage, so this
                // indexes the shared layout.
                int page = placed.FirstPage + k;
                SurfaceCacheLayout.Page sampler = layout.Pages[page];
                if (!sampler.IsAllocated)
                {
                    continue;
                }

                // CardForPage maps a layout page back to the card's index within the capture, and
                // that index also selects the capture's own layout page.
                int local = instances.CardForPage[page];
                MeshCard card = capture.Cards[local];
                SurfaceCacheLayout.Page source = capture.Layout.Pages[local];

                // Floats 0-3 hold the page's rectangle in this layout and 4-7 its rectangle in the
                // capture's layout. Floats 8-22 hold the card's centre and axes, with half width,
                // half height and depth in the fourth slots, and 23 is padding.
                int at = page * FloatsPerPage;
                placements[at + 0] = sampler.X;
                placements[at + 1] = sampler.Y;
                placements[at + 2] = sampler.Width;
                placements[at + 3] = sampler.Height;
                placements[at + 4] = source.X;
                placements[at + 5] = source.Y;
                placements[at + 6] = source.Width;
                placements[at + 7] = source.Height;
                placements[at + 8] = card.Centre.X;
                placements[at + 9] = card.Centre.Y;
                placements[at + 10] = card.Centre.Z;
                placements[at + 11] = card.HalfWidth;
                placements[at + 12] = card.Right.X;
                placements[at + 13] = card.Right.Y;
                placements[at + 14] = card.Right.Z;
                placements[at + 15] = card.HalfHeight;
                placements[at + 16] = card.Up.X;
                placements[at + 17] = card.Up.Y;
                placements[at + 18] = card.Up.Z;
                placements[at + 19] = card.Depth;
                placements[at + 20] = card.Direction.X;
                placements[at + 21] = card.Direction.Y;
                placements[at + 22] = card.Direction.Z;
                placements[at + 23] = 0f;

                // Fills floats 24-39 of the same record.
                WritePlacement(placements, at, card, placed.Position, placed.Orientation, origin);

                // Ceiling division, so partial tiles at the right and top edges are still covered.
                int tilesWide = (sampler.Width + TileSize - 1) / TileSize;
                int tilesHigh = (sampler.Height + TileSize - 1) / TileSize;
                for (int tileY = 0; tileY < tilesHigh; tileY++)
                {
                    for (int tileX = 0; tileX < tilesWide; tileX++)
                    {
                        // Each tile takes four ints: page, tile column, tile row and a zero pad.
                        tiles.Add(page);
                        tiles.Add(tileX);
                        tiles.Add(tileY);
                        tiles.Add(0);
                    }
                }
            }
        }

        // An empty tile list still yields one four-int entry, so the returned array is never
        // empty.
        return (placements, tiles.Count > 0 ? tiles.ToArray() : new int[4]);
    }

    /// <summary>
    /// Writes floats 24-35 as three rows, each holding one row of the orientation followed by one
    /// translation component. Then writes 36-39 as a sphere around the card's transformed box.
    /// </summary>
    internal static void WritePlacement(
        float[] packed,
        int at,
        MeshCard card,
        Vector3d position,
        Matrix3f orientation,
        Vector3d origin)
    {
        Matrix3f o = orientation;
        Vector3d p = position;
        packed[at + 24] = o.M11;
        packed[at + 25] = o.M12;
        packed[at + 26] = o.M13;
        // Subtracting the origin in double before casting keeps precision for positions far from
        // the origin.
        packed[at + 27] = (float)(p.X - origin.X);
        packed[at + 28] = o.M21;
        packed[at + 29] = o.M22;
        packed[at + 30] = o.M23;
        packed[at + 31] = (float)(p.Y - origin.Y);
        packed[at + 32] = o.M31;
        packed[at + 33] = o.M32;
        packed[at + 34] = o.M33;
        packed[at + 35] = (float)(p.Z - origin.Z);

        float px = (float)(p.X - origin.X);
        float py = (float)(p.Y - origin.Y);
        float pz = (float)(p.Z - origin.Z);
        float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;

        // Bits 0, 1 and 2 of corner pick the sign of the width, height and depth offsets, covering
        // all eight corners of the card box.
        for (int corner = 0; corner < 8; corner++)
        {
            float s = (corner & 1) == 0 ? -card.HalfWidth : card.HalfWidth;
            float t = (corner & 2) == 0 ? -card.HalfHeight : card.HalfHeight;
            // Depth runs from CardSkin in front of the centre to Depth plus CardSkin behind it,
            // along Direction.
            float d = (corner & 4) == 0 ? CardSkin : -(card.Depth + CardSkin);
            float cx = card.Centre.X + card.Right.X * s + card.Up.X * t + card.Direction.X * d;
            float cy = card.Centre.Y + card.Right.Y * s + card.Up.Y * t + card.Direction.Y * d;
            float cz = card.Centre.Z + card.Right.Z * s + card.Up.Z * t + card.Direction.Z * d;
            // Each world coordinate is the translation plus the dot product of the corner with one
            // column of the orientation.
            float ox = px + o.M11 * cx + o.M21 * cy + o.M31 * cz;
            float oy = py + o.M12 * cx + o.M22 * cy + o.M32 * cz;
            float oz = pz + o.M13 * cx + o.M23 * cy + o.M33 * cz;
            minX = MathF.Min(minX, ox); maxX = MathF.Max(maxX, ox);
            minY = MathF.Min(minY, oy); maxY = MathF.Max(maxY, oy);
            minZ = MathF.Min(minZ, oz); maxZ = MathF.Max(maxZ, oz);
        }

        // The sphere's centre is the centre of the axis-aligned box around the eight corners, and
        // its radius is the length of the box's half extents; half extents (3, 4, 0) give 1.001 ×
        // 5 + 0.001 = 5.006.
        float half0 = (maxX - minX) * 0.5f;
        float half1 = (maxY - minY) * 0.5f;
        float half2 = (maxZ - minZ) * 0.5f;
        packed[at + 36] = (minX + maxX) * 0.5f;
        packed[at + 37] = (minY + maxY) * 0.5f;
        packed[at + 38] = (minZ + maxZ) * 0.5f;
        packed[at + 39] = 1.001f *
            MathF.Sqrt(half0 * half0 + half1 * half1 + half2 * half2) + 0.001f;
    }
}
