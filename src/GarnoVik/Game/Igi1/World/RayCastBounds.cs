using GarnoVik.Core.Numerics;

namespace GarnoVik.Game.Igi1.World;

/// <summary>
/// The constants and finds a ray cast derives from its ray-buffer arguments before it clips
/// anything.
/// </summary>
public static class RayCastBounds
{
    /// <summary>How far the bounds reach past the points on X and Y.</summary>
    public const double HorizontalPadding = 2;

    /// <summary>How far the bounds reach past the points on Z.</summary>
    public const double VerticalPadding = 16387;

    /// <summary>The deepest level <see cref="TerrainDepth"/> answers.</summary>
    public const int MaximumTerrainDepth = 16;

    /// <summary>The depth the highest differing tile-index bit is subtracted from.</summary>
    public const int RootDepth = 30;

    /// <summary>Padded homogeneous bounds over a batch's caller points.</summary>
    public static void Build(
        IReadOnlyList<Vector3d> points,
        out Vector3d minimum,
        out Vector3d maximum)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count == 0)
        {
            // An empty batch is refused because the bounds are seeded from the first point.
            throw new ArgumentException("A cast needs at least one point.", nameof(points));
        }

        Vector3d low = points[0];
        Vector3d high = points[0];
        foreach (Vector3d point in points)
        {
            low = new Vector3d(Math.Min(low.X, point.X), Math.Min(low.Y, point.Y), Math.Min(low.Z, point.Z));
            high = new Vector3d(Math.Max(high.X, point.X), Math.Max(high.Y, point.Y), Math.Max(high.Z, point.Z));
        }

        // Padding is asymmetric. With points from (0,0,5) to (10,4,5), the bounds run from
        // (-2,-2,-16382) to (12,6,16392).
        minimum = new Vector3d(low.X - HorizontalPadding, low.Y - HorizontalPadding, low.Z - VerticalPadding);
        maximum = new Vector3d(high.X + HorizontalPadding, high.Y + HorizontalPadding, high.Z + VerticalPadding);
    }

    /// <summary>Whether every query keeps its footprint — X and Y unchanged.</summary>
    public static bool IsVertical(
        IReadOnlyList<Vector3d> origins,
        IReadOnlyList<Vector3d> ends)
    {
        ArgumentNullException.ThrowIfNull(origins);
        ArgumentNullException.ThrowIfNull(ends);
        if (origins.Count != ends.Count)
        {
            throw new ArgumentException(
                $"{origins.Count} origins against {ends.Count} ends.",
                nameof(ends));
        }

        for (int i = 0; i < origins.Count; i++)
        {
            // Exact equality is used, so a ray that drifts by any amount on X or Y is not
            // vertical.
            if (origins[i].X != ends[i].X || origins[i].Y != ends[i].Y)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>The deepest level whose root cell the padded bounds' tile indices still straddle
    /// at that depth, folding each coordinate's extreme tile difference against its highest
    /// bit.</summary>
    public static int TerrainDepth(int minX, int minY, int minZ, int maxX, int maxY, int maxZ)
    {
        // The OR of the three XORs keeps every bit where some axis's extremes differ, so the
        // highest set bit marks the coarsest cell that still splits the bounds.
        uint difference = (uint)(maxX ^ minX | maxY ^ minY | maxZ ^ minZ);
        if (difference == 0)
        {
            // Identical tile indices on all axes fall in a single deepest cell.
            return MaximumTerrainDepth;
        }

        int highestDifferingBit = 31 - System.Numerics.BitOperations.LeadingZeroCount(difference);
        int depth = RootDepth - highestDifferingBit;
        // For example, a difference of 0b1000 has its highest bit at 3, which gives depth 27; that
        // is clamped to 16. Only bits 14 and above yield depths below the maximum.
        return depth <= MaximumTerrainDepth ? depth : MaximumTerrainDepth;
    }
}
