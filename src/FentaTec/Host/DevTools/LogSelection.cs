namespace FentaTec.Host.DevTools;

/// <summary>
/// A highlighted run of cells within the console log, anchored where the drag
/// began and following the pointer.
/// </summary>
public sealed class LogSelection
{
    private int _anchorRow = -1, _focusRow = -1;
    private int _anchorColumn, _focusColumn;

    /// <summary>
    /// A click without a drag leaves anchor equal to focus, which counts as no selection.
    /// </summary>
    public bool IsActive =>
        _anchorRow >= 0 && _focusRow >= 0 && !(IsSameRow && _anchorColumn == _focusColumn);

    private bool IsSameRow => _anchorRow == _focusRow;

    /// <summary>The button is still down.</summary>
    public bool IsDragging { get; private set; }

    /// <summary>Earliest row touched, or -1 with nothing selected.</summary>
    public int FirstRow => IsActive ? Math.Min(_anchorRow, _focusRow) : -1;

    /// <summary>Latest row touched, or -1 with nothing selected.</summary>
    public int LastRow => IsActive ? Math.Max(_anchorRow, _focusRow) : -1;

    public void Begin(int row, int column)
    {
        _anchorRow = row;
        _anchorColumn = Math.Max(0, column);
        _focusRow = row;
        _focusColumn = _anchorColumn;
        IsDragging = true;
    }

    public void Extend(int row, int column)
    {
        // Extending before any Begin, or after Clear, does nothing.
        if (_anchorRow < 0)
            return;
        _focusRow = row;
        _focusColumn = Math.Max(0, column);
    }

    /// <summary>Releases the button; the selection it built stays.</summary>
    public void End() => IsDragging = false;

    public void SelectAll(int rowCount, int lastRowLength)
    {
        // An empty log selects nothing rather than setting up a negative focus row.
        if (rowCount <= 0)
        {
            Clear();
            return;
        }
        _anchorRow = 0;
        _anchorColumn = 0;
        _focusRow = rowCount - 1;
        // The focus sits just past the last character, so the final row is included in full.
        _focusColumn = Math.Max(0, lastRowLength);
        IsDragging = false;
    }

    public void Clear()
    {
        _anchorRow = -1;
        _focusRow = -1;
        _anchorColumn = 0;
        _focusColumn = 0;
        IsDragging = false;
    }

    /// <summary>The cell range to shade on <paramref name="row"/>, if that row falls inside it.</summary>
    public bool TryRangeFor(int row, int length, out int from, out int to)
    {
        from = to = 0;
        // Rows outside the first to last row span, or an empty selection, shade nothing.
        if (!IsActive || row < FirstRow || row > LastRow)
            return false;

        var (firstRow, firstColumn, lastRow, lastColumn) = Normalised();
        int begin = row == firstRow ? firstColumn : 0;
        // Rows in the middle of the span are shaded in full, from 0 to their length.
        int end = row == lastRow ? lastColumn : length;
        // Stored columns may exceed this row's length, so both ends are clamped; a result of to <=
        // from reports no shading.
        from = Math.Clamp(begin, 0, length);
        to = Math.Clamp(end, 0, length);
        return to > from;
    }

    public (int FirstRow, int FirstColumn, int LastRow, int LastColumn) Normalised()
    {
        // Sorts the two ends into reading order; on a single row with equal columns the anchor
        // counts as first.
        bool focusIsLater = _anchorRow < _focusRow || (IsSameRow && _anchorColumn <= _focusColumn);
        return focusIsLater
            ? (_anchorRow, _anchorColumn, _focusRow, _focusColumn)
            : (_focusRow, _focusColumn, _anchorRow, _anchorColumn);
    }
}
