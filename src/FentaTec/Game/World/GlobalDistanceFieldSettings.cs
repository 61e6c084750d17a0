using System;

namespace FentaTec.Game.World;

// Geometry of the global distance field.
public readonly record struct GlobalDistanceFieldSettings(int Levels = 4, int Resolution = 64, float NearExtent = 16f, int CellsPerAxis = 8)
{
    // 4 levels @ 64^3, near half-extent 16, 8 cells per axis.
    public static GlobalDistanceFieldSettings Default { get; } = new(4, 64, 16f, 8);

    public int VoxelsPerLevel => Resolution * Resolution * Resolution;
    public int CellsPerLevel => CellsPerAxis * CellsPerAxis * CellsPerAxis;
    // The cell edge in voxels, for any caller that displays or iterates them.
    public int VoxelsPerCell => Math.Max(Resolution / Math.Max(CellsPerAxis, 1), 1);
    /// <summary>
    /// Level is clamped to the valid range, so out-of-range levels reuse the nearest; with the
    /// defaults, level 3 spans 16 * 8 = 128.
    /// </summary>
    public float ExtentOf(int level) => NearExtent * (1 << Math.Clamp(level, 0, Levels - 1)); // half-size doubles per level
    /// <summary>
    /// Default level 0 gives 16 / 64 = 0.25 per voxel.
    /// </summary>
    public float VoxelSizeOf(int level) => ExtentOf(level) / Resolution;
    /// <summary>
    /// Every derived size assumes this holds.
    /// </summary>
    public bool Enabled => Levels > 0 && Resolution > 1 && NearExtent > 0 && CellsPerAxis > 0;
}
