namespace FentaTec.Formats.World;

/// <summary>
/// One grid of signed corner heights, <see cref="Size"/> cells a side.
/// </summary>
public readonly record struct TerrainHeightGrid(int Size, ReadOnlyMemory<byte> Corners)
{
    /// <summary>
    /// Raw byte is height + 64.
    /// </summary>
    public const double Bias = 64.0;

    /// <summary>
    /// Vertex units per stored cell.
    /// </summary>
    public const double UnitsPerSample = 256.0;

    /// <summary>
    /// Corners per row.
    /// </summary>
    public int Stride => Size + 1;

    /// <summary>
    /// The signed height at a corner.
    /// </summary>
    public int Corner(int x, int y)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(x);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(x, Size);
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(y, Size);

        // Each corner byte is read as signed, giving -128..127.
        return unchecked((sbyte)Corners.Span[(y * Stride) + x]);
    }

    /// <summary>
    /// The height at an arbitrary point, bilinear between corners, in vertex units.
    /// </summary>
    public double Sample(double x, double y)
    {
        // NaN coordinates and empty grids give 0 rather than throwing.
        if (Corners.IsEmpty || double.IsNaN(x) || double.IsNaN(y)) return 0;
        // The cast truncates toward zero, so a coordinate between -1 and 0 lands in cell 0 rather
        // than being rejected.
        int cellX = (int)x;
        int cellY = (int)y;
        if (cellX < 0 || cellY < 0 || cellX > Size || cellY > Size) return 0;

        double fractionX = x - cellX;
        double fractionY = y - cellY;
        // A point on the far edge is moved into the last cell with fraction 1, so the
        // interpolation reads corner Size instead of reading past the row.
        if (cellX == Size)
        {
            cellX--;
            fractionX = 1;
        }

        if (cellY == Size)
        {
            cellY--;
            fractionY = 1;
        }

        var corners = Corners.Span;
        int row = cellY * Stride;
        int next = row + Stride;
        double a = unchecked((sbyte)corners[row + cellX]);
        double b = unchecked((sbyte)corners[row + cellX + 1]);
        double c = unchecked((sbyte)corners[next + cellX]);
        double d = unchecked((sbyte)corners[next + cellX + 1]);
        double top = a + (((b - a) * fractionX));
        double bottom = c + (((d - c) * fractionX));
        // The height is the bilinear mix minus the bias of 64, scaled by 256. For example, a mix
        // of 66 gives (66 − 64) × 256 = 512.
        return ((top + (((bottom - top) * fractionY))) - Bias) * UnitsPerSample;
    }
}
