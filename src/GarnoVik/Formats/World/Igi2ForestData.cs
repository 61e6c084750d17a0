using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;

namespace GarnoVik.Formats.World;

/// <summary>
/// The <c>.forest</c> tree placement list.
///
/// The clump is a length-prefixed version line followed by fixed 40-byte
/// records back to back, with no count and nothing between them. Each
/// record is three vectors, twelve bytes apiece, then four colour bytes.
/// </summary>
public sealed class Igi2ForestData
{
    /// <summary>The version line a forest file shows first, <c>"\nVer. 3.0\n"</c>.</summary>
    public const string CurrentHeader = "\nVer. 3.0\n";

    /// <summary>Bytes in one placement record, three vectors and a colour.</summary>
    public const int TreeStride = 40;

    /// <summary>Bytes before a record's colour, the size of a legacy record.</summary>
    public const int LegacyTreeStride = 36;

    private readonly ReadOnlyMemory<byte> _records;

    private Igi2ForestData(string header, ReadOnlyMemory<byte> records)
    {
        Header = header;
        _records = records;
    }

    /// <summary>The header line, for example <c>"\nVer. 3.0\n"</c>.</summary>
    public string Header { get; }

    /// <summary>Trees placed on the map.</summary>
    public int Count => _records.Length / TreeStride;

    /// <summary>The placement records, whole and unparsed, for round-trip tests and export.</summary>
    public ReadOnlyMemory<byte> Records => _records;

    /// <summary>
    /// Reads a placement list header, checks it, and checks the records
    /// fill out to whole trees.
    /// </summary>
    /// <param name="data">The whole <c>.forest</c> file.</param>
    /// <returns>The parsed list.</returns>
    /// <exception cref="PackFormatException">The data is too short, its version line is unfamiliar, or its records do not divide evenly into trees.</exception>
    public static Igi2ForestData Read(ReadOnlyMemory<byte> data)
    {
        var span = data.Span;
        if (span.Length < 4)
        {
            throw new PackFormatException($"A forest file is {span.Length} bytes, too short for its header length.");
        }

        // The length is signed, so a negative value is rejected here rather than failing inside
        // Slice; comparing against Length - 4 avoids overflow that 4 + length could hit.
        var length = BinaryPrimitives.ReadInt32LittleEndian(span);
        if (length < 0 || length > span.Length - 4)
        {
            throw new PackFormatException(
                $"A forest file declares a {length}-byte header but carries {span.Length - 4} bytes after the length.");
        }

        var header = Encoding.ASCII.GetString(span.Slice(4, length));
        if (!string.Equals(header, CurrentHeader, StringComparison.Ordinal))
        {
            throw new PackFormatException(
                $"A forest file declares header '{Describe(header)}', not '{Describe(CurrentHeader)}'.");
        }

        // Records start right after the version line. Slicing the Memory rather than the span
        // keeps the records tied to the caller's buffer, so no bytes are copied.
        var records = data.Slice(4 + length);
        // Records have no count, so the remainder is the only check on whole trees. An empty
        // remainder passes and gives a list of zero trees.
        if (records.Length % TreeStride != 0)
        {
            throw new PackFormatException(
                $"A forest file holds {records.Length} record bytes, not a whole number of {TreeStride}-byte trees.");
        }

        return new Igi2ForestData(header, records);
    }

    /// <summary>Reads the tree at <paramref name="index"/>.</summary>
    /// <returns>The tree.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> falls outside the list.</exception>
    public Igi2ForestTree GetTree(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Count);
        // Count rounds down and Read rejects any remainder, so a record at index times 40 always
        // lies inside the buffer. Tree 2, for example, takes bytes 80 to 119.
        var record = _records.Span.Slice(index * TreeStride, TreeStride);
        return new Igi2ForestTree(
            ReadVector(record),
            ReadVector(record[12..]),
            ReadVector(record[24..]),
            new Bgra32(record[LegacyTreeStride], record[37], record[38], record[39]));
    }

    /// <summary>Every tree on the map, in file order.</summary>
    public IEnumerable<Igi2ForestTree> Trees()
    {
        // Each pass reads Count again and re-parses one record, so the enumeration is lazy and
        // holds no copy of the list.
        for (var index = 0; index < Count; index++)
        {
            yield return GetTree(index);
        }
    }

    public override string ToString()
        => $"forest placement, {Count} trees";

    private static Vector3f ReadVector(ReadOnlySpan<byte> source)
        => new(
            BinaryPrimitives.ReadSingleLittleEndian(source),
            BinaryPrimitives.ReadSingleLittleEndian(source[4..]),
            BinaryPrimitives.ReadSingleLittleEndian(source[8..]));

    /// <summary>
    /// This is used only in exception messages, so that a bad header prints on one line.
    /// </summary>
    private static string Describe(string header)
        // So an unfamiliar header shows its newlines escaped.
        => header.Replace("\n", "\\n", StringComparison.Ordinal);
}
