using System.Buffers.Binary;
using System.Text;

namespace FentaTec.Core.IO;

/// <summary>
/// Sequential reads over a byte span, little-endian unless a method says otherwise.
/// </summary>
/// <remarks>
/// <para>
/// A failed read throws <see cref="EndOfStreamException"/> and leaves the cursor
/// where it was.
/// </para>
/// </remarks>
public ref struct SpanReader
{
    private readonly ReadOnlySpan<byte> _data;
    private int _position;

    public SpanReader(ReadOnlySpan<byte> data)
    {
        _data = data;
        _position = 0;
    }

    /// <summary>The whole span this reads from.</summary>
    public readonly ReadOnlySpan<byte> Data => _data;

    public readonly int Length => _data.Length;

    /// <summary>
    /// The cursor, as a byte offset into <see cref="Data"/>.
    /// </summary>
    public int Position
    {
        readonly get => _position;
        set
        {
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(value, _data.Length);

            _position = value;
        }
    }

    /// <summary>Bytes left between the cursor and the end of the span.</summary>
    public readonly int Remaining => _data.Length - _position;

    public readonly bool EndOfData => _position >= _data.Length;

    public void Skip(int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);

        // Advance checks first, so a skip past the end throws and leaves the cursor unmoved.
        _position = Advance(count);
    }

    /// <summary>
    /// Advances the cursor to the next multiple of <paramref name="alignment"/>.
    /// </summary>
    public void Align(int alignment)
    {
        // AlignUp comes before the bounds check, so a failing align leaves the cursor unmoved.
        var aligned = Numerics.IgiMath.AlignUp(_position, alignment);

        if (aligned > _data.Length)
        {
            throw new EndOfStreamException($"Aligning to {alignment} from offset {_position} runs past the end of {_data.Length} bytes.");
        }

        _position = aligned;
    }

    public byte ReadByte()
    {
        var start = _position;
        // The cursor moves before the index, but Advance throws first at the end of the span, so a
        // failed read moves nothing.
        _position = Advance(1);

        return _data[start];
    }

    public sbyte ReadSByte() => (sbyte)ReadByte();

    public ushort ReadUInt16LittleEndian() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));

    public ushort ReadUInt16BigEndian() => BinaryPrimitives.ReadUInt16BigEndian(Take(2));

    public short ReadInt16LittleEndian() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));

    public short ReadInt16BigEndian() => BinaryPrimitives.ReadInt16BigEndian(Take(2));

    public uint ReadUInt32LittleEndian() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));

    public uint ReadUInt32BigEndian() => BinaryPrimitives.ReadUInt32BigEndian(Take(4));

    public int ReadInt32LittleEndian() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));

    public int ReadInt32BigEndian() => BinaryPrimitives.ReadInt32BigEndian(Take(4));

    public float ReadSingleLittleEndian() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));

    public double ReadDoubleLittleEndian() => BinaryPrimitives.ReadDoubleLittleEndian(Take(8));

    public FourCc ReadFourCc() => FourCc.FromBytes(Take(4));

    public ReadOnlySpan<byte> ReadBytes(int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);

        return Take(count);
    }

    /// <summary>
    /// Reads a NUL-terminated string and moves past the terminator. Latin-1 rather than
    /// UTF-8 because it assigns a value to every byte, so a string that is not valid
    /// UTF-8 still decodes and still round-trips.
    /// </summary>
    public string ReadNullTerminatedString()
    {
        // The search is from the cursor, so a terminator earlier in the span never ends this
        // string.
        var stringLength = _data[_position..].IndexOf((byte)0);
        if (stringLength < 0)
        {
            throw new EndOfStreamException($"No NUL terminator found after offset {_position}.");
        }

        var value = Encoding.Latin1.GetString(_data.Slice(_position, stringLength));
        // The extra byte skips the NUL; an empty string still moves the cursor by one.
        _position += stringLength + 1;

        return value;
    }

    /// <summary>
    /// A fixed-width field: a name that fills the whole field yields all of it and a
    /// shorter one is everything up to its terminator.
    /// </summary>
    /// <remarks>
    /// The cursor still advances the full width.
    /// </remarks>
    public string ReadFixedString(int length)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(length);

        // The full width is consumed even when the terminator comes early, keeping the next field
        // aligned.
        var field = Take(length);
        var terminator = field.IndexOf((byte)0);

        return Encoding.Latin1.GetString(terminator < 0 ? field : field[..terminator]);
    }

    public readonly uint PeekUInt32LittleEndian()
    {
        // Peeks check bounds themselves because they never call Advance and leave the cursor where
        // it is.
        EnsureAvailable(4);

        return BinaryPrimitives.ReadUInt32LittleEndian(_data[_position..]);
    }

    public readonly FourCc PeekFourCc()
    {
        EnsureAvailable(4);

        return FourCc.FromBytes(_data[_position..]);
    }

    private ReadOnlySpan<byte> Take(int count)
    {
        var start = _position;
        // Assigning only after Advance returns keeps the cursor unchanged when a read fails.
        _position = Advance(count);

        return _data.Slice(start, count);
    }

    private readonly int Advance(int count)
    {
        EnsureAvailable(count);

        return _position + count;
    }

    private readonly void EnsureAvailable(int count)
    {
        if (count > Remaining)
        {
            throw new EndOfStreamException($"Reading {count} byte(s) at offset {_position} runs past the end of {_data.Length} bytes.");
        }
    }
}
