using System.Buffers.Binary;
using FentaTec.Core.Graphics;

namespace FentaTec.Formats.World;

/// <summary>
/// A mission's terrain grid: one sample per cell, in one of three formats.
/// </summary>
/// <remarks>
/// <para>
/// Every map opens with <c>0A D7 23 3C</c> - the float <c>0.01</c> as a little-endian <c>u32</c>.
/// </para>
/// <para>
/// The format is the word at byte 32. A height map carries an offset and a scale after it and has a 52-byte
/// header; the material and light maps have a 44-byte header. The width and height close the header, and
/// the samples follow: one byte per cell for a material map, one <c>f32</c> for a height map and four
/// colour bytes for a light map.
/// </para>
/// </remarks>
public sealed class Igi2TerrainMap
{
    /// <summary>
    /// The size of the header a height map carries, which holds an offset and a scale the other two lack.
    /// </summary>
    public const int HeightHeaderSize = 52;

    /// <summary>
    /// The size of the header the material and light maps carry.
    /// </summary>
    public const int CommonHeaderSize = 44;

    /// <summary>
    /// The word every map opens with: the float <c>0.01</c>.
    /// </summary>
    public const uint VersionWord = 0x3C_23_D7_0A;

    /// <summary>
    /// This is a private copy of the whole file, header and trailing bytes included; the setters
    /// edit it in place and Write clones it, which is what lets an unedited map round-trip byte for
    /// byte.
    /// </summary>
    private readonly byte[] _file;
    private readonly int _headerSize;
    private readonly int _sampleBytes;

    private Igi2TerrainMap(Igi2TerrainMapKind kind, int width, int height, float offset, float scale, byte[] file, int headerSize, int sampleBytes)
    {
        Kind = kind;
        Width = width;
        Height = height;
        Offset = offset;
        Scale = scale;
        _file = file;
        _headerSize = headerSize;
        _sampleBytes = sampleBytes;
    }

    /// <summary>
    /// What the map carries.
    /// </summary>
    public Igi2TerrainMapKind Kind { get; }

    /// <summary>
    /// The map's width, which is the terrain's width in cells.
    /// </summary>
    public int Width { get; }

    /// <summary>
    /// The map's height, which is the terrain's height in cells.
    /// </summary>
    public int Height { get; }

    /// <summary>
    /// The offset a height map's header carries; zero for the other kinds.
    /// </summary>
    public float Offset { get; }

    /// <summary>
    /// The scale a height map's header carries; zero for the other kinds.
    /// </summary>
    public float Scale { get; }

    /// <summary>
    /// The samples, straight off the file in the byte order it is on.
    /// </summary>
    public ReadOnlyMemory<byte> Samples => _file.AsMemory(_headerSize, _sampleBytes);

    /// <summary>
    /// The number of edits made since the map was read.
    /// </summary>
    public int Revision { get; private set; }

    /// <summary>
    /// The bytes behind the samples the grid holds.
    /// </summary>
    public ReadOnlyMemory<byte> Trailing => _file.AsMemory(_headerSize + _sampleBytes);
    
    /// <summary>
    /// The width in bytes of one sample of this kind, which is the stride a consumer walks the grid at.
    /// </summary>
    public int SampleSize => SampleSizeOf(Kind);

    /// <summary>
    /// The grid's sample count, which is the number of samples <see cref="Samples"/> holds.
    /// </summary>
    public int SampleCount => Width * Height;

