using System.Buffers.Binary;

namespace FentaTec.Formats.World;

/// <summary>
/// A track resource's heightmap file as a list of grids that can be replaced and written back.
/// </summary>
public sealed class TerrainHeightmap
{
    private byte[] _bytes;
    private TerrainGridTable _table;

    private TerrainHeightmap(byte[] bytes)
    {
        _bytes = bytes;
        // Each block is (n + 1)² bytes, one per corner. For example, a 16-cell grid takes 17 × 17
        // = 289 bytes.
        _table = TerrainGridTable.Read(bytes, n => (n + 1) * (n + 1));
    }

    /// <summary>
    /// How many edits have been made, so a session can tell whether it needs saving.
    /// </summary>
    public int Revision { get; private set; }

    /// <summary>The file's index and blocks.</summary>
    public TerrainGridTable Table => _table;

    /// <summary>
    /// Whether the file's blocks walk it exactly.
    /// </summary>
    public bool IsExact => _table.IsExact;

    /// <summary>How many grids the file carries, empty records not counted.</summary>
    public int GridCount => _table.OccupiedCount;

    /// <summary>
    /// Reads a heightmap file, the empty records included.
    /// </summary>
    public static TerrainHeightmap Read(ReadOnlyMemory<byte> data) => new(data.ToArray());

    /// <summary>
    /// A file carrying no grids.
    /// </summary>
    public static TerrainHeightmap Create() => new(new byte[TerrainGridTable.TableSize]);

    /// <summary>
    /// The first record holding no grid, or -1 when every record is occupied.
    /// </summary>
    public int FirstFreeId()
    {
        // Free means the recorded size is zero, whatever the flag word holds.
        for (int id = 0; id < TerrainGridTable.RecordCount; id++)
            if (_table.SizeOf(id) == 0) return id;
        return -1;
    }

    /// <summary>
    /// Puts a grid of <paramref name="size"/> cells a side at record <paramref name="id"/>, every
    /// corner set to 64.
    /// </summary>
    public void AddGrid(int id, int size)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(id);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(id, TerrainGridTable.RecordCount);
        if (_table.SizeOf(id) != 0) throw new ArgumentOutOfRangeException(
            nameof(id), id, "The id already carries a grid.");
        // The size is a power of two from 8 to 256, so the largest block is 257 × 257 = 66049
        // bytes.
        if (size is < 8 or > 256 || !int.IsPow2(size)) throw new ArgumentOutOfRangeException(
            nameof(size), size, "A grid is 8 to 256 cells across, a power of two.");

        var block = new byte[(size + 1) * (size + 1)];
        // Every corner starts at the raw byte 64.
        Array.Fill(block, (byte)64);
        LayOut(id, size, block);
    }

    /// <summary>
    /// Empties record <paramref name="id"/>.
    /// </summary>
    public void RemoveGrid(int id)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(id);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(id, TerrainGridTable.RecordCount);
        if (_table.SizeOf(id) == 0) throw new ArgumentOutOfRangeException(
            nameof(id), id, "The id carries no grid.");

        // A size of zero with an empty block drops the grid's bytes and marks the record free.
        LayOut(id, 0, Array.Empty<byte>());
    }

    /// <summary>
    /// Sets the signed height at corner (<paramref name="x"/>, <paramref name="y"/>), clamped
    /// into -128..127.
    /// </summary>
    public void SetCorner(int id, int x, int y, int value)
    {
        int size = _table.SizeOf(id);
        int offset = _table.OffsetOf(id);
        // A grid the walk never reached has no offset, so it is rejected here just like an empty
        // one.
        if (size == 0 || offset < 0) throw new ArgumentOutOfRangeException(
            nameof(id), id, "The id carries no grid.");
        ArgumentOutOfRangeException.ThrowIfNegative(x);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(x, size);
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(y, size);

        // The value is stored as its two's-complement byte. For example, -1 is written as 0xFF.
        byte corner = unchecked((byte)(sbyte)Math.Clamp(value, -128, 127));
        // Corners are stored row by row with size + 1 per row, so (x, y) sits at y × (size + 1) +
        // x within the block.
        ref byte target = ref _bytes[offset + (y * (size + 1) + x)];
        // Revision only moves when a byte actually changes.
        if (target != corner)
        {
            target = corner;
            Revision++;
        }
    }

    /// <summary>
    /// Rebuilds the file with record <paramref name="id"/> given a new size and block.
    /// </summary>
    private void LayOut(int id, int size, byte[] block)
    {
        // If the walk did not cover the whole file, rebuilding from the blocks would drop the
        // trailing bytes, so the edit is refused.
        if (!_table.IsExact) throw new InvalidOperationException(
            "The heightmap's blocks do not walk the file exactly, so it cannot be laid out again.");

        int total = TerrainGridTable.TableSize;
        for (int i = 0; i < TerrainGridTable.RecordCount; i++)
            total += i == id ? block.Length : _table.BlockOf(i).Length;

        var output = new byte[total];
        // The old index is copied so that every other record keeps its flag word and size.
        _bytes.AsSpan(0, Math.Min(_bytes.Length, TerrainGridTable.TableSize)).CopyTo(output);

        var record = output.AsSpan(id * TerrainGridTable.RecordStride, TerrainGridTable.RecordStride);
        // Clearing the record also zeroes its first word and flag word before the new size is
        // written.
        record.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(record[8..], (uint)size);

        int at = TerrainGridTable.TableSize;
        for (int i = 0; i < TerrainGridTable.RecordCount; i++)
        {
            ReadOnlySpan<byte> data = i == id ? block : _table.BlockOf(i).Span;
            data.CopyTo(output.AsSpan(at));
            at += data.Length;
        }

        _bytes = output;
        // The table is read again so that offsets and blocks point into the new buffer and not the
        // old one.
        _table = TerrainGridTable.Read(output, n => (n + 1) * (n + 1));
        Revision++;
    }

    /// <summary>Returns a copy of the file.</summary>
    public byte[] Write() => (byte[])_bytes.Clone();

    /// <summary>
    /// A view of one grid, false for an empty record or one whose block is the wrong shape.
    /// </summary>
    public bool TryGetGrid(int id, out TerrainHeightGrid grid)
    {
        grid = default;
        int size = _table.SizeOf(id);
        var block = _table.BlockOf(id);
        if (size == 0 || block.Length != (size + 1) * (size + 1)) return false;

        grid = new TerrainHeightGrid(size, block);
        return true;
    }

    /// <inheritdoc />
    public override string ToString() => $"terrain heightmaps: {_table}";
}
