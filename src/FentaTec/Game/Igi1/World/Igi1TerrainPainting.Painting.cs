using FentaTec.Game.World;
using FentaTec.Formats.Textures;

namespace FentaTec.Game.Igi1.World;

public sealed partial class Igi1EditableTerrain
{
    /// <summary>The cell of a tile layer a point in game units falls in.</summary>
    private static (int Column, int Row) Cell(TerrainTileLayer tile, double x, double y) =>
        ((int)Math.Floor((x - tile.OriginX) * tile.Scale), (int)Math.Floor((y - tile.OriginY) * tile.Scale));

    /// <summary>The centre of a tile layer's cell, in game units.</summary>
    private static (double X, double Y) CellCentre(TerrainTileLayer tile, int column, int row) =>
        (tile.OriginX + (column + 0.5) / tile.Scale, tile.OriginY + (row + 0.5) / tile.Scale);
}
