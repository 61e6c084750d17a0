using System.Buffers.Binary;
using System.Text;
using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Ai;

/// <summary>
/// Reads the typed, length-prefixed value stream that backs a <c>*.igd</c> graph resource.
/// </summary>
/// <remarks>
/// Every value is written as a one-byte <see cref="GraphValueType"/> tag followed by a
/// fixed-size little-endian payload; <see cref="GraphValueType.String8"/> and
/// <see cref="GraphValueType.Blob"/> carry an explicit length instead. Multi-byte integers and
/// reals are little-endian, and <c>Real64x3</c> is three back-to-back doubles.
/// </remarks>
public sealed class GraphStreamReader
{
    private readonly ReadOnlyMemory<byte> _data;

    private int _position;

    /// <summary>Binds a reader over the graph bytes, positioned at the first value.</summary>
    public GraphStreamReader(ReadOnlyMemory<byte> data)
    {
        // The memory is held and not copied, and spans returned from it alias the caller's bytes.
        _data = data;
    }

    /// <summary>How far the reader has read, in bytes from the start of the graph.</summary>
    public int Position
    {
        get { return _position; }
    }

    /// <summary>How many bytes of graph the reader was given.</summary>
    public int Length
    {
        get { return _data.Length; }
    }

    /// <summary>Whether the reader has read everything it was given.</summary>
    public bool IsAtEnd
    {
        get { return _position >= _data.Length; }
    }

    /// <summary>Reads the tag at the current position without consuming it.</summary>
    /// <exception cref="GraphFormatException">The reader is already at the end.</exception>
    public GraphValueType PeekTag()
    {
        if (_position >= _data.Length)
        {
            throw new GraphFormatException(
                $"Peeked past the end of a {_data.Length}-byte graph stream.");
        }

        // Any byte is cast, so values above 10 come back as undefined enum values rather than
        // failing here.
        return (GraphValueType)_data.Span[_position];
    }

    /// <summary>Reads an unsigned 8-bit value.</summary>
    public byte ReadByte()
    {
        return Payload(1)[0];
    }

    /// <summary>Reads a little-endian signed 16-bit value.</summary>
    public short ReadInt16()
    {
        return BinaryPrimitives.ReadInt16LittleEndian(Payload(2));
    }

    /// <summary>Reads a little-endian 32-bit value.</summary>
    public int ReadInt32()
    {
        return BinaryPrimitives.ReadInt32LittleEndian(Payload(4));
    }

    /// <summary>Reads a little-endian unsigned 32-bit value.</summary>
    public uint ReadUInt32()
    {
        return BinaryPrimitives.ReadUInt32LittleEndian(Payload(4));
    }

    /// <summary>Reads a little-endian IEEE 754 single.</summary>
    public float ReadSingle()
    {
        return BinaryPrimitives.ReadSingleLittleEndian(Payload(4));
    }

    /// <summary>Reads a little-endian IEEE 754 double.</summary>
    public double ReadDouble()
    {
        return BinaryPrimitives.ReadDoubleLittleEndian(Payload(8));
    }

    /// <summary>
    /// Reads three contiguous little-endian doubles as a position.
    /// </summary>
    public Vector3d ReadVector3d()
    {
        ReadOnlySpan<byte> bytes = Payload(24);

        return new Vector3d(BinaryPrimitives.ReadDoubleLittleEndian(bytes),
            BinaryPrimitives.ReadDoubleLittleEndian(bytes[8..]),
            BinaryPrimitives.ReadDoubleLittleEndian(bytes[16..]));
    }

    /// <summary>
    /// Reads a string stored as one length byte and that many bytes, trimmed at the first nul.
    /// </summary>
    /// <remarks>
    /// Trimming at the first nul keeps padding bytes recorded in the stream out of the name.
    /// </remarks>
    public string ReadString()
    {
        // This skips the String8 tag without checking what it is. The next byte is the length, 0
        // to 255.
        Advance(1);

        int length = Take(1)[0];
        ReadOnlySpan<byte> bytes = Take(length);

        int nul = bytes.IndexOf((byte)0);

        if (nul >= 0)
        {
            bytes = bytes[..nul];
        }

        // Latin-1 maps every byte to one char, so no byte sequence can fail to decode.
        return Encoding.Latin1.GetString(bytes);
    }

