using System.Numerics;
using System.Text;

namespace FentaTec.Net;

/// <summary>
/// Packing values at bit granularity into a byte buffer, so that a flag costs one bit and a small value only the bits
/// its range needs.
/// </summary>
/// <remarks>
/// LSB-first, through a 64-bit accumulator that is flushed into the buffer a byte at a time.
/// </remarks>
public sealed class BitWriter
{
    private byte[] _buffer;
    private ulong _scratch;
    private int _scratchBits;
    private int _bytes;

    public BitWriter(int capacity = 256)
    {
        _buffer = new byte[Math.Max(capacity, 8)];
    }

    /// <summary>Bits written so far, including any not yet flushed into the buffer.</summary>
    public int BitCount => (_bytes * 8) + _scratchBits;

    /// <summary>Bytes written so far, rounding the scratch bits up to the byte they would occupy.</summary>
    public int ByteCount => _bytes + ((_scratchBits + 7) >> 3);

    public void Reset()
    {
        _scratch = 0;
        _scratchBits = 0;
        _bytes = 0;
    }

    public void WriteBits(uint value, int bits)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(bits, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(bits, 32);

        // A shift by 32 on a uint wraps to a shift of zero, so full-width values skip the mask.
        ulong masked = bits == 32 ? value : value & ((1U << bits) - 1);
        _scratch |= masked << _scratchBits;
        _scratchBits += bits;

        // Whole bytes are flushed each time, so fewer than eight bits are ever left in scratch and
        // a 32-bit write cannot overflow the 64-bit accumulator.
        while (_scratchBits >= 8)
        {
            EnsureCapacity(_bytes + 1);
            _buffer[_bytes++] = (byte)_scratch;
            _scratch >>= 8;
            _scratchBits -= 8;
        }
    }

    public void WriteBool(bool value) => WriteBits(value ? 1u : 0u, 1);

    /// <summary>
    /// Write a value that lies in a known range, in exactly as many bits as that range needs. A facing between zero and
    /// three hundred and fifty-nine degrees needs nine. Values outside the range are clamped to it.
    /// </summary>
    public void WriteRanged(int value, int min, int max)
    {
        int bits = BitsForRange(min, max);
        if (bits == 0)
        {
            return;
        }

        // Stored as an offset from min, e.g. 250 in 200..300 is written as 50 in seven bits.
        WriteBits((uint)(Math.Clamp(value, min, max) - min), bits);
    }

    /// <summary>
    /// Write a value that is usually small, in seven-bit groups with the high bit as continuation. Below 128 it takes one
    /// byte, at most five.
    /// </summary>
    public void WriteVarUInt(uint value)
    {
        while (value >= 0x80)
        {
            // Each group except the last has its high bit set. For example 300 is written as 0xAC
            // then 0x02.
            WriteBits((value & 0x7F) | 0x80, 8);
            value >>= 7;
        }

        WriteBits(value, 8);
    }

    /// <summary>Signed, with the low bit carrying the sign, which keeps small negatives as small as small positives.</summary>
    public void WriteVarInt(int value) => WriteVarUInt((uint)((value << 1) ^ (value >> 31)));

    public void WriteSingle(float value) => WriteBits(BitConverter.SingleToUInt32Bits(value), 32);

    public void WriteDouble(double value)
    {
        ulong bits = BitConverter.DoubleToUInt64Bits(value);
        WriteBits((uint)bits, 32);
        WriteBits((uint)(bits >> 32), 32);
    }

    public void WriteQuantized(float value, float min, float max, int bits) => WriteBits(Quantize.ToBits(value, min, max, bits), bits);

    public void WriteBytes(ReadOnlySpan<byte> data)
    {
        WriteVarUInt((uint)data.Length);
        foreach (byte raw in data)
        {
            WriteBits(raw, 8);
        }
    }

    public void WriteString(string value, int maxBytes = 1024)
    {
        ArgumentNullException.ThrowIfNull(value);
        byte[] raw = Encoding.UTF8.GetBytes(value);
        // Truncating can split a multi-byte UTF-8 sequence. The reader decodes whatever bytes
        // arrived.
        WriteBytes(raw.AsSpan(0, Math.Min(raw.Length, maxBytes)));
    }

    /// <summary>Snapshot of the bytes written, flushing any partial byte as its low bits.</summary>
    public ReadOnlySpan<byte> AsSpan()
    {
        // The partial byte is written without advancing _bytes, so later writes still continue
        // from it.
        if (_scratchBits > 0)
        {
            EnsureCapacity(_bytes + 1);
            _buffer[_bytes] = (byte)_scratch;
        }

        return _buffer.AsSpan(0, ByteCount);
    }

    public byte[] ToArray() =>
        // AsSpan flushes any partial byte, sizing the buffer for the ceiling-divide byte count ByteCount reports.
        AsSpan().ToArray();

    /// <summary>Bits needed to distinguish every value from <paramref name="min"/> to <paramref name="max"/>.</summary>
    public static int BitsForRange(int min, int max)
    {
        // Computed as unsigned so that a span such as int.MinValue..int.MaxValue does not go
        // negative. That span needs 32 bits.
        uint range = (uint)(max - min);
        return range == 0 ? 0 : 32 - BitOperations.LeadingZeroCount(range);
    }

    private void EnsureCapacity(int bytes)
    {
        if (bytes > _buffer.Length)
        {
            Array.Resize(ref _buffer, Math.Max(bytes, _buffer.Length * 2));
        }
    }
}
