using System;
using System.Linq;

namespace GarnoVik.Game.World;

/// <summary>
/// The global signed-distance-field volume's shape. The field is a cascade of volumes: one volume
/// per level, with edge <c>NearExtent * 2^level</c>, each split into a keyed chunk index of
/// <see cref="CellsPerAxis"/>^3 cells.
/// </summary>
public readonly record struct GlobalDistanceFieldSettings(
    int Levels = 4,
    int Resolution = 64,
    float NearExtent = 16f,
    int CellsPerAxis = 8)
{
    /// <summary>
    /// Field edge of one level: <c>NearExtent * 2^level</c>, with the level clamped to the cascade.
    /// </summary>
    public float ExtentOf(int level) => NearExtent * (1 << Math.Clamp(level, 0, Levels - 1));

    /// <summary>The voxel edge of one level: its extent split over <see cref="Resolution"/>.</summary>
    public float VoxelSizeOf(int level) => ExtentOf(level) / Resolution;

    /// <summary>The standard 4x64^3 global field with a 16 near extent.</summary>
    public static GlobalDistanceFieldSettings Default { get; } = new(Levels: 4, Resolution: 64, NearExtent: 16f, CellsPerAxis: 8);

    /// <summary>
    /// 64^3 gives 262144 voxels; the int product overflows above a resolution of 1290.
    /// </summary>
    public int VoxelsPerLevel => Resolution * Resolution * Resolution;

    public int CellsPerLevel => CellsPerAxis * CellsPerAxis * CellsPerAxis;

    /// <summary>
    /// Voxel edge of one keyed chunk: each level's <see cref="Resolution"/>^3 grid rebuilds as a
    /// <see cref="CellsPerAxis"/>^3 chunk index at <c>Resolution / CellsPerAxis</c> voxels.
    /// </summary>
    public int VoxelsPerCell => Math.Max(Resolution / Math.Max(CellsPerAxis, 1), 1);

    public bool Enabled => Levels > 0 && Resolution > 1 && NearExtent > 0f && CellsPerAxis > 0;
}
