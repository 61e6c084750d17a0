using System;
using System.Buffers.Binary;
using GarnoVik.Core.Graphics;

namespace GarnoVik.Formats.World;

/// <summary>
/// A terrain map: a height, light or material grid.
///
/// The header starts with a version word and carries the format at 0x20.
/// A height map adds an offset and a scale float at 0x24 before its
/// extent, making a 52-byte header; the others have a 44-byte header with
/// the extent at 0x24. The samples follow, four bytes a height or light
/// cell and one byte a material cell, then whatever bytes remain.
/// </summary>
public sealed class Igi2TerrainMap
{
    /// <summary>Total header bytes on a height map, offset and scale floats included.</summary>
    public const int HeightHeaderSize = 52;

    /// <summary>Total header bytes on a material or light map.</summary>
    public const int CommonHeaderSize = 44;

    /// <summary>The version word every map shows first, 1008981770.</summary>
    public const uint VersionWord = 1008981770u;

    private readonly ReadOnlyMemory<byte> _samples;

    private Igi2TerrainMap(
        Igi2TerrainMapKind kind,
        int width,
        int height,
        float offset,
        float scale,
        ReadOnlyMemory<byte> samples,
        ReadOnlyMemory<byte> trailing)
    {
        Kind = kind;
        Width = width;
        Height = height;
        Offset = offset;
        Scale = scale;
        _samples = samples;
        Trailing = trailing;
    }

    /// <summary>Which kind of map this is.</summary>
    public Igi2TerrainMapKind Kind { get; }

    /// <summary>Sampled cells in X.</summary>
    public int Width { get; }

    /// <summary>Sampled cells in Y.</summary>
    public int Height { get; }

    /// <summary>The offset float a height map carries.</summary>
    /// <remarks>Only a height map carries one; a material or a light map reads as <c>0</c>.</remarks>
    public float Offset { get; }

    /// <summary>The scale float a height map carries.</summary>
    /// <remarks>Only a height map carries one; a material or a light map reads as <c>0</c>.</remarks>
    public float Scale { get; }

    /// <summary>The sample bytes, <see cref="SampleSize"/> apiece, rows in Y.</summary>
    public ReadOnlyMemory<byte> Samples => _samples;

    /// <summary>The bytes after the samples.</summary>
    public ReadOnlyMemory<byte> Trailing { get; }

    /// <summary>Bytes per sample, four for a height or a light cell and one for a material cell.</summary>
    public int SampleSize => SampleSizeOf(Kind);

    /// <summary><see cref="Width"/> times <see cref="Height"/>, which is <see cref="Samples"/> divided by <see cref="SampleSize"/>.</summary>
    public int SampleCount => Width * Height;

