using System;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// One placed discard solid, as a world region.
/// <para>
/// A solid placed at a point aligns that point down to its span and extends one
/// span only in the positive direction.
/// </para>
/// </summary>
public sealed class TerrainDiscardRegion
{
    private TerrainDiscardRegion(int level, long minX, long minY, long minZ, long span)
    {
        Level = level;
        MinX = minX;
        MinY = minY;
        MinZ = minZ;
        // Max bounds are exclusive ends: Min plus one span on each axis.
        MaxX = minX + span;
        MaxY = minY + span;
        MaxZ = minZ + span;
    }

    /// <summary>The size exponent: an edge of <c>2^30 &gt;&gt; Level</c> units.</summary>
    public int Level { get; }
    public long MinX { get; }
    public long MinY { get; }
    public long MinZ { get; }
    public long MaxX { get; }
    public long MaxY { get; }
    public long MaxZ { get; }

    /// <summary>The edge length in world units.</summary>
    public int Extent => (1 << 30) >> Level;

    /// <summary>
    /// Build the region for a solid placed at <paramref name="position"/>.
    /// Fails for a level outside 0 to 16.
    /// </summary>
    public static bool TryCreate(Vector3d position, int level, out TerrainDiscardRegion? region)
    {
        region = null;
        // Level 16 gives a span of 2 × 2^14 = 32768; level 0 gives 2^31, which still fits the long
        // arithmetic.
        if (level < 0 || level > 16)
            return false;
        // The span is twice the level's extent; the point is aligned down to it.
        long span = 2L * ((1 << 30) >> level);
        // Floor, then mask, so a negative coordinate aligns down as well; -1 aligns to -span.
        region = new TerrainDiscardRegion(
            level,
            (long)Math.Floor(position.X) & ~(span - 1),
            (long)Math.Floor(position.Y) & ~(span - 1),
            (long)Math.Floor(position.Z) & ~(span - 1),
            span);
        return true;
    }

    /// <summary>Strict containment of a point.</summary>
    public bool Contains(double x, double y, double z) =>
        x > MinX && x < MaxX && y > MinY && y < MaxY && z > MinZ && z < MaxZ;

    /// <summary>
    /// Whether a cube of half-edge <paramref name="extent"/> about
    /// <paramref name="centre"/> lies wholly inside the region.
    /// </summary>
    public bool ContainsCube(in Vector3d centre, int extent) =>
        centre.X - extent >= MinX && centre.X + extent <= MaxX
        && centre.Y - extent >= MinY && centre.Y + extent <= MaxY
        && centre.Z - extent >= MinZ && centre.Z + extent <= MaxZ;

    /// <summary>Whether a cube of half-edge <paramref name="extent"/> about
    /// <paramref name="centre"/> overlaps the region.</summary>
    public bool IntersectsCube(in Vector3d centre, int extent) =>
        centre.X - extent < MaxX && centre.X + extent > MinX
        && centre.Y - extent < MaxY && centre.Y + extent > MinY
        && centre.Z - extent < MaxZ && centre.Z + extent > MinZ;

    public override string ToString() => $"terrain discard at level {Level}: ({MinX}, {MinY}, {MinZ})..({MaxX}, {MaxY}, {MaxZ})";
}
