/*
 * Samples heights from a grid by bilinear interpolation and finds where a ray first meets terrain.
 * TrySample maps metres to fractional grid coordinates and blends the four surrounding samples.
 * March steps along the normalised ray through any caller-supplied height lookup, then bisects the
 * step where the ray goes from above ground to at or below it.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

public static class TerrainHeightGrids
{
    public static bool TrySample(this ITerrainHeightGrid grid, double xMetres, double yMetres, out double zMetres)
    {
        ArgumentNullException.ThrowIfNull(grid);
        (double u, double v) = grid.ToGrid(xMetres, yMetres);
        zMetres = 0;
        if (u < 0 || v < 0 || u > grid.Width - 1 || v > grid.Height - 1)
            return false;
        // Clamping the cell to Width-2 lets u equal Width-1 exactly and still land in the last
        // cell with tu = 1; for example, Width 4 and u = 3 give x = 2 and tu = 1, so the result is
        // column 3's height. With Width 1, x is 0 and x1 also stays 0.
        int x = Math.Min((int)u, Math.Max(0, grid.Width - 2));
        int y = Math.Min((int)v, Math.Max(0, grid.Height - 2));
        double tu = u - x, tv = v - y;
        int x1 = Math.Min(x + 1, grid.Width - 1);
        int y1 = Math.Min(y + 1, grid.Height - 1);
        double h00 = grid.GetHeight(x, y), h10 = grid.GetHeight(x1, y);
        double h01 = grid.GetHeight(x, y1), h11 = grid.GetHeight(x1, y1);
        double near = h00 * (1 - tu) + h10 * tu, far = h01 * (1 - tu) + h11 * tu;
        zMetres = near * (1 - tv) + far * tv;
        return true;
    }

    /// <summary>Extension spelling of <see cref="IEditableTerrain.Raycast"/>.</summary>
    public static bool TryRaycast(this IEditableTerrain terrain, Vector3d origin, Vector3d direction, double maximumMetres, out Vector3d hit)
    {
        ArgumentNullException.ThrowIfNull(terrain);
        return terrain.Raycast(origin, direction, maximumMetres, out hit);
    }

    /// <summary>
    /// Marches a ray and refines the first terrain crossing.  The height
    /// projection is supplied by callers so any height source may be used
    /// with the same uniform march.
    /// </summary>
    public static bool March(HeightAt height, Vector3d origin, Vector3d direction,
        double maximumMetres, out Vector3d hit)
    {
        ArgumentNullException.ThrowIfNull(height);
        hit = default;
        double length = direction.Length;
        if (length <= 0)
            return false;
        Vector3d unit = direction / length;
        double previousT = 0, previousDelta = double.NaN;
        // The step grows with distance: it is 0.25 m until t reaches 25 m, then 1% of t, so at t =
        // 100 the next step is 1 m.
        for (double t = 0; t <= maximumMetres; t += Math.Max(0.25, t * 0.01))
        {
            var point = origin + unit * t;
            if (!height(point.X, point.Y, out double z))
            {
                // NaN marks a gap in the height data, so a crossing is accepted only when both
                // ends of the step had ground; a ray that starts below ground is not reported at t
                // = 0.
                previousDelta = double.NaN;
                previousT = t;
                continue;
            }
            double delta = point.Z - z;
            if (delta <= 0 && !double.IsNaN(previousDelta))
            {
                double low = previousT, high = t;
                // high stays at or below the terrain and low stays above it or off the grid, so
                // the crossing lies between them; the loop stops once they are within 1 cm.
                while (high - low > 0.01)
                {
                    double middle = (low + high) * .5;
                    var sample = origin + unit * middle;
                    if (height(sample.X, sample.Y, out double terrain) && sample.Z <= terrain)
                    {
                        high = middle;
                    }
                    else
                    {
                        low = middle;
                    }
                }
                var root = origin + unit * high;
                // The hit snaps to the ground height at the refined X and Y; if that lookup fails,
                // the point on the ray is returned instead.
                hit = height(root.X, root.Y, out double groundZ)
                    ? new Vector3d(root.X, root.Y, groundZ)
                    : root;
                return true;
            }
            previousDelta = delta;
            previousT = t;
        }
        return false;
    }
}
