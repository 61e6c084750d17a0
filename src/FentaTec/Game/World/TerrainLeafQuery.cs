using FentaTec.Core.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>A surface leaf selected from world coordinates.</summary>
public readonly record struct TerrainLeaf(
    TerrainDescentCursor Cursor,
    TerrainCommandBlock Block,
    Vector3i Origin,
    double UnitScale,
    TerrainHeightBinding Heights = default);

/// <summary>Selects terrain geometry from world coordinates using source octree order.</summary>
public static class TerrainLeafQuery
{
    /// <summary>The Terrain.Lod slice used for surface lookup.</summary>
    public const int SurfaceDepth = 16;

    /// <summary>Mask for the finest source octree boundaries.</summary>
    public const int LeafCornerMask = ~((1 << (31 - SurfaceDepth)) - 1);

    /// <summary>Finds the authored surface leaf containing a world point.</summary>
    /// <param name="terrain">Edit-free terrain baseline loaded for the session.</param>
    /// <param name="point">World point in source units.</param>
    /// <param name="leaf">The containing leaf when present.</param>
    /// <returns><see langword="true"/> when the point has rendered terrain.</returns>
    public static bool TryFindLeaf(TerrainData terrain, Vector3i point, out TerrainLeaf leaf)
    {
        ArgumentNullException.ThrowIfNull(terrain);

        leaf = default;
        // Walks the octree toward the point, stopping at SurfaceDepth; a cursor shallower than
        // that means the branch ends before a surface leaf.
        var cursor = TerrainPointDescent.Descend(terrain.Octree, point, SurfaceDepth);
        if (cursor.Depth < SurfaceDepth
            // A point the discard binding rejects has no surface.
            || TerrainDiscardBinding.For(terrain).Discards(point.X, point.Y, point.Z))
        {
            return false;
        }

        var node = terrain.Octree[cursor.NodeIndex];
        var block = default(TerrainCommandBlock);
        if (!terrain.Commands.TryGetBlock(node.CommandOffset, out block) || block.IsEmpty)
        {
            return false;
        }

        // Masking clears the low 15 bits (SurfaceDepth 16 leaves 31 - 16 = 15), snapping X and Y
        // to the leaf corner before the extent is added; Z comes from the cursor centre instead.
        var origin = new Vector3i(
            cursor.Extent + (point.X & LeafCornerMask),
            cursor.Extent + (point.Y & LeafCornerMask),
            cursor.Centre.Z);
        // UnitScaleFor divides the extent by 24, so an extent of 48 gives 2.0 world units per
        // index unit.
        leaf = new TerrainLeaf(cursor, block, origin, UnitScaleFor(cursor.Extent));
        // Heights are resolved from the finished leaf, so the origin and block have to be set
        // before this step.
        leaf = leaf with { Heights = TerrainHeightBindings.For(terrain).Resolve(in leaf) };
        return true;
    }

    /// <summary>Returns world units for one source index unit at the selected depth.</summary>
    /// <param name="extent">Cube extent at that depth.</param>
    /// <returns>World units.</returns>
    public static double UnitScaleFor(int extent)
    {
        return extent * (1d / 24d);
    }
}
