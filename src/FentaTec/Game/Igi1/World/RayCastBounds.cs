using System.Numerics;
using Vector3d = FentaTec.Core.Numerics.Vector3d;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// The world the engine's ray casts are bounded by, the 3×3×3 blocks of
/// 8192 units the retail tests strided 0x1FFF by and ran through the map's
/// tree one three-way octant at a time.
///
/// <para>Retail RayCastObjects, +32-160: the bounding box of the segment grown
/// two units on x and y and 16387 on z, each coordinate's block aligned down to
/// 0x2000; the level's bounding box intersected with that, and the depth of the
/// result's dimensions when they differ. The 16387 is the 16384-unit span plus
/// one block stride three times over.</para>
/// </summary>
public static class RayCastBounds
{
    /// <summary>Retail bounds a segment by <c>chooseMax</c>, two units each side of it in x and y.</summary>
    public const double HorizontalPadding = 2d;

    /// <summary>The 16384-unit span of retail's depth estimator plus one block stride three times over.</summary>
    public const double VerticalPadding = 16387d;

    /// <summary>
    /// Retail caps its depth estimate at 16, whose power-of-two grid shares no
    /// overlap between the lowest row and the level's bounds' floor.
    /// </summary>
    public const int MaximumTerrainDepth = 16;

    /// <summary>
    /// Retail's map estimator counts from 30, whose bit-31 iteration its
    /// power-of-two grid shifts out: the floor every depth counts down from.
    /// </summary>
    public const int RootDepth = 30;

    // the bounding box of a set of segments' ends, the retail seam of RayCastObjects
    public static void Build(
        IReadOnlyList<Vector3d> points,
        out Vector3d minimum,
        out Vector3d maximum)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count == 0)
        {
            throw new ArgumentException("A cast needs at least one point.", nameof(points));
        }

        var low = points[0];
        var high = points[0];
        foreach (var point in points)
        {
            low = new Vector3d(
                Math.Min(low.X, point.X), Math.Min(low.Y, point.Y), Math.Min(low.Z, point.Z));
            high = new Vector3d(
                Math.Max(high.X, point.X), Math.Max(high.Y, point.Y), Math.Max(high.Z, point.Z));
        }

        // Ends 0,0,0 and 10,0,0 give -2,-2,-16387 up to 12,2,16387.
        minimum = new Vector3d(low.X - HorizontalPadding, low.Y - HorizontalPadding, low.Z - VerticalPadding);
        maximum = new Vector3d(high.X + HorizontalPadding, high.Y + HorizontalPadding, high.Z + VerticalPadding);
    }

    // every segment perpendicular to the ground, the fall, retail's narrower box
    public static bool IsVertical(
        IReadOnlyList<Vector3d> origins,
        IReadOnlyList<Vector3d> ends)
    {
        ArgumentNullException.ThrowIfNull(origins);
        ArgumentNullException.ThrowIfNull(ends);
        if (origins.Count != ends.Count)
        {
            throw new ArgumentException(
                $"{origins.Count} origins against {ends.Count} ends.", nameof(ends));
        }

        for (var index = 0; index < origins.Count; index++)
        {
            // Only x and y are compared; equal ends, a zero-length segment, count as vertical too.
            if (origins[index].X != ends[index].X || origins[index].Y != ends[index].Y)
            {
                return false;
            }
        }
        return true;
    }

    // the depth a bounds box of the given block extents reaches, RayCastObjects +152-158
    public static int TerrainDepth(int minX, int minY, int minZ, int maxX, int maxY, int maxZ)
    {
        // The bits set are those where any axis's low and high extents differ; the highest of them
        // sets the depth.
        var differing = (uint)((maxX ^ minX) | (maxY ^ minY) | (maxZ ^ minZ));
        if (differing == 0)
        {
            // Identical extents on all axes give the deepest level, 16.
            return MaximumTerrainDepth;
        }
        // A highest differing bit of 13 gives 30 - 13 = 17, capped to 16; bit 20 gives 10.
        var depth = RootDepth - (31 - BitOperations.LeadingZeroCount(differing));
        return depth > MaximumTerrainDepth ? MaximumTerrainDepth : depth;
    }
}