    /// <summary>
    /// The width in bytes of one sample of each kind.
    /// </summary>
    public static int SampleSizeOf(Igi2TerrainMapKind kind) => kind switch
    {
        Igi2TerrainMapKind.Material => sizeof(byte),
        Igi2TerrainMapKind.Height => sizeof(float),
        Igi2TerrainMapKind.Light => sizeof(uint),
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>
    /// The header size each format carries.
    /// </summary>
    public static int HeaderSizeOf(Igi2TerrainMapKind kind) => kind switch
    {
        Igi2TerrainMapKind.Height => HeightHeaderSize,
        Igi2TerrainMapKind.Material or Igi2TerrainMapKind.Light => CommonHeaderSize,
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>
    /// Reads a terrain map from its bytes, in whichever of the three formats it is in.
    /// </summary>
    /// <exception cref="PackFormatException">
    /// the version word is not the expected one, the format is not a known one,
    /// or the file is too short for its own grid
    /// </exception>
    public static Igi2TerrainMap Read(ReadOnlyMemory<byte> data)
    {
        ReadOnlySpan<byte> source = data.Span;
        // The shorter header is checked first so the version and format words can be read, then
        // the header size for the stated format is checked once the format is known.
        if (source.Length < CommonHeaderSize)
        {
            throw new PackFormatException($"A terrain map is {source.Length} bytes, too short for a {CommonHeaderSize}-byte header.");
        }

        uint version = BinaryPrimitives.ReadUInt32LittleEndian(source);
        if (version != VersionWord)
        {
            throw new PackFormatException($"A terrain map declares version word 0x{version:X8}, not 0x{VersionWord:X8}.");
        }

        // The format is the ninth word, at byte 32. It comes after the version word and seven
        // words that this reader skips.
        int format = BinaryPrimitives.ReadInt32LittleEndian(source[(sizeof(uint) * 8)..]);
        if (!Enum.IsDefined(typeof(Igi2TerrainMapKind), format))
        {
            throw new PackFormatException($"A terrain map declares unknown format {format}.");
        }

        Igi2TerrainMapKind kind = (Igi2TerrainMapKind)format;
        int headerSize = HeaderSizeOf(kind);
        if (source.Length < headerSize)
        {
            throw new PackFormatException($"A {kind} terrain map is {source.Length} bytes, too short for its {headerSize}-byte header.");
        }

        float offset = 0;
        float scale = 0;
        // Byte 36 is where the kind-specific fields begin. A height map puts its offset and scale
        // here, which pushes width and height from bytes 36 and 40 out to bytes 44 and 48.
        int serialLength = sizeof(uint) * 9;
        if (kind == Igi2TerrainMapKind.Height)
        {
            offset = BinaryPrimitives.ReadSingleLittleEndian(source[serialLength..]);
            scale = BinaryPrimitives.ReadSingleLittleEndian(source[(serialLength + sizeof(float))..]);
            serialLength += sizeof(float) * 2;
        }

        int width = BinaryPrimitives.ReadInt32LittleEndian(source[serialLength..]);
        int height = BinaryPrimitives.ReadInt32LittleEndian(source[(serialLength + sizeof(int))..]);
        // Zero or negative extents are rejected, so SampleCount is always positive and the grid is
        // never empty.
        if (width <= 0 || height <= 0)
        {
            throw new PackFormatException($"A {kind} terrain map declares an extent of {width}x{height}.");
        }

        // The product is computed in long so large extents cannot overflow. For example, 1024x1024
        // heights need 4,194,304 bytes. Extra bytes after the grid are allowed and are kept as
        // Trailing.
        long sampleBytes = (long)width * height * SampleSizeOf(kind);
        long available = source.Length - headerSize;
        if (available < sampleBytes)
        {
            throw new PackFormatException($"A {width}x{height} {kind} terrain map carries {available} sample bytes, needs {sampleBytes}.");
        }

        // The input is copied, so later edits never reach the caller's buffer and the caller's
        // later changes never reach the map.
        return new Igi2TerrainMap(kind, width, height, offset, scale, data.ToArray(), headerSize, (int)sampleBytes);
    }

    /// <summary>
    /// Reads a terrain map from its bytes, checking it is a map of the expected kind.
    /// </summary>
    public static Igi2TerrainMap Read(ReadOnlyMemory<byte> data, Igi2TerrainMapKind kind)
    {
        Igi2TerrainMap map = Read(data);
        if (map.Kind != kind)
        {
            throw new PackFormatException($"A terrain map is a {map.Kind} map, not a {kind} map.");
        }

        return map;
    }

    /// <summary>
    /// The height at a cell. Defined for a <see cref="Igi2TerrainMapKind.Height"/> map only, whose samples
    /// are little-endian <c>f32</c>s.
    /// </summary>
    public float GetHeight(int x, int y) => BinaryPrimitives.ReadSingleLittleEndian(SampleAt(x, y, Igi2TerrainMapKind.Height));

    /// <summary>
    /// The stored colour at a cell, for a <see cref="Igi2TerrainMapKind.Light"/> map.
    /// </summary>
    public Bgra32 GetLight(int x, int y)
    {
        ReadOnlySpan<byte> sample = SampleAt(x, y, Igi2TerrainMapKind.Light);
        return new Bgra32(sample[0], sample[1], sample[2], sample[3]);
    }

    /// <summary>
    /// The material index at a cell, for a <see cref="Igi2TerrainMapKind.Material"/> map.
    /// </summary>
    public byte GetMaterial(int x, int y) => SampleAt(x, y, Igi2TerrainMapKind.Material)[0];

    /// <summary>
    /// Writes the height at a cell of a height map and counts the edit.
    /// </summary>
    public void SetHeight(int x, int y, float value)
    {
        // The sample is written in place in the file copy, so Samples, GetHeight and Write all see
        // it at once. Revision counts the number of calls, not how many values actually changed.
        BinaryPrimitives.WriteSingleLittleEndian(SampleAt(x, y, Igi2TerrainMapKind.Height), value);
        Revision++;
    }

    /// <summary>
    /// Writes the material index at a cell of a material map and counts the edit.
    /// </summary>
    public void SetMaterial(int x, int y, byte material)
    {
        SampleAt(x, y, Igi2TerrainMapKind.Material)[0] = material;
        Revision++;
    }

    /// <summary>
    /// This map's <c>x</c>/<c>y</c> sample, checked against the kind the caller asked for.
    /// </summary>
    /// <exception cref="InvalidOperationException">the map is of a kind other than the one asked for</exception>
    /// <exception cref="ArgumentOutOfRangeException">the sample falls outside the grid</exception>
    private Span<byte> SampleAt(int x, int y, Igi2TerrainMapKind expected)
    {
        // The kind is checked before the bounds, so calling the wrong accessor always gives
        // InvalidOperationException, even with coordinates outside the grid.
        if (Kind != expected)
        {
            throw new InvalidOperationException($"This is a {Kind} terrain map, not a {expected} map.");
        }

        ArgumentOutOfRangeException.ThrowIfNegative(x);
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(x, Width);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(y, Height);

        int stride = SampleSizeOf(Kind);
        // Samples are stored in rows: cell (x, y) sits at y * Width + x. For example, in a
        // 256-wide height map, (3, 2) is at byte 52 + (2 * 256 + 3) * 4 = 2112.
        return _file.AsSpan(_headerSize + (y * Width + x) * stride, stride);
    }

    /// <summary>
    /// The bytes the map was read from, with any edit applied. A map that was never edited writes back to
    /// exactly what it was read from.
    /// </summary>
    public byte[] Write() => (byte[])_file.Clone();

    /// <inheritdoc />
    public override string ToString() => $"{Kind} terrain map {Width}x{Height}";
}
