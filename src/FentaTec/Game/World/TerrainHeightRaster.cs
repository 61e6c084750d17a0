/*
 * Rasterises terrain collision triangles into a height grid. It collects the triangles inside the
 * requested box, widened by a vertical slack. For each triangle it walks the rows whose cell
 * centres fall within the triangle's y span. For each of those cells it interpolates the
 * triangle's height at the centre and keeps the highest one inside the band. Metres are scaled by
 * 4096 into terrain units and back. Cells that no triangle covers stay at negative infinity.
 */
using FentaTec.Core.Numerics;
using FentaTec.Core.Threading;

namespace FentaTec.Game.World;

/// <summary>
/// A <see cref="ShelterHeightField"/> read off a level's terrain surface: each cell holds
/// the highest terrain triangle over its centre within the requested height band.
/// </summary>
public static class TerrainHeightRaster
{
    /// <summary>Cell size in game metres.</summary>
    public const double DefaultCellMetres = 1d;

    /// <summary>Slack added above and below the requested height band, in metres.</summary>
    private const double VerticalSlack = 200d;

    public static ShelterHeightField Build(IWorkScheduler work, TerrainData terrain,
        double minX, double minY, double maxX, double maxY,
        double lowZ, double highZ, double cellMetres = DefaultCellMetres,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(work);
        ArgumentNullException.ThrowIfNull(terrain);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(cellMetres);

        // Each side is capped at 2048 cells. For example, a 10.2 m span with 1 m cells gives
        // ceiling(10.2) = 11 columns. An inverted or empty span gives 0, and the result is the
        // empty field.
        int width = Math.Clamp((int)Math.Ceiling((maxX - minX) / cellMetres), 0, 2048);
        int height = Math.Clamp((int)Math.Ceiling((maxY - minY) / cellMetres), 0, 2048);
        if (width == 0 || height == 0)
        {
            return ShelterHeightField.Empty;
        }

        double top = (highZ + VerticalSlack) * 4096.0;
        double bottom = (lowZ - VerticalSlack) * 4096.0;
        double unitsPerCell = cellMetres * 4096.0;
        double originX = minX * 4096.0;
        double originY = minY * 4096.0;
        var heights = new float[width * height];
        // Negative infinity marks cells with no terrain, so any in-band height replaces it.
        Array.Fill(heights, float.NegativeInfinity);

        var triangles = new List<CollisionTriangle>();
        TerrainRayTrace.CollectTriangles(
            terrain,
            new Vector3d(originX, originY, bottom),
            new Vector3d(originX + width * unitsPerCell, originY + height * unitsPerCell, top),
            triangles);

        for (int n = 0; n < triangles.Count; n++)
        {
            // Cancellation is checked once every 4096 triangles, which keeps the check cheap
            // inside the loop.
            if ((n & 4095) == 0)
            {
                cancellation.ThrowIfCancellationRequested();
            }

            CollisionTriangle t = triangles[n];
            double loY = Math.Min(t.A.Y, Math.Min(t.B.Y, t.C.Y));
            double hiY = Math.Max(t.A.Y, Math.Max(t.B.Y, t.C.Y));
            // Only rows whose centre, at (row + 0.5) cells, lies inside the span are visited. For
            // example, loY 2.3 cells past the origin gives ceiling(1.8) = 2, and row 2's centre is
            // at 2.5.
            int firstRow = Math.Max(0, (int)Math.Ceiling((loY - originY) / unitsPerCell - 0.5));
            int lastRow = Math.Min(height - 1, (int)Math.Floor((hiY - originY) / unitsPerCell - 0.5));
            for (int row = firstRow; row <= lastRow; row++)
            {
                FillRow(in t, originY + (row + 0.5) * unitsPerCell, row, width, originX,
                    unitsPerCell, bottom, top, heights);
            }
        }

        return ShelterHeightField.FromHeights(heights, width, height, minX, minY, cellMetres);
    }

    private static void FillRow(in CollisionTriangle t, double y, int row,
        int width, double originX, double unitsPerCell, double bottom, double top,
        float[] height)
    {
        // This is twice the triangle's signed area in plan view. A zero value means the triangle
        // is vertical or degenerate seen from above, so it covers no cell centre.
        double denominator = (t.B.X - t.A.X) * (t.C.Y - t.A.Y)
            - (t.C.X - t.A.X) * (t.B.Y - t.A.Y);
        if (denominator == 0d)
        {
            return;
        }

        double loX = Math.Min(t.A.X, Math.Min(t.B.X, t.C.X));
        double hiX = Math.Max(t.A.X, Math.Max(t.B.X, t.C.X));
        int firstCol = Math.Max(0, (int)Math.Ceiling((loX - originX) / unitsPerCell - 0.5));
        int lastCol = Math.Min(width - 1, (int)Math.Floor((hiX - originX) / unitsPerCell - 0.5));
        for (int col = firstCol; col <= lastCol; col++)
        {
            double x = originX + (col + 0.5) * unitsPerCell;
            // Barycentric weights of the cell centre in the triangle's plan view.
            double w0 = ((t.B.X - x) * (t.C.Y - y) - (t.C.X - x) * (t.B.Y - y)) / denominator;
            double w1 = ((t.C.X - x) * (t.A.Y - y) - (t.A.X - x) * (t.C.Y - y)) / denominator;
            double w2 = 1d - w0 - w1;
            // A negative weight puts the centre outside the triangle. Centres lying exactly on an
            // edge have a zero weight and are still filled.
            if (w0 < 0d || w1 < 0d || w2 < 0d)
            {
                continue;
            }

            double z = w0 * t.A.Z + w1 * t.B.Z + w2 * t.C.Z;
            // The height is converted back to metres and stored as a float.
            float candidate = (float)(z / 4096d);
            int index = row * width + col;
            // Only heights within the band count; the highest one wins.
            if (z >= bottom && z <= top && candidate > height[index])
            {
                height[index] = candidate;
            }
        }
    }
}
