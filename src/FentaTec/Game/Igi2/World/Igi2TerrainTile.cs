using System;
using System.Collections.Generic;
using System.Numerics;

using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.Igi2.World;

/// <summary>One resolved terrain tile.</summary>
/// <remarks>
/// A tile is a heightmap of <see cref="Width"/> × <see cref="Height"/> heights spaced by
/// <see cref="TexelWidth"/> × <see cref="TexelHeight"/>, named by <see cref="Id"/> and placed by
/// <see cref="Centre"/>.
/// </remarks>
/// <param name="Id">Tile id; a host and its submaps share the one id.</param>
/// <param name="Centre">Placed centre; <c>IGITerrainMap::worldCenter</c>.</param>
/// <param name="TexelWidth">World gap between neighbouring heights along x.</param>
/// <param name="TexelHeight">World gap between neighbouring rows along y.</param>
/// <param name="Width">Heights along x.</param>
/// <param name="Height">Heights along y.</param>
/// <param name="Heights">The heights, relative to <paramref name="BaseHeight"/>.</param>
/// <param name="BaseHeight">Height of a zero in <paramref name="Heights"/>.</param>
/// <param name="Materials">Per-cell terrain material, or <c>null</c>.</param>
/// <param name="Lightmap">Baked lighting, or <c>null</c>.</param>
/// <param name="Submaps">
/// Extents of the higher-resolution tiles covering parts of this tile, or <c>null</c>.
/// </param>
public readonly record struct Igi2TerrainTile(
    int Id,
    Vector3d Centre,
    double TexelWidth,
    double TexelHeight,
    int Width,
    int Height,
    Igi2TerrainMap Heights,
    double BaseHeight,
    Igi2TerrainMap? Materials,
    Igi2TerrainMap? Lightmap,
    IReadOnlyList<Igi2TerrainExtent>? Submaps)
{
    /// <summary>Stored world width of the tile.</summary>
    public float WorldWidth { get; init; }

    /// <summary>Stored world height of the tile.</summary>
    public float WorldHeight { get; init; }

    /// <summary>Entry the heights came from, or <c>null</c>.</summary>
    public string? HeightEntry { get; init; }

    /// <summary>Entry the materials came from, or <c>null</c>.</summary>
    public string? MaterialEntry { get; init; }

    /// <summary>Origin of the terrain the tile belongs to.</summary>
    public Vector3d TerrainOrigin { get; init; }

    /// <summary>World height of cell <paramref name="x"/>, <paramref name="y"/>.</summary>
    public double HeightAt(int x, int y) => BaseHeight + Heights.GetHeight(x, y);

    /// <summary>World-space position of cell <paramref name="x"/>, <paramref name="y"/>.</summary>
    /// <remarks>
    /// <see cref="Centre"/> is the world position of the tile's middle, so heights are sampled at
    /// the centre of each texel: the tile's extent is tiled exactly by its own texels rather than
    /// by its texels' corners.
    /// </remarks>
    public Vector3d PositionOf(int x, int y)
    {
        // Only PositionOf checks its bounds. HeightAt and the sample helpers accept any index.
        ArgumentOutOfRangeException.ThrowIfNegative(x);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(x, Width);
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(y, Height);
        return new Vector3d(SampleX(x), SampleY(y), HeightAt(x, y));
    }

    /// <summary>World x of heightmap sample <paramref name="x"/>, possibly past the last column.</summary>
    /// <remarks>Sampling is offset by half a texel so the tile's extent is tiled exactly by its own texels.</remarks>
    public double SampleX(int x) => Centre.X - (Width * TexelWidth) / 2 + (x + 0.5) * TexelWidth;

    /// <summary>World y of heightmap sample <paramref name="y"/>, possibly past the last row.</summary>
    public double SampleY(int y) => Centre.Y - (Height * TexelHeight) / 2 + (y + 0.5) * TexelHeight;

    /// <summary>The fractional heightmap column for world x <paramref name="x"/>; the fraction is the blend towards the next column.</summary>
    public double ColumnAt(double x) => (x - Centre.X + (Width * TexelWidth) / 2) / TexelWidth - 0.5;

    /// <summary>The fractional heightmap row for world y <paramref name="y"/>; the fraction is the blend towards the next row.</summary>
    public double RowAt(double y) => (y - Centre.Y + (Height * TexelHeight) / 2) / TexelHeight - 0.5;

    /// <summary>True when the point lies on this tile, its texelled extent stepped in by half a texel.</summary>
    public bool CoversPoint(double x, double y) =>
        Centre.X - (Width * TexelWidth) / 2 + TexelWidth / 2 < x
        && x < Centre.X + (Width * TexelWidth) / 2 - TexelWidth / 2
        && Centre.Y - (Height * TexelHeight) / 2 + TexelHeight / 2 < y
        && y < Centre.Y + (Height * TexelHeight) / 2 - TexelHeight / 2;

    /// <summary>World extent from the first sample to the one past the last.</summary>
    public Igi2TerrainExtent Extent =>
        new(SampleX(0), SampleY(0),
            SampleX(Width), SampleY(Height));

    /// <summary>True when any <see cref="Submaps"/> extent contains the span, widened by one height on each side.</summary>
    public bool IsSuperseded(int x, int y, int size)
    {
        // A null or empty submap list means nothing supersedes the tile.
        if (Submaps is not { Count: > 0 })
        {
            return false;
        }

        // The span is widened by one sample on every side, so the neighbours a span's edges depend
        // on must also lie inside the submap. For example, x = 0 and size = 4 test SampleX(-1) to
        // SampleX(5).
        double left = SampleX(x - 1);
        double bottom = SampleY(y - 1);
        double right = SampleX(x + size + 1);
        double top = SampleY(y + size + 1);
        for (int i = 0; i < Submaps.Count; i++)
        {
            if (Submaps[i].Contains(left, bottom, right, top))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>True when any <see cref="Submaps"/> extent contains the span whose corners are the two heights.</summary>
    /// <remarks>
    /// No slack either way: only a span entirely inside a submap extent counts.
    /// </remarks>
    public bool IsWithinSubmap(int x, int y, int size)
    {
        if (Submaps is not { Count: > 0 })
        {
            return false;
        }

        // The span runs from sample x to sample x + size with no widening, so size 4 covers five
        // samples.
        double left = SampleX(x);
        double bottom = SampleY(y);
        double right = SampleX(x + size);
        double top = SampleY(y + size);
        for (int i = 0; i < Submaps.Count; i++)
        {
            if (Submaps[i].Contains(left, bottom, right, top))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>True when any <see cref="Submaps"/> extent touches the span whose corners are the two heights.</summary>
    public bool TouchesSubmap(int x, int y, int size)
    {
        if (Submaps is not { Count: > 0 })
        {
            return false;
        }

        // Touching includes extents that only share an edge with the span. Overlaps below is the
        // check that excludes that case.
        double left = SampleX(x);
        double bottom = SampleY(y);
        double right = SampleX(x + size);
        double top = SampleY(y + size);
        for (int i = 0; i < Submaps.Count; i++)
        {
            if (Submaps[i].Touches(left, bottom, right, top))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>True when any <see cref="Submaps"/> extent overlaps the span whose corners are the two heights.</summary>
    public bool OverlapsSubmap(int x, int y, int size)
    {
        if (Submaps is not { Count: > 0 })
        {
            return false;
        }

        double left = SampleX(x);
        double bottom = SampleY(y);
        double right = SampleX(x + size);
        double top = SampleY(y + size);
        for (int i = 0; i < Submaps.Count; i++)
        {
            if (Submaps[i].Overlaps(left, bottom, right, top))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>True when the given world point lies on the edge of any <see cref="Submaps"/> extent.</summary>
    public bool IsOnSubmapEdge(double x, double y)
    {
        if (Submaps is not { Count: > 0 })
        {
            return false;
        }

        for (int i = 0; i < Submaps.Count; i++)
        {
            if (Submaps[i].IsOnEdge(x, y))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The tiles this tile is a submap of.
    /// </summary>
    public IReadOnlyList<Igi2TerrainTile>? Hosts { get; init; }

    /// <summary>
    /// Heights of the world shared with <see cref="Hosts"/>, in this tile's own samples.
    /// </summary>
    /// <value>
    /// The smallest ratio of a host's texel spacing to this tile's, rounded and never below one;
    /// zero without hosts.
    /// </value>
    public int SeamSize
    {
        get
        {
            if (Hosts is not { Count: > 0 })
            {
                return 0;
            }

            // Starting at MaxValue lets the first host always set the minimum. The list is known
            // to be non-empty here.
            double finest = double.MaxValue;
            for (int i = 0; i < Hosts.Count; i++)
            {
                finest = Math.Min(finest, Hosts[i].TexelWidth / TexelWidth);
            }

            // Only the x spacings are compared. For example, a host texel of 4 over an own texel
            // of 1 gives 4. A ratio of 0.6 rounds to 1, and the floor keeps it at 1.
            return Math.Max(1, (int)Math.Round(finest));
        }
    }

    /// <summary>World height of grid point <paramref name="x"/>, <paramref name="y"/>, past the last row and column included.</summary>
    /// <remarks>
    /// A point past the last row or column is extrapolated from the edge's own slope;
    /// <see cref="DrawnHeightAt"/> substitutes the host's value instead when it has one.
    /// </remarks>
    public double GridHeightAt(int x, int y)
    {
        if (x >= Width && y >= Height)
        {
            // Both indices are past the end, so this extrapolates the corner from the plane
            // through the last three samples: h + (h - left) + (h - below). For example, a corner
            // of 10 with 8 to its left and 7 below it gives 30 - 8 - 7 = 15. This needs at least
            // two columns and two rows, or an index of -1 reaches the heightmap.
            return 3 * HeightAt(Width - 1, Height - 1) - HeightAt(Width - 2, Height - 1) - HeightAt(Width - 1, Height - 2);
        }

        if (x >= Width)
        {
            // Extends the last column's slope one step further. For example, 10 at the edge and 8
            // just inside gives 2 * 10 - 8 = 12.
            return 2 * HeightAt(Width - 1, y) - HeightAt(Width - 2, y);
        }

        if (y >= Height)
        {
            // This is the same linear extrapolation along y, and it also needs at least two rows.
            return 2 * HeightAt(x, Height - 1) - HeightAt(x, Height - 2);
        }

        return HeightAt(x, y);
    }

    /// <summary>Height of the hosted world's own grid line at world position (<paramref name="x"/>, <paramref name="y"/>), or <c>null</c> when nothing hosts it.</summary>
    /// <param name="alongX">
    /// <c>true</c> when the line runs along x with the tile's own row index <paramref name="y"/> on
    /// each side: the world x is interpolated along the host's row.  <c>false</c> is the transpose.
    /// </param>
    /// <remarks>
    /// Hosts are tried from the last to the first; the first whose extent touches the point wins.
    /// </remarks>
    public double? SeamHeight(double x, double y, bool alongX)
    {
        if (Hosts is not { Count: > 0 })
        {
            return null;
        }

        // Hosts are tried from last to first, so a later host wins where two hosts' extents meet
        // or overlap.
        for (int i = Hosts.Count - 1; i >= 0; i--)
        {
            Igi2TerrainTile host = Hosts[i];
            // A zero-size box made from the point itself, so this is a point test. A point exactly
            // on a host's edge still counts as touching it.
            if (!host.Extent.Touches(x, y, x, y))
            {
                continue;
            }

            double wx = (x - host.SampleX(0)) / host.TexelWidth;
            double wy = (y - host.SampleY(0)) / host.TexelHeight;
            if (alongX)
            {
                // The seam lies on one of the host's rows, so rounding picks that row rather than
                // blending between two.
                int row = (int)Math.Round(wy);
                // The slack makes a position a hair shy of a grid index snap up to it. For
                // example, wx = 2.9995 gives column 3 and a fraction of -0.0005, so the test below
                // returns that column's height unblended. The fraction can therefore be slightly
                // negative.
                int column = (int)Math.Floor(wx + SeamSlack);
                double fraction = wx - column;
                // This asks the host for its drawn height, so it recurses into the host's own
                // hosts. A seam therefore matches the drawn mesh of every coarser tile up the
                // chain.
                double low = host.DrawnHeightAt(column, row);
                // Within the slack the point counts as sitting on the sample, and the next column
                // is never read. This matters when the column is the host's last drawn one.
                return fraction <= SeamSlack
                    ? low
                    : low + ((host.DrawnHeightAt(column + 1, row) - low) * fraction);
            }
            else
            {
                int column = (int)Math.Round(wx);
                int row = (int)Math.Floor(wy + SeamSlack);
                double fraction = wy - row;
                double low = host.DrawnHeightAt(column, row);
                return fraction <= SeamSlack
                    ? low
                    : low + ((host.DrawnHeightAt(column, row + 1) - low) * fraction);
            }
        }

        return null;
    }

    /// <summary>Grid's snap slack for positions a hair shy of an integral grid index.</summary>
    private const double SeamSlack = 0.001;

    /// <summary>World height of grid point <paramref name="x"/>, <paramref name="y"/> as the meshes draw it.</summary>
    /// <remarks>
    /// On a tile's border line the host's <see cref="SeamHeight"/> is used where a host covers the
    /// point; elsewhere the tile's own <see cref="GridHeightAt"/> shows.
    /// </remarks>
    public double DrawnHeightAt(int x, int y)
    {
        // A border row (y at or below 0, or at or past Height) means the seam line runs along x.
        // That is why this flag is passed as alongX. A border column gives the transpose.
        bool onHorizontalLine = y <= 0 || y >= Height;
        // Indices below 0 or at or past the last column count as border too, so callers may ask
        // one step outside the grid.
        if (onHorizontalLine || x <= 0 || x >= Width)
        {
            if (SeamHeight(SampleX(x), SampleY(y), onHorizontalLine) is { } seam)
            {
                return seam;
            }
        }

        // This is reached when no host touches the point, and interior points always reach it.
        return GridHeightAt(x, y);
    }

    /// <summary>
    /// Maps a world position to lightmap coordinates: the (<c>scaleX</c>, <c>scaleY</c>, <c>offsetX</c>,
    /// <c>offsetY</c>) a position component is multiplied by and then offset by.
    /// </summary>
    /// <remarks>
    /// The projection reads the tile's own extent, its texel spacing times its sample count.
    /// </remarks>
    public (float ScaleX, float ScaleY, float OffsetX, float OffsetY) LightmapProjection()
    {
        double width = Width * TexelWidth;
        double height = Height * TexelHeight;
        // This maps the tile's full extent onto 0..1. For example, a width of 100 and a centre x
        // of 50 give a scale of 0.01 and an offset of 0. World x = 0 then maps to 0 and x = 100
        // maps to 1.
        return ((float)(1 / width), (float)(1 / height), (float)(0.5 - (Centre.X / width)), (float)(0.5 - (Centre.Y / height)));
    }

    /// <summary>Unit surface normal at heightmap cell <paramref name="x"/>, <paramref name="y"/>, by central differences of <see cref="HeightAt"/>.</summary>
    public Vector3f NormalAt(int x, int y)
    {
        // Clamping turns the central difference into a one-sided one on the borders, and dx
        // shrinks to a single texel to match.
        int left = Math.Max(0, Math.Min(Width - 1, x - 1));
        int right = Math.Max(0, Math.Min(Width - 1, x + 1));
        int low = Math.Max(0, Math.Min(Height - 1, y - 1));
        int high = Math.Max(0, Math.Min(Height - 1, y + 1));
        double dx = (right - left) * TexelWidth;
        double dy = (high - low) * TexelHeight;

        // With a single column, left equals right and dx is 0, so the slope is taken as flat
        // instead of dividing by zero.
        double slopeX = dx > 0 ? (HeightAt(right, y) - HeightAt(left, y)) / dx : 0;
        double slopeY = dy > 0 ? (HeightAt(x, high) - HeightAt(x, low)) / dy : 0;

        // The normal of the surface z = h(x, y) is (-dh/dx, -dh/dy, 1). Its length is computed
        // below so that the result is a unit vector.
        Vector3f normal = new((float)-slopeX, (float)-slopeY, 1);
        float length = MathF.Sqrt((normal.X * normal.X) + (normal.Y * normal.Y) + 1);
        return normal / length;
    }

    /// <summary>Material layer index at heightmap cell <paramref name="x"/>, <paramref name="y"/>, or 0 when the tile has no material map.</summary>
    public byte MaterialAt(int x, int y) => Materials?.GetMaterial(x, y) ?? 0;

    /// <summary>Baked light at heightmap cell <paramref name="x"/>, <paramref name="y"/>; white when the tile has no lightmap.</summary>
    public Bgra32 LightAt(int x, int y) => Lightmap?.GetLight(x, y) ?? new Bgra32(255, 255, 255, 255);
}
