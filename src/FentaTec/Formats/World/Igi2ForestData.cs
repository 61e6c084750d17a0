using System.Buffers.Binary;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Formats.World;

/// <summary>
/// The forest a mission plants: its header and its record run.
/// </summary>
/// <remarks>
/// The file is a length-prefixed text header and 40-byte little-endian records. There is no trailer.
/// </remarks>
public sealed class Igi2ForestData
{
    /// <summary>
    /// The header a forest file must carry: a newline, <c>Ver. 3.0</c>, a newline.
    /// </summary>
    public const string CurrentHeader = "\nVer. 3.0\n";

    /// <summary>
    /// The record stride.
    /// </summary>
    public const int TreeStride = 40;

    /// <summary>
    /// The length of a record before its four colour bytes, which is where the colour starts.
    /// </summary>
    public const int LegacyTreeStride = 36;

    /// <summary>
    /// The slice of the caller's buffer starting after the header; it is not copied, so this object
    /// reads whatever that buffer holds at the time of each call.
    /// </summary>
    private readonly ReadOnlyMemory<byte> _records;

    private Igi2ForestData(string header, ReadOnlyMemory<byte> records)
    {
        Header = header;
        _records = records;
    }

    /// <summary>
    /// The header text, exactly as the file wrote it.
    /// </summary>
    public string Header { get; }

    /// <summary>
    /// The number of trees the file places.
    /// </summary>
    public int Count => _records.Length / TreeStride;

    /// <summary>
    /// The record bytes behind the header, holding nothing but trees.
    /// </summary>
    public ReadOnlyMemory<byte> Records => _records;

    /// <summary>
    /// Reads a forest file from its bytes.
    /// </summary>
    /// <exception cref="PackFormatException">
    /// the header is not the current one, or the records do not divide into whole trees
    /// </exception>
    public static Igi2ForestData Read(ReadOnlyMemory<byte> data)
    {
        ReadOnlySpan<byte> source = data.Span;
        if (source.Length < sizeof(int))
        {
            throw new PackFormatException($"A forest file is {source.Length} bytes, too short for its header length.");
        }

        int headerLength = BinaryPrimitives.ReadInt32LittleEndian(source);
        // The length is checked against what follows the four-byte prefix, so a negative or
        // oversized value fails here rather than in the slice below.
        if (headerLength < 0 || headerLength > source.Length - sizeof(int))
        {
            throw new PackFormatException(
                $"A forest file declares a {headerLength}-byte header but carries {source.Length - sizeof(int)} bytes after the length.");
        }

        string header = System.Text.Encoding.ASCII.GetString(source.Slice(sizeof(int), headerLength));
        // The comparison is ordinal and exact, so a header with a different version, different
        // line endings or trailing padding is rejected.
        if (!string.Equals(header, CurrentHeader, StringComparison.Ordinal))
        {
            throw new PackFormatException($"A forest file declares header '{Describe(header)}', not '{Describe(CurrentHeader)}'.");
        }

        ReadOnlyMemory<byte> records = data.Slice(sizeof(int) + headerLength);
        // A partial tree at the end is an error rather than being dropped, so Count never ignores
        // stray bytes. No records at all is accepted and gives an empty forest.
        if (records.Length % TreeStride != 0)
        {
            throw new PackFormatException(
                $"A forest file holds {records.Length} record bytes, not a whole number of {TreeStride}-byte trees.");
        }

        return new Igi2ForestData(header, records);
    }

    /// <summary>
    /// Reads the record at <paramref name="index"/>.
    /// </summary>
    public Igi2ForestTree GetTree(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Count);

        // Each tree is read straight from the bytes on every call, and nothing is cached, so
        // Trees() and GetTree always agree with Records.
        ReadOnlySpan<byte> source = _records.Span.Slice(index * TreeStride, TreeStride);
        // The record holds three vectors of three floats each, 36 bytes in all, and then four
        // colour bytes at offsets 36 to 39.
        return new Igi2ForestTree(
            ReadVector(source),
            ReadVector(source[(3 * sizeof(float))..]),
            ReadVector(source[(6 * sizeof(float))..]),
            new Bgra32(source[LegacyTreeStride], source[LegacyTreeStride + 1], source[LegacyTreeStride + 2], source[LegacyTreeStride + 3]));
    }

    /// <summary>
    /// Every record the file holds, in file order.
    /// </summary>
    public IEnumerable<Igi2ForestTree> Trees()
    {
        // The loop is lazy and reads Count on every pass, so each tree is read only as the caller
        // walks the sequence.
        for (int index = 0; index < Count; index++)
        {
            yield return GetTree(index);
        }
    }

    /// <inheritdoc />
    public override string ToString() => $"forest placement, {Count} trees";

    private static Vector3f ReadVector(ReadOnlySpan<byte> source)
    {
        return new Vector3f(
            BinaryPrimitives.ReadSingleLittleEndian(source),
            BinaryPrimitives.ReadSingleLittleEndian(source[sizeof(float)..]),
            BinaryPrimitives.ReadSingleLittleEndian(source[(2 * sizeof(float))..]));
    }

    /// <summary>
    /// Newlines are escaped so that the header reads on one line inside an exception message.
    /// </summary>
    private static string Describe(string header) => header.Replace("\n", "\\n", StringComparison.Ordinal);
}
