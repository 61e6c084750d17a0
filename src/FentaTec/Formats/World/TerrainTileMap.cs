using System;

namespace FentaTec.Formats.World;

/// <summary>
/// One terrain tile map: an 8x8 grid of terrain-table indices that drapes the detail texture
/// over its 8x8 patch of grids.
/// </summary>
/// <remarks>
/// <see cref="Tiles"/> is row-major: tile column <c>x</c> first, then tile row <c>y</c>.
/// </remarks>
public sealed class TerrainTileMap
{
    /// <summary>The 8x8 grid's side.</summary>
    public const int Size = 8;

    /// <summary>How many tiles one map holds.</summary>
    public const int TileCount = Size * Size;

    /// <summary>
    /// How many argument words one map holds: the <see cref="TileCount"/> tiles plus one more.
    /// </summary>
    public const int ArgumentCount = TileCount + 1;

    /// <summary>
    /// The array is kept as passed, not copied, so later writes to it by the caller show through
    /// Tiles and Tile.
    /// </summary>
    private readonly byte[] _tiles;

    /// <summary>Creates a map from its id and its 64 row-major tile indices.</summary>
    /// <exception cref="ArgumentException"><paramref name="tiles"/> is not <see cref="TileCount"/> long.</exception>
    public TerrainTileMap(int id, byte[] tiles)
    {
        ArgumentNullException.ThrowIfNull(tiles);
        // Null is refused first, so a wrong length here is always a real array of another size.
        if (tiles.Length != TileCount)
            throw new ArgumentException($"A tile map holds {TileCount} tiles, got {tiles.Length}.", nameof(tiles));
        Id = id;
        _tiles = tiles;
    }

    /// <summary>The id a tile grid names it by.</summary>
    public int Id { get; }

    /// <summary>The 64 tiles, row-major.</summary>
    public ReadOnlySpan<byte> Tiles => _tiles;

    /// <summary>One tile's terrain-table index.</summary>
    public byte Tile(int x, int y)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(x);
        // Each axis is checked on its own, since a bad x with a small y could still land inside
        // the 64 bytes and read the wrong tile.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(x, Size);
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(y, Size);
        // Row-major index: tile (3, 2) sits at 2*8 + 3 = 19.
        return _tiles[y * Size + x];
    }

    /// <inheritdoc />
    public override string ToString() => $"terrain tile map {Id}";
}
