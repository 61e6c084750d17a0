/*
 * Finds the ground near a point by probing the leaf grid in 32768-unit steps, asking each leaf
 * found for a surface crossing, and turning the hit back into a world height and normal. TryDrop
 * searches either up or down over a caller-given range, starting DropLeadUnits before z.
 * TryGetGround searches only downward, from an allowance above z to SearchDepthUnits below it.
 * Both keep stepping until a hit passes their limits or the probe has reached the far end.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>
/// A ground height and the surface normal there.
/// </summary>
public readonly record struct TerrainGround(double Height, double NormalX, double NormalY, double NormalZ);

/// <summary>
/// Ground queries over a level's terrain leaves.
/// </summary>
public static class TerrainHeightQuery
{
    /// <summary>
    /// How far below the query point the ground search reaches, in units.
    /// </summary>
    public const double SearchDepthUnits = 16385d;

    /// <summary>
    /// Upward recovery distance, in units.
    /// </summary>
    public const double AboveRecoveryUnits = 65536d;
    /// <summary>
    /// The drop probe starts this far before z in the search direction, so a downward drop also
    /// finds ground lying slightly above the point.
    /// </summary>
    public const double DropLeadUnits = 16385d;

    public static bool TryDrop(TerrainData terrain, double x, double y, double z, double range,
        bool upward, out TerrainGround ground)
    {
        ArgumentNullException.ThrowIfNull(terrain);
        ground = default;
        range = Math.Abs(range);
        const int Stride = 32768;
        // Example downward drop from z = 100000 with range 50000: first = 116385 and limit =
        // 50000.
        double first = upward ? z - DropLeadUnits : z + DropLeadUnits;
        double limit = upward ? z + range : z - range;
        double bz = first;

        while (true)
        {
            var point = new Vector3i((int)Math.Floor(x), (int)Math.Floor(y), (int)Math.Floor(bz));
            if (TerrainLeafQuery.TryFindLeaf(terrain, point, out TerrainLeaf leaf))
            {
                // The 0.1 slack carries the leaf's search just past the limit, so a surface lying
                // exactly on the limit still counts.
                double localZ = limit - leaf.Origin.Z + (upward ? 0.1 : -0.1);
                if (TerrainSurfaceTest.TryFindSurface(in leaf, x - leaf.Origin.X,
                        y - leaf.Origin.Y, localZ, downward: !upward,
                        out TerrainSurfaceHit hit))
                {
                    double h = hit.Height + leaf.Origin.Z;
                    // A hit beyond the starting probe or farther than range from z is ignored, and
                    // the search moves on to the next step.
                    if ((upward ? h >= first : h <= first) && Math.Abs(h - z) <= range)
                    {
                        ground = new TerrainGround(h, hit.NormalX, hit.NormalY, hit.NormalZ);
                        return true;
                    }
                }
            }

            if (upward ? bz >= limit : bz <= limit)
            {
                return false;
            }

            // Each step is clamped to the limit so the last probe lands on it exactly: 116385,
            // 83617, 50849, then 50000, after which the check above ends the loop.
            bz = upward ? Math.Min(limit, bz + Stride) : Math.Max(limit, bz - Stride);
        }
    }

    /// <summary>
    /// Accepts only ground at or below z.
    /// </summary>
    public static bool TryGetGround(TerrainData terrain, double x, double y, double z,
        out TerrainGround ground)
        => TryGetGround(terrain, x, y, z, aboveUnits: 0d, out ground);

    /// <summary>
    /// Like the other overload, but also accepts ground lying up to
    /// <paramref name="aboveUnits"/> above z.
    /// </summary>
    public static bool TryGetGround(TerrainData terrain, double x, double y, double z,
        double aboveUnits, out TerrainGround ground)
    {
        ArgumentNullException.ThrowIfNull(terrain);
        ground = default;
        double limit = z - SearchDepthUnits;
        // The search band runs down from the ceiling to SearchDepthUnits below z, whatever
        // aboveUnits is.
        double ceiling = z + aboveUnits;
        const int Stride = 32768;
        double bz = ceiling;

        while (true)
        {
            var point = new Vector3i((int)Math.Floor(x), (int)Math.Floor(y), (int)Math.Floor(bz));
            if (TerrainLeafQuery.TryFindLeaf(terrain, point, out TerrainLeaf leaf))
            {
                double localX = x - leaf.Origin.X;
                double localY = y - leaf.Origin.Y;
                double localZ = limit - leaf.Origin.Z - 0.1d;
                if (TerrainSurfaceTest.TryFindSurface(
                        in leaf, localX, localY, localZ, true, out TerrainSurfaceHit hit))
                {
                    double h = hit.Height + leaf.Origin.Z;
                    // A surface above the ceiling is rejected, and probing continues lower.
                    if (h <= ceiling)
                    {
                        ground = new TerrainGround(h, hit.NormalX, hit.NormalY, hit.NormalZ);
                        return true;
                    }
                }
            }

            if (bz <= limit)
            {
                return false;
            }

            bz = Math.Max(limit, bz - Stride);
        }
    }
}
