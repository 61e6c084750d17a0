using System.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// Descends the terrain octree toward a point, one bit of each coordinate per level.
///
/// <para>
/// At every level the point's X and Y bits pick a quadrant, remapped through the orientation
/// composed so far, and its Z bit picks the upper or lower half. The walk stops when the node has
/// no child in that slot or the depth cap is reached. Along the way it accumulates the centre of
/// the cell it has reached, halving the extent at each level.
/// </para>
/// </summary>
public static class TerrainPointDescent
{
    /// <summary>
    /// The bit of each coordinate tested at the root: <c>1 &lt;&lt; 30</c> is the largest cell
    /// extent.
    /// </summary>
    public const int RootShift = 30;

    /// <summary>
    /// Maximum walk depth.
    /// </summary>
    public const int MaximumDepth = 16;

    /// <summary>
    /// Descends the tree from its root toward <paramref name="point"/>.
    /// </summary>
    /// <param name="tree">A decoded terrain octree.</param>
    /// <param name="point">
    /// World-space query point. Each axis is offset by flipping bit 30 before its bits are read.
    /// </param>
    /// <param name="maximumDepth">Walk depth cap; clamped to <see cref="MaximumDepth"/>.</param>
    public static TerrainDescentCursor Descend(TerrainOctree tree, Vector3i point, int maximumDepth = MaximumDepth)
    {
        ArgumentNullException.ThrowIfNull(tree);

        int cap = Math.Min(maximumDepth, MaximumDepth);
        // Flipping bit 30 maps a signed coordinate onto the unsigned cell grid: 0 becomes
        // 0x40000000, the middle of the root cell, and -1 becomes 0xBFFFFFFF.
        int shownX = point.X ^ 0x40000000;
        int shownY = point.Y ^ 0x40000000;
        int shownZ = point.Z ^ 0x40000000;

        int shownBitMask = 1 << 30;
        int shift = RootShift;
        int orientation = 0;

        int accX = 0, accZ = 0, accY = 0;
        // The walk starts at node index 1, which this code takes to be the root.
        int currentNodeIndex = 1;
        int level = 0;

        for (; level < cap; level++)
        {
            int bitX = shownX >> shift & 1;
            int bitY = shownY >> shift & 1;
            int bitZ = shownZ >> shift & 1;

            // Z selects the upper four slots; the X and Y quadrant is remapped through the
            // orientation gathered from the ancestors.
            int childSlot = 4 * bitZ | TerrainOrientation.ChildSlot(orientation, bitX | 2 * bitY);

            TerrainNode node = tree[currentNodeIndex];
            // The walk ends on the last node that exists, so the cursor can stop short of the cap.
            if (!node.HasChild(childSlot))
            {
                break;
            }

            // The extent halves before the offset is applied: at the first level the centre moves
            // by ±2^29, half of the root extent of 2^30.
            shownBitMask >>= 1;
            shift--;

            accX += bitX == 0 ? -shownBitMask : shownBitMask;
            // The Y bit moves the second centre component and the Z bit the third, and the
            // cursor's centre is built in that same order.
            accZ += bitY == 0 ? -shownBitMask : shownBitMask;
            accY += bitZ == 0 ? -shownBitMask : shownBitMask;

            // Orientations compose from the top down, so the child's remap is applied on top of
            // all its ancestors'.
            orientation = TerrainOrientation.Compose(orientation, (int)node.Orientation(childSlot));

            currentNodeIndex = node.Child(childSlot);
        }

        return new TerrainDescentCursor(
            NodeIndex: currentNodeIndex,
            Depth: level,
            Extent: shownBitMask,
            Centre: new Vector3i(accX, accZ, accY),
            Orientation: orientation,
            Shift: shift);
    }

    /// <summary>
    /// The depth a descent can reach before the two corners of a box fall into different cells:
    /// the count of shifts before their bits diverge, capped at <see cref="MaximumDepth"/>.
    /// </summary>
    public static int DepthForBounds(Vector3i minimum, Vector3i maximum)
    {
        // First divergent bit across all three axes.
        int differential = minimum.X ^ maximum.X | minimum.Y ^ maximum.Y | minimum.Z ^ maximum.Z;
        // Identical corners never diverge, so the full depth is allowed.
        if (differential == 0)
        {
            return MaximumDepth;
        }

        // Example: when only bit 27 differs, the descent can take 30 - 27 = 3 levels before the
        // corners separate.
        int highestSetBit = 31 - System.Numerics.BitOperations.LeadingZeroCount((uint)differential);
        return Math.Clamp(RootShift - highestSetBit, 0, MaximumDepth);
    }
}

public readonly record struct TerrainDescentCursor(int NodeIndex, int Depth, int Extent, Vector3i Centre, int Orientation, int Shift);
