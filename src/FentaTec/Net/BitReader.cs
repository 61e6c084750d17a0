using System.Text;

namespace FentaTec.Net;

/// <summary>
/// The counterpart to <see cref="BitWriter"/>. Reads from a buffer supplied by the wire. Every read is checked against
/// what is actually there, and running past the end sets an overflow flag instead of throwing. On a datagram that
/// arrived off the internet, throwing is a denial-of-service vulnerability; a flag that callers must consult is not.
/// </summary>
/// <remarks>
/// A <c>ref struct</c> over the caller's span, so a view of a pooled buffer can never escape it.
/// </remarks>
public ref struct BitReader
{
    private readonly ReadOnlySpan<byte> _data;
    private int _bitPosition;

    public BitReader(ReadOnlySpan<byte> data)
    {
        _data = data;
    }

    /// <summary>Set when a read ran past the end or asked for something that could not fit. Once set it stays set.</summary>
    public bool IsOverflowed { get; private set; }

    /// <summary>Bits left before the end of the buffer.</summary>
    public readonly int BitsRemaining => Math.Max(0, _data.Length * 8 - _bitPosition);

    public uint ReadBits(int bits)
    {
        // A width outside one to thirty-two or past the end returns zero and sets the flag, so
        // callers check IsOverflowed once after a batch of reads.
        if (bits is < 1 or > 32 || bits > BitsRemaining)
        {
            IsOverflowed = true;
            // The position is moved to the end so that every later read also fails, instead of
            // resuming mid-stream after a bad request.
            _bitPosition = _data.Length * 8;
            return 0;
        }

        uint value = 0;
        int consumed = 0;
        while (consumed < bits)
        {
            // Bits come out LSB-first, matching BitWriter. A read starting at bit 5 takes three
            // bits from this byte and the rest from the next.
            int byteIndex = _bitPosition >> 3;
            int used = _bitPosition & 7;
            int take = Math.Min(8 - used, bits - consumed);
            uint piece = (uint)(_data[byteIndex] >> used) & ((1u << take) - 1);
            value |= piece << consumed;
            consumed += take;
            _bitPosition += take;
        }

        return value;
    }

    public bool ReadBool() => ReadBits(1) != 0;

    /// <summary>Read a value written by <see cref="BitWriter.WriteRanged"/>.</summary>
    public int ReadRanged(int min, int max)
    {
        int bits = BitWriter.BitsForRange(min, max);
        if (bits == 0)
        {
            return min;
        }

        // A corrupted stream cannot push the value above the range it was encoded from.
        return (int)Math.Min(min + ReadBits(bits), max);
    }

    public uint ReadVarUInt()
    {
        uint value = 0;
        // At most five groups of seven bits, enough for 32 bits. A sixth continuation bit marks
        // the stream as corrupt.
        for (int shift = 0; shift < 35; shift += 7)
        {
            uint chunk = ReadBits(8);
            value |= (chunk & 0x7F) << shift;
            if ((chunk & 0x80) == 0)
            {
                return value;
            }
        }

        IsOverflowed = true;
        return 0;
    }

    public int ReadVarInt()
    {
        uint zigzag = ReadVarUInt();
        // Undoes the zigzag mapping, e.g. 3 becomes -2 and 4 becomes 2.
        return (int)(zigzag >> 1) ^ -(int)(zigzag & 1);
    }

    public float ReadSingle() => BitConverter.UInt32BitsToSingle(ReadBits(32));

    public double ReadDouble()
    {
        // The low word comes first, the order WriteDouble uses.
        ulong low = ReadBits(32);
        ulong high = ReadBits(32);
        return BitConverter.UInt64BitsToDouble(low | (high << 32));
    }

    public float ReadQuantized(float min, float max, int bits) => Quantize.FromBits(ReadBits(bits), min, max, bits);

    /// <summary>
    /// Read a length-prefixed byte array. The prefix is refused if it implies more bytes than remain, so a corrupted
    /// stream cannot ask for a two-gigabyte array it does not have.
    /// </summary>
    public byte[] ReadBytes(int maxBytes = 64 * 1024)
    {
        uint length = ReadVarUInt();
        // Both limits are checked before allocating, so the array is never larger than the bytes
        // actually present.
        if (length > maxBytes || length * 8 > BitsRemaining)
        {
            IsOverflowed = true;
            return Array.Empty<byte>();
        }

        byte[] bytes = new byte[(int)length];
        for (int index = 0; index < bytes.Length; index++)
        {
            bytes[index] = (byte)ReadBits(8);
        }

        return bytes;
    }

    public string ReadString(int maxBytes = 1024) => Encoding.UTF8.GetString(ReadBytes(maxBytes));
}
