using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// A level's height grid placed in its world: the grid handle, its corner origin
/// and the grid units per world unit.
/// </summary>
/// <remarks>
/// Converts world coordinates to grid coordinates and samples the grid there.
/// </remarks>
public readonly record struct TerrainHeightBinding(TerrainHeightGrid Grid, double OriginX, double OriginY, double Scale)
{
    /// <summary>Whether a grid with corners and a positive size is bound.</summary>
    public bool IsBound => !Grid.Corners.IsEmpty && Grid.Size > 0;

    /// <summary>The grid height at a world position, or 0 when unbound.</summary>
    public double Sample(double worldX, double worldY)
        => IsBound ? Grid.Sample((worldX - OriginX) * Scale, (worldY - OriginY) * Scale) : 0.0;
}
