using System;

namespace FentaTec.Formats.World;

/// <summary>
/// The <c>terr.dat</c> bit-mask table: a bit grid per occupied terrain grid, holding that
/// grid's geometry mask.
/// </summary>
/// <remarks>
/// Terrain indexes this by grid id. Every grid is an <c>(n*n)/8</c>-byte block with no
/// header.
/// </remarks>
public sealed class TerrainVisibility
{
    private readonly byte[] _bytes;
    private readonly TerrainGridTable _table;

    private TerrainVisibility(byte[] bytes)
    {
        // The table reads from this same array, so the edits SetCell makes are the bytes that
        // Write later returns.
        _bytes = bytes;
        // Each grid's block is n*n/8 bytes: a 16-cell side gives 256 bits, which is 32 bytes.
        _table = TerrainGridTable.Read(bytes, n => n * n / 8);
    }

    /// <summary>
    /// How many times the table's bytes have changed since it was read.
    /// </summary>
    /// <remarks>
    /// <see cref="SetCell"/> bumps this whenever a bit actually flips, so callers compare
    /// revisions and rewrite only when a stroke changed the in-memory bytes.
    /// </remarks>
    public int Revision { get; private set; }

    /// <summary>
    /// The index's layout, recovered by <see cref="TerrainGridTable"/>.
    /// </summary>
    public TerrainGridTable Table => _table;

    /// <summary>
    /// Whether the recovered layout is exact, and the block offsets and bits are to be trusted.
    /// </summary>
    public bool IsExact => _table.IsExact;

    /// <summary>How many grids the file states, set or not.</summary>
    public int GridCount => _table.OccupiedCount;

    /// <summary>Reads the filesystem entry's bytes.</summary>
    public static TerrainVisibility Read(ReadOnlyMemory<byte> data) => new(data.ToArray());

    /// <summary>
    /// Sets or clears one cell of one grid, in the file's own byte-aligned layout.
    /// </summary>
    /// <returns>Whether a grid of that id was present, the cell was in range and its bit changed.</returns>
    public bool SetCell(int id, int x, int y, bool set)
    {
        // The uint casts send negative coordinates past the size check as well, so one compare
        // covers both ends.
        if (!TryGetGrid(id, out var grid) || (uint)x >= (uint)grid.Size || (uint)y >= (uint)grid.Size)
            return false;

        // Bit (y*size + x) within the block, LSB-first.
        int bit = y * grid.Size + x;
        // A size whose square is not a multiple of 8 would leave the last bits outside the block,
        // so they are refused rather than written into the next grid.
        if ((bit >> 3) >= grid.Cells.Length)
            return false;
        // The offset comes from the table and not from the grid's memory, because the grid is only
        // a read-only view.
        int index = _table.OffsetOf(id) + (bit >> 3);
        // For cell (3, 1) in an 8-wide grid, bit 11 lands in byte 1 with mask 0x08.
        var mask = (byte)(1 << (bit & 7));
        var before = _bytes[index];
        _bytes[index] = set ? (byte)(before | mask) : (byte)(before & ~mask);
        // If the write left the byte unchanged, Revision stays put, so callers see no edit.
        if (_bytes[index] == before)
            return false;                       // Same bytes: no revision, no rewrite.
        Revision++;
        return true;
    }

    /// <summary>
    /// Serialises the bit-mask table.
    /// </summary>
    public byte[] Write() => (byte[])_bytes.Clone();

    /// <summary>Finds a grid's bits by its id, validating the block against its size.</summary>
    public bool TryGetGrid(int id, out TerrainVisibilityGrid grid)
    {
        // Every failed lookup returns a default grid with Size 0 and empty Cells.
        grid = default;
        // 0 marks an unoccupied grid.
        if (id == 0)
            return false;

        int size = _table.SizeOf(id);
        var cells = _table.BlockOf(id);
        // A block whose length disagrees with its stated size is refused, so IsSet and SetCell
        // never index a short block.
        if (size == 0 || cells.Length != size * size / 8)
            return false;
        grid = new TerrainVisibilityGrid(size, cells);
        return true;
    }

    /// <inheritdoc />
    public override string ToString() => $"terrain bit masks: {_table}";
}
