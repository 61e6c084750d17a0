using System.Buffers.Binary;
using System.Collections.ObjectModel;
using FentaTec.Core;
using FentaTec.Core.Graphics;

namespace FentaTec.Formats.Textures;

/// <summary>
/// An atlas texture bank asset: the 'LOOP' / version 7 or 9 container that <c>LoadMusaBank</c>
/// opens as the engine's one real texture bank (games/igi/texture-bank.md §4).
/// </summary>
/// <remarks>
/// The header holds the layer count at byte 32, the tile width and height at bytes 40 and 44 and
/// the format parameter at byte 48; the layer table follows at byte 52. Every layer carries its
/// own payload offset, pitch and dimensions, so a tile is not the shared bounding cell.
/// </remarks>
public sealed class TexAtlasFile
{
    /// <summary>The fixed portion of the header, where the per-layer table starts.</summary>
    public const int HeaderSize = 52;

    /// <summary>The version whose layer records are 40 bytes apart.</summary>
    public const uint Version7 = 7;

    /// <summary>The version whose layer records are 32 bytes apart.</summary>
    public const uint Version9 = 9;

    /// <summary>The pitch the version 7 loader walks the layer table at.</summary>
    public const int Version7LayerSize = 40;

    /// <summary>The pitch the version 9 loader walks the layer table at.</summary>
    public const int Version9LayerSize = 32;

    private TexAtlasFile(
        uint version,
        int width,
        int height,
        IReadOnlyList<TextureImage> tiles)
    {
        Version = version;
        TileWidth = width;
        TileHeight = height;
        Tiles = tiles;
        TileCount = tiles.Count;
    }

    /// <summary>The file's version: 7, 9, or 12, the three the original reads.</summary>
    public uint Version { get; }

    /// <summary>
    /// The tile width the header declares. A version 12 pack carries every frame's dimensions in
    /// its own descriptor, so this is the first frame's width there (see <see cref="Tiles"/>).
    /// </summary>
    public int TileWidth { get; }

    /// <summary>The tile height the header declares, or the first frame's on 12.</summary>
    public int TileHeight { get; }

    /// <summary>
    /// The layers decoded, every one at its own dimensions. Layers differ in size, so callers
    /// that need a uniform cell must check those dimensions rather than trust
    /// <see cref="TileWidth"/> and <see cref="TileHeight"/> alone.
    /// </summary>
    public IReadOnlyList<TextureImage> Tiles { get; private set; }

    /// <summary>The number of layers read, which stays after the pixels are released.</summary>
    public int TileCount { get; }

    /// <summary>Drops the decoded images so a later load can reclaim their memory.</summary>
    public void ReleasePixels()
    {
        // TileCount is set in the constructor, so it still reports the original number after this.
        Tiles = Array.Empty<TextureImage>();
    }

    /// <summary>Tests whether the data holds an atlas: a 'LOOP' asset of version 7 or 9, or a pack picture.</summary>
    public static bool IsAtlas(ReadOnlySpan<byte> data)
    {
        if (!TexFile.IsLoopAsset(data))
        {
            return false;
        }

        uint version = BinaryPrimitives.ReadUInt32LittleEndian(data[4..]);
        return version is Version7 or Version9 || PackPicture.Is(data);
    }