    /// <summary>
    /// Reads a <see cref="GraphValueType.Blob"/>: its element type, its declared length and then
    /// <paramref name="expectedLength"/> bytes.
    /// </summary>
    public ReadOnlyMemory<byte> ReadBlob(out GraphValueType elementType, out int declaredLength, int expectedLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(expectedLength);

        // Each ReadX first consumes one tag byte. Here ReadByte skips the Blob tag and returns the
        // element-type byte, and ReadInt32 skips one more byte before the length.
        elementType = (GraphValueType)ReadByte();
        declaredLength = ReadInt32();

        int start = _position;
        // The bytes taken follow the caller's expectedLength, not declaredLength. A mismatch
        // between the two is left for the caller to judge.
        Take(expectedLength);

        return _data.Slice(start, expectedLength);
    }

    /// <summary>Skips a value of any type by its own length rule, returning the tag that was consumed.</summary>
    public GraphValueType SkipValue()
    {
        // PeekTag fails at end of stream, so an empty stream throws here rather than returning a
        // tag.
        GraphValueType type = PeekTag();
        Advance(1);

        switch (type)
        {
            case GraphValueType.Bool8:
            case GraphValueType.Int8:
                Take(1);
                break;
            case GraphValueType.UInt16:
            case GraphValueType.Int16:
                Take(2);
                break;
            case GraphValueType.UInt32:
            case GraphValueType.Int32:
            case GraphValueType.Real32:
                Take(4);
                break;
            case GraphValueType.Real64:
                Take(8);
                break;
            case GraphValueType.Real64x3:
                Take(24);
                break;
            case GraphValueType.String8:
                // The length byte is read first, then that many bytes. For example, 03 'a' 'b' 'c'
                // consumes 4 bytes after the tag.
                Take(Take(1)[0]);
                break;
            case GraphValueType.Blob:
                // The element-type byte and the framing byte come before the length. A negative
                // length is rejected by Take's own check.
                Take(2);
                Take(BinaryPrimitives.ReadInt32LittleEndian(Take(4)));
                break;
        }

        return type;
    }

    /// <summary>
    /// Reads <paramref name="length"/> bytes of a <see cref="GraphValueType.Blob"/> whose element type and declared
    /// length the caller has already read.
    /// </summary>
    public ReadOnlyMemory<byte> ReadBlobPayload(int length)
    {
        int start = _position;
        Take(length);

        return _data.Slice(start, length);
    }

    /// <summary>Reads a little-endian 32-bit value without a leading tag, for the caller's own framing words.</summary>
    public uint ReadRawUInt32()
    {
        // No tag byte is skipped here, unlike the tagged reads.
        return BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    }

    /// <summary>Restarts the read at the first byte of the stream, for callers that walk the stream more than once.</summary>
    public void Rewind()
    {
        _position = 0;
    }

    /// <summary>Skips the tag, then returns the next <paramref name="size"/> payload bytes.</summary>
    private ReadOnlySpan<byte> Payload(int size)
    {
        Advance(1);

        return Take(size);
    }

    /// <summary>Skips <paramref name="count"/> bytes, failing if the stream is not that long.</summary>
    private void Advance(int count)
    {
        Take(count);
    }

    /// <summary>Returns the next <paramref name="count"/> bytes, failing if the stream is not that long.</summary>
    private ReadOnlySpan<byte> Take(int count)
    {
        // Writing the check as a subtraction keeps position + count from overflowing. A negative
        // count from a bad length prefix also fails here.
        if (count < 0 || count > _data.Length - _position)
        {
            throw new GraphFormatException(
                $"Graph stream wanted {count} bytes at offset {_position} but only {_data.Length - _position} remain.");
        }

        ReadOnlySpan<byte> slice = _data.Span.Slice(_position, count);
        // The position moves only after the bounds check passes, so a failed read leaves the
        // reader where it was.
        _position += count;

        return slice;
    }
}