    /// <summary>The bytes one sample of the given kind occupies.</summary>
    /// <param name="kind">A format tag.</param>
    /// <returns>Four for a height or a light cell, one for a material cell.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="kind"/> is not a known format.</exception>
    public static int SampleSizeOf(Igi2TerrainMapKind kind) => kind switch
    {
        Igi2TerrainMapKind.Material => 1,
        Igi2TerrainMapKind.Height or Igi2TerrainMapKind.Light => 4,
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>The bytes one map kind's header occupies, which is where its samples begin.</summary>
    /// <param name="kind">A format tag.</param>
    /// <returns>52 for a height map and 44 for a material or a light map.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="kind"/> is not a known format.</exception>
    public static int HeaderSizeOf(Igi2TerrainMapKind kind) => kind switch
    {
        Igi2TerrainMapKind.Height => HeightHeaderSize,
        Igi2TerrainMapKind.Material or Igi2TerrainMapKind.Light => CommonHeaderSize,
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>Reads a terrain map, checking its version word and taking the format from its own field.</summary>
    /// <param name="data">A <c>.map</c> file.</param>
    /// <returns>The parsed map.</returns>
    /// <exception cref="PackFormatException">Too short for the declared format, its version word is wrong, its format field is unknown, its extent is not positive, or its sample bytes run past the end of the data.</exception>
    /// <remarks>
    /// The format is taken from the file's own field rather than from its
    /// name. The parsed kind is on <see cref="Kind"/>; use the overload
    /// taking a kind to require one.
    /// </remarks>
    public static Igi2TerrainMap Read(ReadOnlyMemory<byte> data)
    {
        var span = data.Span;
        // The 44-byte minimum covers the version word, the format field at 0x20 and a common
        // extent. A height map is checked again below against its longer header.
        if (span.Length < CommonHeaderSize)
        {
            throw new PackFormatException($"A terrain map is {span.Length} bytes, too short for a {CommonHeaderSize}-byte header.");
        }

        var version = BinaryPrimitives.ReadUInt32LittleEndian(span);
        if (version != VersionWord)
        {
            throw new PackFormatException($"A terrain map declares version word 0x{version:X8}, not 0x{VersionWord:X8}.");
        }

        // The format sits at byte 32 (0x20). The file's own field is trusted over the file name,
        // and any value outside the enum is rejected before the cast.
        var format = BinaryPrimitives.ReadInt32LittleEndian(span[32..]);
        if (!Enum.IsDefined(typeof(Igi2TerrainMapKind), format))
        {
            throw new PackFormatException($"A terrain map declares unknown format {format}.");
        }

        var kind = (Igi2TerrainMapKind)format;
        var headerSize = HeaderSizeOf(kind);
        if (span.Length < headerSize)
        {
            throw new PackFormatException($"A {kind} terrain map is {span.Length} bytes, too short for its {headerSize}-byte header.");
        }

        var offset = 0f;
        var scale = 0f;
        // On a common map the extent starts at 0x24. A height map moves it to 0x2C, after the
        // offset and scale floats, so width and height are read from bytes 44 and 48.
        var fieldsAt = 36;
        if (kind == Igi2TerrainMapKind.Height)
        {
            offset = BinaryPrimitives.ReadSingleLittleEndian(span[36..]);
            scale = BinaryPrimitives.ReadSingleLittleEndian(span[40..]);
            fieldsAt = CommonHeaderSize;
        }

        var width = BinaryPrimitives.ReadInt32LittleEndian(span[fieldsAt..]);
        var height = BinaryPrimitives.ReadInt32LittleEndian(span[(fieldsAt + 4)..]);
        if (width <= 0 || height <= 0)
        {
            throw new PackFormatException($"A {kind} terrain map declares an extent of {width}x{height}.");
        }

        // The product is taken in long so a large extent cannot wrap. For example, 65536 by 65536
        // cells of 4 bytes is 17179869184 bytes, which would overflow an int and could pass the
        // length check.
        var sampleBytes = (long)width * height * SampleSizeOf(kind);
        var available = span.Length - headerSize;
        // Only a shortfall is an error. Extra bytes are kept as Trailing rather than rejected.
        if (available < sampleBytes)
        {
            throw new PackFormatException($"A {width}x{height} {kind} terrain map carries {available} sample bytes, needs {sampleBytes}.");
        }

        // The cast is safe because sampleBytes is at most the available length, which is an int.
        var samplesEnd = headerSize + (int)sampleBytes;
        // Both slices share the caller's buffer. Trailing may be empty when the samples reach the
        // end of the data.
        return new Igi2TerrainMap(kind, width, height, offset, scale, data[headerSize..samplesEnd], data[samplesEnd..]);
    }

    /// <summary>Reads a terrain map and requires it to be the given kind.</summary>
    /// <param name="data">A <c>.map</c> file.</param>
    /// <param name="kind">The kind the caller expects.</param>
    /// <returns>The parsed map.</returns>
    /// <exception cref="PackFormatException">Everything the single-argument read rejects, or the map is a different kind.</exception>
    public static Igi2TerrainMap Read(ReadOnlyMemory<byte> data, Igi2TerrainMapKind kind)
    {
        // The format is checked only after a full parse, so a malformed file of the wrong kind
        // reports its format fault first.
        var map = Read(data);
        if (map.Kind != kind)
        {
            throw new PackFormatException($"A terrain map is a {map.Kind} map, not a {kind} map.");
        }

        return map;
    }

    /// <summary>Reads the stored height float at one cell of a height map.</summary>
    /// <param name="x">Cell column, from zero.</param>
    /// <param name="y">Cell row, from zero.</param>
    /// <returns>The stored float.</returns>
    /// <exception cref="InvalidOperationException"><see cref="Kind"/> is not a height map.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="x"/> or <paramref name="y"/> falls outside the extent.</exception>
    public float GetHeight(int x, int y)
        => BinaryPrimitives.ReadSingleLittleEndian(SampleAt(x, y, Igi2TerrainMapKind.Height));

    /// <summary>Reads the four BGRA bytes of one cell of a light map.</summary>
    /// <param name="x">Cell column, from zero.</param>
    /// <param name="y">Cell row, from zero.</param>
    /// <returns>The cell colour.</returns>
    /// <exception cref="InvalidOperationException"><see cref="Kind"/> is not a light map.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="x"/> or <paramref name="y"/> falls outside the extent.</exception>
    public Bgra32 GetLight(int x, int y)
    {
        var sample = SampleAt(x, y, Igi2TerrainMapKind.Light);
        return new Bgra32(sample[0], sample[1], sample[2], sample[3]);
    }

    /// <summary>Reads the layer index of one cell of a material map.</summary>
    /// <param name="x">Cell column, from zero.</param>
    /// <param name="y">Cell row, from zero.</param>
    /// <returns>The layer index.</returns>
    /// <exception cref="InvalidOperationException"><see cref="Kind"/> is not a material map.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="x"/> or <paramref name="y"/> falls outside the extent.</exception>
    public byte GetMaterial(int x, int y)
        => SampleAt(x, y, Igi2TerrainMapKind.Material)[0];

    public override string ToString() => $"{Kind} terrain map {Width}x{Height}";

    private ReadOnlySpan<byte> SampleAt(int x, int y, Igi2TerrainMapKind expected)
    {
        // The kind is checked before the bounds, so a wrong-kind call fails with
        // InvalidOperationException even when the coordinates are valid.
        if (Kind != expected)
        {
            throw new InvalidOperationException($"This is a {Kind} terrain map, not a {expected} map.");
        }

        // Each axis is checked on its own. A single flat index check would let an out-of-range x
        // wrap into the next row.
        ArgumentOutOfRangeException.ThrowIfNegative(x);
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(x, Width);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(y, Height);
        var sampleSize = SampleSizeOf(Kind);
        // Rows run in Y. For example, on a 4-wide light map, cell (1, 2) starts at (2*4+1)*4 = 36.
        // Read guarantees the sample bytes cover Width*Height*sampleSize, so the slice stays in
        // range.
        return _samples.Span.Slice((y * Width + x) * sampleSize, sampleSize);
    }
}
