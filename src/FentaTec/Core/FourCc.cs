using System.Buffers.Binary;

namespace FentaTec.Core;

/// <summary>
/// A four-byte tag, stored as a little-endian number. <see cref="Reversed"/> gives the tag with
/// its bytes in the opposite order.
/// </summary>
public readonly struct FourCc : IEquatable<FourCc>
{
    /// <summary>A FourCC occupies four bytes.</summary>
    public const int Size = 4;

    /// <summary>
    /// The default value is zero, which prints as "....".
    /// </summary>
    private readonly uint _value;

    /// <param name="value">The tag as a little-endian number.</param>
    public FourCc(uint value) => _value = value;

    /// <param name="a">The first letter of the tag, stored in the byte with the smallest weight.</param>
    public FourCc(char a, char b, char c, char d)
        => _value = ToByte(a, nameof(a))
            | ToByte(b, nameof(b)) << 8
            | ToByte(c, nameof(c)) << 16
            | ToByte(d, nameof(d)) << 24;

    public uint Value => _value;

    public static bool operator ==(FourCc left, FourCc right) => left.Equals(right);

    public static bool operator !=(FourCc left, FourCc right) => !left.Equals(right);

    /// <param name="text">Four characters, one per byte.</param>
    public static FourCc FromString(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The length counts UTF-16 chars, and ToByte checks that each one fits in a byte.
        if (text.Length != Size)
        {
            throw new ArgumentException("A FourCC is exactly four characters long.", nameof(text));
        }

        return new FourCc(text[0], text[1], text[2], text[3]);
    }

    /// <summary>Reads the first four bytes of <paramref name="source"/> as a little-endian tag.</summary>
    public static FourCc FromBytes(ReadOnlySpan<byte> source)
    {
        if (source.Length < Size)
        {
            throw new ArgumentException("A FourCC needs four bytes.", nameof(source));
        }

        // Bytes after the first four are ignored. The bytes "RIFF" give 0x46464952.
        return new FourCc(BinaryPrimitives.ReadUInt32LittleEndian(source));
    }

    /// <summary>Spells the tag the other way round.</summary>
    public FourCc Reversed() => new(BinaryPrimitives.ReverseEndianness(_value));

    /// <summary>Writes the tag as four bytes, little-endian.</summary>
    public void WriteTo(Span<byte> destination)
    {
        if (destination.Length < Size)
        {
            throw new ArgumentException("A FourCC needs four bytes.", nameof(destination));
        }

        BinaryPrimitives.WriteUInt32LittleEndian(destination, _value);
    }

    public bool Equals(FourCc other) => _value == other._value;

    public override bool Equals(object? obj) => obj is FourCc other && Equals(other);

    /// <summary>
    /// The hash is the raw value, so equal tags hash alike.
    /// </summary>
    public override int GetHashCode() => (int)_value;

    public override string ToString()
    {
        Span<char> chars = stackalloc char[Size];
        for (int i = 0; i < Size; i++)
        {
            byte b = (byte)(_value >> (8 * i));
            // Bytes outside printable ASCII show as '.', so the text need not round-trip through
            // FromString. For example, value 0x00414243 prints "CBA.".
            chars[i] = b is >= 0x20 and < 0x7F ? (char)b : '.';
        }

        return new string(chars);
    }

    private static uint ToByte(char value, string parameterName)
    {
        // Characters up to 0xFF are stored as their low byte, so Latin-1 letters pass. Anything
        // wider would lose bits, so it is rejected.
        if (value > byte.MaxValue)
        {
            throw new ArgumentOutOfRangeException(parameterName, value, "A FourCC character must fit in one byte.");
        }

        return value;
    }
}
