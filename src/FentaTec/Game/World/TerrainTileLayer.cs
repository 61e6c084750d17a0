using FentaTec.Core.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>One unmounted island: a mask positioned against the instance it tiles.</summary>
public sealed class TerrainTileLayer
{
    private TerrainTileLayer(int materialId, int level, int size, double originX, double originY,
                             double scale, TerrainVisibilityGrid mask, int bitmapId)
    {
        BitmapId = bitmapId;
        MaterialId = materialId;
        Level = level;
        Size = size;
        OriginX = originX;
        OriginY = originY;
        Scale = scale;
        Mask = mask;
    }

    /// <summary>The mask's id.</summary>
    public int BitmapId { get; }

    public int MaterialId { get; }
    public int Level { get; }
    public int Size { get; }
    public double OriginX { get; }
    public double OriginY { get; }
    public double Scale { get; }
    public TerrainVisibilityGrid Mask { get; }

    /// <summary>Half the anchor cell's edge at this level, in instance units.</summary>
    public int Extent => (1 << 30) >> Level;

    /// <summary>Binds a mask to an instance.</summary>
    /// <remarks>
    /// The anchor is the instance's position truncated to a cell of twice the level's extent.
    /// </remarks>
    public static bool TryCreate(Vector3d position, int level, int materialId, int bitmapId,
                                 TerrainVisibility visibility,
                                 out TerrainTileLayer? layer)
    {
        ArgumentNullException.ThrowIfNull(visibility);
        layer = null;
        // Level 30 is the deepest at which (1 << 30) >> level stays at least one unit; bitmap ids
        // outside 0 to 255 are refused before any lookup.
        if (level < 0 || level > 30
            || bitmapId < 0 || bitmapId >= 256
            || !visibility.TryGetGrid(bitmapId, out TerrainVisibilityGrid mask))
        {
            return false;
        }

        int size = mask.Size;
        if (size <= 0 || !int.IsPow2(size))
        {
            return false;
        }

        int extent = (1 << 30) >> level;
        // Mask cells per cell edge: the cell is 2^(31 - level) units wide and the mask has
        // 2^log2(size) cells, so each mask cell covers 2^exponent units; a negative exponent means
        // the mask is finer than one unit.
        int exponent = 31 - level - int.Log2(size);
        if (exponent < 0 || exponent > 62)
        {
            return false;
        }

        // Maps instance units to mask cells: one mask cell spans 2^exponent units, and the (size -
        // 1) / size factor keeps the far edge of the cell below index size. For level 10 and a
        // 64-cell mask, exponent is 15 and scale is 63/64/32768.
        double scale = (size - 1.0) / size / (1L << exponent);
        long cell = 2L * extent;
        // Masking with -cell rounds down to a multiple of the cell edge, so negative positions
        // snap towards negative infinity rather than towards zero.
        double originX = (long)position.X & -cell;
        double originY = (long)position.Y & -cell;

        layer = new TerrainTileLayer(materialId, level, size, originX, originY, scale, mask, bitmapId);
        return true;
    }

    /// <summary>Whether a world point lies inside the island.</summary>
    public bool Covers(double worldX, double worldY)
    {
        double u = (worldX - OriginX) * Scale;
        double v = (worldY - OriginY) * Scale;
        // Negative coordinates are rejected first because the int cast truncates towards zero and
        // would fold -0.5 into cell 0.
        return u >= 0 && v >= 0 && Mask.IsSet((int)u, (int)v);
    }

    public override string ToString() =>
        $"tile layer: material {MaterialId}, {Size}x{Size} mask at level {Level}";
}
