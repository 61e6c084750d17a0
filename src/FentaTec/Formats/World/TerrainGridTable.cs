using System.Buffers.Binary;

namespace FentaTec.Formats.World;

/// <summary>
/// The table of grids that opens a terrain file, and the data for every grid in it.
/// </summary>
/// <remarks>
/// <para>
/// 256 records, twelve bytes each, make up the first 3072 bytes. The middle word of each record
/// is a flag word and the third is the record's size, read unsigned.
/// </para>
/// <para>
/// The blocks of the occupied records follow the table back to back, in record order.
/// </para>
/// </remarks>
public sealed class TerrainGridTable
{
    /// <summary>The records in the file's index.</summary>
    public const int RecordCount = 256;

    /// <summary>The width of one index record.</summary>
    public const int RecordStride = 12;

    /// <summary>The size of the whole index.</summary>
    public const int TableSize = RecordCount * RecordStride;

    private readonly int[] _sizes;
    private readonly ReadOnlyMemory<byte>[] _blocks;
    private readonly int[] _offsets;

    private TerrainGridTable(
        int[] sizes, ReadOnlyMemory<byte>[] blocks, int[] offsets, uint[] flags, int consumed, int length)
    {
        _sizes = sizes;
        _blocks = blocks;
        _offsets = offsets;
        Flags = flags;
        BytesConsumed = consumed;
        Length = length;
    }

    /// <summary>The flag word in each record.</summary>
    public IReadOnlyList<uint> Flags { get; }

    /// <summary>How many bytes the walk took, which for an exact file is the whole of it.</summary>
    public int BytesConsumed { get; }

    /// <summary>The file's length in bytes.</summary>
    public int Length { get; }

    /// <summary>Whether the walk ended exactly on the file's last byte.</summary>
    public bool IsExact => BytesConsumed == Length;

    /// <summary>
    /// The size recorded for grid <paramref name="id"/>, zero for an empty record.
    /// </summary>
    public int SizeOf(int id)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(id);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(id, RecordCount);
        return _sizes[id];
    }

    /// <summary>
    /// The bytes of grid <paramref name="id"/>, empty for an empty record.
    /// </summary>
    public ReadOnlyMemory<byte> BlockOf(int id)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(id);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(id, RecordCount);
        return _blocks[id];
    }

    /// <summary>
    /// Where grid <paramref name="id"/>'s bytes sit in this file, negative for an empty record.
    /// </summary>
    public int OffsetOf(int id)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(id);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(id, RecordCount);
        return _offsets[id];
    }

    /// <summary>How many of the 256 records carry a grid.</summary>
    public int OccupiedCount
    {
        get
        {
            int count = 0;
            foreach (int size in _sizes) if (size != 0) count++;
            return count;
        }
    }

    /// <summary>
    /// Reads the file, measuring each occupied record's block with <paramref name="blockSize"/>
    /// applied to its recorded size.
    /// </summary>
    public static TerrainGridTable Read(ReadOnlyMemory<byte> data, Func<int, int> blockSize)
    {
        ArgumentNullException.ThrowIfNull(blockSize);

        var sizes = new int[RecordCount];
        var flags = new uint[RecordCount];
        var blocks = new ReadOnlyMemory<byte>[RecordCount];
        var offsets = new int[RecordCount];
        // A record that is empty, or that lies past the point where the walk stopped, keeps offset
        // -1.
        Array.Fill(offsets, -1);

        // A file shorter than the index reports nothing consumed and leaves every record empty.
        if (data.Length < TableSize) return new(sizes, blocks, offsets, flags, 0, data.Length);

        var table = data.Span[..TableSize];
        for (int id = 0; id < RecordCount; id++)
        {
            var record = table.Slice(id * RecordStride, RecordStride);
            flags[id] = BinaryPrimitives.ReadUInt32LittleEndian(record[4..]);
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(record[8..]);
            // A size that does not fit in an int is read as zero, so that record counts as empty.
            sizes[id] = size <= int.MaxValue ? (int)size : 0;
        }

        int at = TableSize;
        for (int id = 0; id < RecordCount; id++)
        {
            // An empty record takes no bytes, so the next occupied block follows straight on from
            // the previous one.
            if (sizes[id] == 0) continue;
            int expected = blockSize(sizes[id]);
            // The walk stops at the first block that is non-positive or runs past the end. Later
            // records then stay empty and BytesConsumed falls short of Length.
            if (expected <= 0 || expected > data.Length - at) break;
            blocks[id] = data.Slice(at, expected);
            offsets[id] = at;
            at += expected;
        }

        // BytesConsumed is the end of the last block that was placed, which is what IsExact
        // compares against Length.
        return new(sizes, blocks, offsets, flags, at, data.Length);
    }

    /// <inheritdoc />
    public override string ToString() =>
        $"{OccupiedCount} of {RecordCount} records, {BytesConsumed} of {Length} bytes consumed";
}
