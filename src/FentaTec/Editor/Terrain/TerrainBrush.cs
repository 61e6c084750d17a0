using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Editor.Terrain;

/// <summary>The terrain tool's settings (how much, how wide, which way) and the sculpting dab
/// it applies.</summary>
internal sealed class TerrainBrush
{
    public double RadiusMetres { get; set; } = 10;

    /// <summary>Metres per second at the centre.</summary>
    public double Strength { get; set; } = 4;

    public TerrainBrushMode Mode { get; set; }

    public int PaintLayer { get; set; }

    public TerrainObjectMode Objects { get; set; }

    /// <summary>The opposite of a mode. Only Raise and Lower have one; any other mode stays as it is.</summary>
    public static TerrainBrushMode Opposite(TerrainBrushMode mode) => mode switch
    {
        TerrainBrushMode.Raise => TerrainBrushMode.Lower,
        TerrainBrushMode.Lower => TerrainBrushMode.Raise,
        _ => mode
    };

    /// <summary>What the mode makes of a sample, given its weighted amount and the level
    /// Flatten steps towards.</summary>
    private double Shaped(TerrainBrushMode mode, ITerrainHeightGrid grid, int x, int y, double now, double amount, double flattenTo)
    {
        // Flatten and Smooth blend by a fraction capped at 1, so they never overshoot. For
        // example, amount 0.1 at strength 4 moves 20% of the way.
        var take = Math.Min(1, amount * Strength * 0.5);
        return mode switch
        {
            TerrainBrushMode.Raise => now + amount * Strength,
            TerrainBrushMode.Lower => now - amount * Strength,
            TerrainBrushMode.Flatten => now + (flattenTo - now) * take,
            _ => now + (Neighbourhood(grid, x, y) - now) * take
        };
    }

    /// <summary>The mean of a cell and its eight neighbours, clipped to the grid.</summary>
    private static double Neighbourhood(ITerrainHeightGrid grid, int x, int y)
    {
        double sum = 0;
        var count = 0;
        for (var dy = -1; dy <= 1; dy++)
        {
            for (var dx = -1; dx <= 1; dx++)
            {
                var sampledX = x + dx;
                var sampledY = y + dy;
                if (sampledX >= 0 && sampledY >= 0 && sampledX < grid.Width && sampledY < grid.Height)
                {
                    sum += grid.GetHeight(sampledX, sampledY);
                    count++;
                }
            }
        }

        // Count is never zero, because the centre cell itself is always inside the grid.
        return sum / count;
    }

    /// <summary>The falloff: 1 at the centre, easing smoothly down to 0 at
    /// <see cref="RadiusMetres"/> and staying 0 beyond it.</summary>
    public double Weight(double distance)
    {
        // The radius has a floor of 1e-6, so a zero radius cannot divide by zero.
        var reach = distance / Math.Max(1e-6, RadiusMetres);
        if (reach >= 1)
        {
            return 0;
        }

        // Example: at half the radius, (1-0.25)² ≈ 0.56.
        var settled = 1 - reach * reach;
        return settled * settled;
    }

    /// <summary>Applies one dab. Every sample the brush reaches moves by its falloff weight times
    /// <paramref name="seconds"/>, except where <paramref name="keepOff"/> rejects the point. Each
    /// changed sample is remembered in <paramref name="stroke"/>.</summary>
    public void Apply(IEditableTerrain terrain, Vector3d centre, double seconds, double flattenTo,
        TerrainStroke stroke, TerrainBrushMode? mode = null, Func<double, double, bool>? keepOff = null)
    {
        var effective = mode ?? Mode;
        foreach (var grid in terrain.Grids)
        {
            if (!Bounds(grid, centre, out var left, out var top, out var right, out var bottom))
            {
                continue;
            }

            // All new heights are worked out before any are written, so Smooth reads the unchanged
            // neighbours throughout the dab.
            var edits = new List<(int X, int Y, double Height)>();
            for (var y = top; y <= bottom; y++)
            {
                for (var x = left; x <= right; x++)
                {
                    var (worldX, worldY) = grid.SampleMetres(x, y);
                    var weight = Weight(Math.Sqrt(((worldX - centre.X) * (worldX - centre.X))
                        + ((worldY - centre.Y) * (worldY - centre.Y))));
                    // keepOff returning false means the point is skipped.
                    if (weight <= 0 || (keepOff is not null && !keepOff(worldX, worldY)))
                    {
                        continue;
                    }

                    var before = grid.GetHeight(x, y);
                    var after = Shaped(effective, grid, x, y, before, weight * seconds, flattenTo);
                    if (after != before)
                    {
                        edits.Add((x, y, after));
                    }
                }
            }

            foreach (var (x, y, height) in edits)
            {
                stroke.Remember(grid, x, y);
                grid.SetHeight(x, y, height);
            }

            if (edits.Count > 0)
            {
                terrain.Refresh(grid, left, top, right, bottom);
            }
        }
    }

    /// <summary>The footprint of the brush's own disc, in this grid's samples.</summary>
    private bool Bounds(ITerrainHeightGrid grid, Vector3d centre,
        out int left, out int top, out int right, out int bottom)
    {
        var (x0, y0) = grid.ToGrid(centre.X - RadiusMetres, centre.Y - RadiusMetres);
        var (x1, y1) = grid.ToGrid(centre.X + RadiusMetres, centre.Y + RadiusMetres);
        // The corners are ordered with min and max because ToGrid may flip an axis. They are then
        // clamped to the grid.
        left = Math.Max(0, (int)Math.Floor(Math.Min(x0, x1)));
        right = Math.Min(grid.Width - 1, (int)Math.Ceiling(Math.Max(x0, x1)));
        top = Math.Max(0, (int)Math.Floor(Math.Min(y0, y1)));
        bottom = Math.Min(grid.Height - 1, (int)Math.Ceiling(Math.Max(y0, y1)));
        return left <= right && top <= bottom;
    }
}