    /// <summary>Reads every layer of an atlas, decoding each to its image.</summary>
    /// <remarks>
    /// Truncation past the point the original corrupts the bank is refused here: the file must
    /// hold the descriptor table and every layer payload it advertises, whole.
    /// </remarks>
    public static TexAtlasFile Read(ReadOnlyMemory<byte> data)
    {
        // A version 12 pack carries every layer's own descriptor, so it decodes to the same list
        // of tiles through its own header.
        if (PackPicture.Is(data.Span))
        {
            PackPicture.Content pack = PackPicture.Read(data);
            // Compressed frames are decoded so every tile is a plain image, matching the version 7
            // and 9 path.
            TextureImage[] packTiles = pack.Frames.Select(frame => frame.Compressed?.Decode() ?? frame.Image).ToArray();
            // Index 0 is read without a count check, so this relies on PackPicture.Read producing
            // at least one frame.
            return new TexAtlasFile(
                12,
                packTiles[0].Width,
                packTiles[0].Height,
                new ReadOnlyCollection<TextureImage>(packTiles));
        }

        ReadOnlySpan<byte> span = data.Span;
        // HeaderSize is tested here rather than the 8-byte prefix, because the fixed header words
        // up to byte 52 are read next.
        if (span.Length < HeaderSize || FourCc.FromBytes(span) != TexFile.Magic)
        {
            throw new TextureFormatException("A texture atlas must start with the 'LOOP' magic.");
        }

        uint version = BinaryPrimitives.ReadUInt32LittleEndian(span[4..]);
        if (version is not (Version7 or Version9))
        {
            throw new TextureFormatException(
                $"Texture atlas version {version} is not a multi-image container.");
        }

        // The word at byte 18 is one value for the whole file; every layer takes it as its
        // secondary format.
        ushort secondaryFormat = BinaryPrimitives.ReadUInt16LittleEndian(span[18..]);

        // Version9LayerSize and Version7LayerSize are used here as the byte offsets 32 and 40 of
        // the layer count and tile width, which happen to equal those record sizes.
        int layerCount = ReadCount(span[Version9LayerSize..], "layer count");
        int tileWidth = ReadCount(span[Version7LayerSize..], "tile width");
        int tileHeight = ReadCount(span[44..], "tile height");
        uint formatParameter = BinaryPrimitives.ReadUInt32LittleEndian(span[48..]);

        int recordSize = version == Version7 ? Version7LayerSize : Version9LayerSize;
        // Worked in long so a huge layer count times a 40-byte record cannot overflow; for example
        // 3 layers at version 7 need 120 table bytes after byte 52.
        long tableEnd = (long)recordSize * layerCount;
        if (tableEnd > span.Length - HeaderSize)
        {
            throw new TextureFormatException(
                $"A {layerCount}-layer atlas needs {tableEnd} descriptor bytes, which the file does not hold.");
        }

        var tiles = new TextureImage[layerCount];
        for (var index = 0; index < layerCount; index++)
        {
            // The earlier table-size check guarantees this slice stays inside the span for every
            // index.
            ReadOnlySpan<byte> record = span.Slice(HeaderSize + index * recordSize, recordSize);

            uint payloadOffset = BinaryPrimitives.ReadUInt32LittleEndian(record);
            uint format;
            int width;
            int height;
            int pitch;
            if (version == Version7)
            {
                // A version 7 layer takes the header's format parameter as its format and carries
                // its pitch, width and height as 32-bit words.
                format = formatParameter;
                // ReadCount refuses values above int.MaxValue, so the pitch and dimensions stay
                // non-negative ints; Create then refuses zero.
                pitch = ReadCount(record[4..], "layer pitch");
                width = ReadCount(record[8..], "layer width");
                height = ReadCount(record[12..], "layer height");
            }
            else
            {
                // A version 9 layer carries its own format word, then its pitch, width and height
                // as 16-bit words.
                format = BinaryPrimitives.ReadUInt32LittleEndian(record[4..]);
                // 16-bit words cannot be negative or overflow an int, so no ReadCount is needed
                // here.
                pitch = BinaryPrimitives.ReadUInt16LittleEndian(record[8..]);
                width = BinaryPrimitives.ReadUInt16LittleEndian(record[10..]);
                height = BinaryPrimitives.ReadUInt16LittleEndian(record[12..]);
            }

            // The format parameter is passed as 0; for version 7 the header's parameter has
            // already become the layer's format word.
            TextureDescriptor tileDescriptor =
                TextureDescriptor.Create(format, width, height, pitch, secondaryFormat, 0);
            int tilePayloadSize = tileDescriptor.PayloadSize;
            // The offset is checked first so the int cast and the subtraction cannot go negative;
            // PayloadSize covers every mip level the layer's format flag declares.
            if (payloadOffset > (uint)span.Length || tilePayloadSize > span.Length - (int)payloadOffset)
            {
                throw new TextureFormatException(
                    $"Layer {index} needs {tilePayloadSize} bytes at offset {payloadOffset}, " +
                    $"which the {span.Length}-byte file does not hold.");
            }

            tiles[index] = TextureDecoder.Decode(
                tileDescriptor,
                span.Slice((int)payloadOffset, tilePayloadSize));
        }

        // The stored tile size is the header's; each tile keeps its own layer dimensions, which
        // may differ.
        return new TexAtlasFile(version, tileWidth, tileHeight, new ReadOnlyCollection<TextureImage>(tiles));
    }

    /// <summary>Reads a 32-bit count, refusing values the loader could not address as a signed count.</summary>
    private static int ReadCount(ReadOnlySpan<byte> source, string what)
    {
        uint value = BinaryPrimitives.ReadUInt32LittleEndian(source);
        // Values above int.MaxValue are refused because the cast would turn them into negative
        // counts.
        if (value > int.MaxValue)
        {
            throw new TextureFormatException($"The {what} is {value}, too large to address.");
        }

        return (int)value;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // After ReleasePixels this prints zero tiles; TileCount keeps the original number.
        return $"TEX{Version} atlas: {Tiles.Count} tile(s) of {TileWidth}x{TileHeight}";
    }
}
