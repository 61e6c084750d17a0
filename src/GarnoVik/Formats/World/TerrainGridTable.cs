namespace GarnoVik.Formats.World;

/// <summary>
/// <c>TERRAIN.DAT</c>'s grid table: 256 twelve-byte records, then one block
/// of whatever size each occupied record names, in record order.
/// </summary>
public sealed class TerrainGridTable
{
    /// <summary>How many records the table holds.</summary>
    public const int RecordCount = 256;
    /// <summary>The size of one record.</summary>
    public const int RecordStride = 12;
    /// <summary>256 records times 12 bytes.</summary>
    public const int TableSize = RecordCount * RecordStride;

    private readonly int[] _sizes;
    private readonly ReadOnlyMemory<byte>[] _blocks;

    private TerrainGridTable(int[] sizes, ReadOnlyMemory<byte>[] blocks,
        uint[] flags, int consumed, int length)
    {
        _sizes = sizes;
        _blocks = blocks;
        Flags = flags;
        BytesConsumed = consumed;
        Length = length;
    }

    /// <summary>The flags word of each record, in record order.</summary>
    public IReadOnlyList<uint> Flags { get; }
    /// <summary>How many bytes the table and its blocks consume.</summary>
    public int BytesConsumed { get; }
    /// <summary>How many bytes the section held.</summary>
    public int Length { get; }
    /// <summary>True when the table and its blocks consume the section exactly.</summary>
    public bool IsExact => BytesConsumed == Length;

    /// <summary>The declared size of the block of record <paramref name="id"/>, or 0 when it has none.</summary>
    public int SizeOf(int id)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(id);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(id, RecordCount);
        return _sizes[id];
    }

    /// <summary>
    /// The bytes of the block of record <paramref name="id"/>, or an empty
    /// memory when it has none or its claimed extent ran past the end of the
    /// file. Check <see cref="ReadOnlyMemory{T}.Length"/> against
    /// <see cref="SizeOf"/>.
    /// </summary>
    public ReadOnlyMemory<byte> BlockOf(int id)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(id);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(id, RecordCount);
        return _blocks[id];
    }

    /// <summary>How many of the 256 records are occupied.</summary>
    public int OccupiedCount
    {
        get
        {
            int count = 0;
            foreach (int size in _sizes)
            {
                if (size != 0)
                {
                    count++;
                }
            }
            return count;
        }
    }

    /// <summary>
    /// Reads a grid table followed by one block per occupied record.
    /// </summary>
    /// <param name="data">The section.</param>
    /// <param name="blockSize">
    /// The byte count a record of the given Size declares, for example
    /// <c>(Size + 1) * (Size + 1)</c> for a heightmap.
    /// </param>
    public static TerrainGridTable Read(ReadOnlyMemory<byte> data,
        Func<int, int> blockSize)
    {
        ArgumentNullException.ThrowIfNull(blockSize);
        int[] sizes = new int[RecordCount];
        uint[] flags = new uint[RecordCount];
        var blocks = new ReadOnlyMemory<byte>[RecordCount];
        // A section shorter than the table yields all-empty records and zero bytes consumed, so
        // IsExact is true only for an empty section.
        if (data.Length < TableSize)
        {
            return new(sizes, blocks, flags, 0, data.Length);
        }
        ReadOnlySpan<byte> span = data.Span[..TableSize];
        for (int id = 0; id < RecordCount; id++)
        {
            ReadOnlySpan<byte> record = span.Slice(id * RecordStride, RecordStride);
            // Bytes 0-3 of each record are not read; bytes 4-7 are the flags and 8-11 the size.
            flags[id] = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(record[4..]);
            uint size = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(record[8..]);
            // A size above int.MaxValue is treated as an empty record so the int arithmetic that
            // follows cannot see it.
            sizes[id] = size <= int.MaxValue ? (int)size : 0;
        }
        // Blocks start right after the 3072-byte table and follow each other with no gap, in
        // record order.
        int offset = TableSize;
        for (int id = 0; id < RecordCount; id++)
        {
            if (sizes[id] == 0)
            {
                continue;
            }
            int length = blockSize(sizes[id]);
            // A non-positive length, including one that overflowed in the size function, or one
            // that overruns the data stops the read; every later record keeps an empty block.
            if (length <= 0 || length > data.Length - offset)
            {
                // Breaking rather than skipping is needed because the next block's offset depends
                // on this one's length.
                break;
            }
            blocks[id] = data.Slice(offset, length);
            offset += length;
        }
        // The offset stops at the last block read, so BytesConsumed below Length marks a truncated
        // or trailing section.
        return new(sizes, blocks, flags, offset, data.Length);
    }

    /// <inheritdoc/>
    public override string ToString() =>
        $"{OccupiedCount} of {RecordCount} records, {BytesConsumed} of {Length} bytes consumed";
}
