namespace FentaTec.Formats.Legacy;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using FentaTec.Core;
using FentaTec.Core.Numerics;

/// <summary>A 'RESOURCE' archive, as used by the IGI 1 loader.</summary>
/// <remarks>
///   Each entry is aligned to 32 bytes and may be followed by padding. The entry name is
///   NUL-terminated.
/// </remarks>
public sealed class FlatResourceArchive
{
    /// <summary>
    /// The eight magic bytes begin the 32-byte header; the entry count is read at offset 8.
    /// </summary>
    private static readonly byte[] MagicBytes = "RESOURCE"u8.ToArray();

    /// <summary>The header length in bytes.</summary>
    public const int HeaderSize = 32;

    /// <summary>Entries are aligned to this many bytes.</summary>
    public const int Alignment = 32;

    private FlatResourceArchive(ReadOnlyCollection<FlatResourceEntry> entries)
    {
        this.Entries = entries;
    }

    /// <summary>The entries, in order.</summary>
    public IReadOnlyList<FlatResourceEntry> Entries { get; }

    /// <summary>Performs a fast signature check without parsing the rest of the archive.</summary>
    public static bool IsFlatArchive(ReadOnlySpan<byte> data) =>
        data.Length >= HeaderSize && data[..MagicBytes.Length].SequenceEqual(MagicBytes);

    /// <summary>Parses the archive.</summary>
    public static FlatResourceArchive Read(ReadOnlyMemory<byte> data)
    {
        ReadOnlySpan<byte> span = data.Span;
        if (!IsFlatArchive(span))
        {
            throw new FlatResourceFormatException("The buffer does not start with a 'RESOURCE' header.");
        }

        uint rawCount = BinaryPrimitives.ReadUInt32LittleEndian(span[8..]);
        if (rawCount > int.MaxValue)
        {
            throw new FlatResourceFormatException($"The archive claims {rawCount} entries.");
        }

        // A 'RESOURCE' archive records its sizes and offsets in thirty-two bit fields. They are
        // read unsigned and checked against the buffer before anything addresses a byte, because
        // otherwise a single corrupt field could steer the loop anywhere.
        List<FlatResourceEntry> entries = new();
        int position = HeaderSize;
        for (int index = 0; index < (int)rawCount; index++)
        {
            // Every entry header takes 12 bytes: the payload size at +4 and the name length at +8.
            if (position + 12 > span.Length)
            {
                throw new FlatResourceFormatException($"Entry {index} starts at {position}, past the end of {span.Length} bytes.");
            }

            int size = ReadBounded(span[(position + 4)..], $"entry {index} payload size");
            int nameLength = ReadBounded(span[(position + 8)..], $"entry {index} name length");
            // Compared by subtraction, so a name length near int.MaxValue cannot overflow the sum.
            if (nameLength > span.Length - (position + 12))
            {
                throw new FlatResourceFormatException($"Entry {index} has a {nameLength}-byte name that leaves the archive.");
            }

            string name = ResourcePath.Normalize(DecodeName(span.Slice(position + 12, nameLength)));

            // The payload starts 32-byte aligned relative to the entry, after the header and name.
            int dataOffset = position + IgiMath.AlignUp(nameLength + 12, Alignment);
            if (dataOffset > span.Length || size > span.Length - dataOffset)
            {
                throw new FlatResourceFormatException($"Entry '{name}' claims {size} bytes at offset {dataOffset}, past the end of {span.Length} bytes.");
            }

            entries.Add(new FlatResourceEntry(name, data.Slice(dataOffset, size)));
            // The next entry starts after the payload rounded up to 32 bytes; a 40-byte payload
            // advances 64 bytes.
            position = dataOffset + IgiMath.AlignUp(size, Alignment);
        }

        return new FlatResourceArchive(new ReadOnlyCollection<FlatResourceEntry>(entries));
    }

    /// <summary>Describes the archive.</summary>
    public override string ToString() => $"RESOURCE archive, {this.Entries.Count} entries";

    private static string DecodeName(ReadOnlySpan<byte> bytes)
    {
        // Latin-1 rather than UTF-8: it cannot fail to decode, so nothing is lost by not checking.
        int terminator = bytes.IndexOf((byte)0);
        // A name without a NUL uses every byte of its recorded length.
        return Encoding.Latin1.GetString(terminator < 0 ? bytes : bytes[..terminator]);
    }

    /// <summary>
    /// Any field above int.MaxValue is rejected, so later arithmetic runs only on non-negative
    /// ints.
    /// </summary>
    private static int ReadBounded(ReadOnlySpan<byte> source, string what)
    {
        uint value = BinaryPrimitives.ReadUInt32LittleEndian(source);
        if (value > int.MaxValue)
        {
            throw new FlatResourceFormatException($"The {what} {value} is too large to address.");
        }

        return (int)value;
    }
}
