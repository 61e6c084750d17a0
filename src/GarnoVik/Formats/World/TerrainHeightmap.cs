namespace GarnoVik.Formats.World;

/// <summary>
/// The heightmap section of <c>TERRAIN.DAT</c>.
/// </summary>
public sealed class TerrainHeightmap
{
    private readonly TerrainGridTable _table;

    private TerrainHeightmap(TerrainGridTable table) => _table = table;

    /// <summary>The section's grid records.</summary>
    public TerrainGridTable Table => _table;
    /// <summary>True when the blocks consume the whole section.</summary>
    public bool IsExact => _table.IsExact;
    /// <summary>How many of the 256 records are occupied.</summary>
    public int GridCount => _table.OccupiedCount;

    /// <summary>
    /// Reads the section from its first byte.
    /// </summary>
    public static TerrainHeightmap Read(ReadOnlyMemory<byte> data) =>
        new(TerrainGridTable.Read(data, n => (n + 1) * (n + 1)));

    /// <summary>
    /// The grid of record <paramref name="id"/>, or false when the record is
    /// empty or its claimed extent ran past the end of the file.
    /// </summary>
    public bool TryGetGrid(int id, out TerrainHeightGrid grid)
    {
        grid = default;
        int size = _table.SizeOf(id);
        ReadOnlyMemory<byte> block = _table.BlockOf(id);
        // An empty block with a nonzero size means the table read stopped at or before this
        // record.
        if (size == 0 || block.Length != (size + 1) * (size + 1))
        {
            return false;
        }
        grid = new(size, block);
        return true;
    }

    /// <inheritdoc/>
    public override string ToString() =>
        $"terrain heightmaps: {_table}";
}

/// <summary>
/// One heightmap block: a (<see cref="Size"/> + 1) square of corner heights,
/// one signed byte each.
/// </summary>
/// <remarks>
/// A decoded height is <c>(sbyte)byte - Bias</c> grid cells, multiplied by
/// <see cref="UnitsPerSample"/> to give terrain units.
/// </remarks>
public readonly record struct TerrainHeightGrid(int Size, ReadOnlyMemory<byte> Corners)
{
    /// <summary>The bias the file stores each byte with.</summary>
    public const double Bias = 64;
    /// <summary>Terrain units per grid cell.</summary>
    public const double UnitsPerSample = 256;

    /// <summary>Corners per row and column: <see cref="Size"/> + 1.</summary>
    public int Stride => Size + 1;

    /// <summary>The raw signed byte at <paramref name="x"/>, <paramref name="y"/>.</summary>
    /// <remarks>X runs along a row, Y across rows.</remarks>
    public int Corner(int x, int y)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(x);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(x, Size);
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(y, Size);
        // Row-major, Stride bytes per row; the byte is reinterpreted as signed, so 0xFF reads as
        // -1.
        return (sbyte)Corners.Span[y * Stride + x];
    }

    /// <summary>The bilinear height at a position in grid cells, in terrain units.</summary>
    /// <remarks>
    /// A position outside the block, or a NaN coordinate, yields 0.
    /// </remarks>
    public double Sample(double x, double y)
    {
        if (Corners.IsEmpty || double.IsNaN(x) || double.IsNaN(y))
        {
            return 0;
        }
        // The cast truncates toward zero, so -0.5 gives 0 and is accepted as column 0 rather than
        // rejected; infinities and values past int range are not caught here.
        int i = (int)x, j = (int)y;
        if (i < 0 || j < 0 || i > Size || j > Size)
        {
            return 0;
        }
        double fx = x - i, fy = y - j;
        // A position exactly on the far edge uses the last cell at its far side, so x == Size
        // reads corner Size without indexing past the row.
        if (i == Size) { i--; fx = 1; }
        if (j == Size) { j--; fy = 1; }
        var bytes = Corners.Span;
        int row = j * Stride, next = row + Stride;
        double h00 = (sbyte)bytes[row + i], h10 = (sbyte)bytes[row + i + 1];
        double h01 = (sbyte)bytes[next + i], h11 = (sbyte)bytes[next + i + 1];
        // Interpolates along x on both rows, then along y between them, e.g. corners 64, 66 at fx
        // 0.5 give 65 on that row.
        double top = h00 + (h10 - h00) * fx, bottom = h01 + (h11 - h01) * fx;
        // The bias is taken off after interpolation, so a uniform byte of 65 samples as 1 * 256 =
        // 256 units.
        return (top + (bottom - top) * fy - Bias) * UnitsPerSample;
    }

    /// <inheritdoc/>
    public override string ToString() =>
        $"TerrainHeightGrid {{ Size = {Size}, Corners = {Corners}, Stride = {Stride} }}";
}
