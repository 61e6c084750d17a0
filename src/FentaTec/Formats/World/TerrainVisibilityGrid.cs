using System;

namespace FentaTec.Formats.World;

/// <summary>
/// One terrain grid's geometry mask: a bit per cell.
/// </summary>
/// <remarks>
/// Read from the loaded file's bit block by <see cref="TerrainVisibility.TryGetGrid"/>.
/// <para/>
/// Bits are row-major and LSB-first, packed without row padding.
/// </remarks>
/// <param name="Size">The grid's side in cells; the grid is square.</param>
/// <param name="Cells">The packed cell bits, the low bit of the first byte being cell (0, 0).</param>
public readonly record struct TerrainVisibilityGrid(int Size, ReadOnlyMemory<byte> Cells)
{
    /// <summary>Whether one cell's geometry mask is set.</summary>
    /// <returns><see langword="false"/> outside the grid or the block.</returns>
    public bool IsSet(int x, int y)
    {
        // A default grid has empty Cells and reads as clear everywhere.
        if (Cells.IsEmpty || (uint)x >= (uint)Size || (uint)y >= (uint)Size)
            return false;
        // Row-major, LSB first.
        int i = y * Size + x;
        // This catches a size whose bits overrun the block.
        if ((i >> 3) >= Cells.Length)
            return false;
        return (Cells.Span[i >> 3] >> (i & 7) & 1) != 0;
    }
}
