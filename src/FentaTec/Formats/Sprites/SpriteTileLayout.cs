using System.Buffers.Binary;

namespace FentaTec.Formats.Sprites;

/// <summary>
/// A grid of sprite frames in reading order, where cell value zero means an empty cell.
/// </summary>
public sealed class SpriteTileLayout
{
    private readonly byte[] _cells;

    /// <summary>
    /// The cell array is kept as given, not copied; its length is expected to be columns times
    /// rows, since GetFrameIndex only checks the coordinates.
    /// </summary>
    internal SpriteTileLayout(int columns, int rows, byte[] cells)
    {
        Columns = columns;
        Rows = rows;
        _cells = cells;
    }

    /// <summary>
    /// Gets the number of cells in each row.
    /// </summary>
    public int Columns { get; }

    /// <summary>
    /// Gets the number of rows.
    /// </summary>
    public int Rows { get; }

    /// <summary>
    /// Gets the cell values: zero is an empty cell and value plus one is a frame index.
    /// </summary>
    public ReadOnlySpan<byte> Cells => _cells;

    /// <summary>
    /// Returns the frame in one cell, or <c>-1</c> for an empty cell.
    /// </summary>
    /// <param name="column">The zero-based cell column.</param>
    /// <param name="row">The zero-based cell row.</param>
    /// <returns>The zero-based frame index, or <c>-1</c>.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="column"/> or <paramref name="row"/> is out of range.</exception>
    public int GetFrameIndex(int column, int row)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(column);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(column, Columns);
        ArgumentOutOfRangeException.ThrowIfNegative(row);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(row, Rows);

        // Cells are stored row-major, so cell (2, 1) in a 4-column grid is element 6; subtracting
        // one turns an empty zero cell into -1.
        return _cells[row * Columns + column] - 1;
    }

    /// <inheritdoc/>
    public override string ToString()
        => $"{Columns}x{Rows} tiles";
}
