using System.Buffers.Binary;
using System.Runtime.InteropServices;
using FentaTec.Core.Graphics;

namespace FentaTec.Formats.Textures;

/// <summary>
/// Writer for texture asset files, producing the uncompressed ARGB formats.
/// </summary>
public static class TexWriter
{
    /// <summary>
    /// The widest layer an atlas accepts, keeping its byte pitch within the header's 16-bit field.
    /// </summary>
    public const int MaxAtlasWidth = 16382;

    /// <summary>
    /// Low byte of the format word; version 11 ORs MipChainFlag into the same word, so the two must
    /// not share bits.
    /// </summary>
    private const uint Argb8888 = 3;
    private const uint MipChainFlag = 64;
    /// <summary>
    /// Version 2's fixed header: pixels begin at byte 24, with the 16-bit pitch, width, height and
    /// format words at 16..23.
    /// </summary>
    private const int Version2HeaderSize = 24;
    /// <summary>
    /// Version 11's header is 32 bytes; its level chain follows directly, largest level first.
    /// </summary>
    private const int Version11HeaderSize = 32;

    /// <summary>Packages a decoded image as a texture file of the requested version.</summary>
    /// <param name="image">The image to store; its level 0 must be 32-bit pixels.</param>
    /// <param name="version">The file version: 2 or 11.</param>
    /// <param name="secondaryFormat">The header's second format word, carried through unread.</param>
    /// <exception cref="TextureFormatException">
    /// The version is not a loading one, or the image does not fit it.
    /// </exception>
    public static byte[] WriteTexture(TextureImage image, uint version, ushort secondaryFormat = 0)
    {
        ArgumentNullException.ThrowIfNull(image);

        return version switch
        {
            TexFile.Version2 => WriteVersion2(image, secondaryFormat),
            TexFile.Version11 => WriteVersion11(image, secondaryFormat),
            _ => throw new TextureFormatException(
                $"Texture version {version} is not one the original loads; it accepts only " +
                $"{TexFile.Version2} and {TexFile.Version11}."),
        };
    }

    /// <summary>
    /// Packages several images as one texture atlas.
    /// </summary>
    /// <param name="tiles">
    /// The layers to store; the header records the first one's dimensions.
    /// </param>
    /// <param name="version">The atlas version: 7 or 9.</param>
    /// <param name="secondaryFormat">The header's second format word, carried through unread.</param>
    /// <exception cref="TextureFormatException">
    /// The version is not an atlas, there are no layers, or a layer is wider than the 16-bit pitch
    /// field allows.
    /// </exception>
    /// <remarks>
    /// Both versions store every layer's level 0 as raw 32-bit pixels, packed one after another
    /// behind the layer records; they differ only in the layer record's size and layout.
    /// </remarks>
    public static byte[] WriteAtlas(
        IReadOnlyList<TextureImage> tiles,
        uint version,
        ushort secondaryFormat = 0)
    {
        ArgumentNullException.ThrowIfNull(tiles);
        if (version is not TexAtlasFile.Version7 and not TexAtlasFile.Version9)
        {
            throw new TextureFormatException(
                $"Texture atlas version {version} is not a multi-image container; it accepts only " +
                $"{TexAtlasFile.Version7} and {TexAtlasFile.Version9}.");
        }

        if (tiles.Count == 0)
        {
            throw new TextureFormatException("An atlas needs at least one layer.");
        }

        // Version 7 layer records take 40 bytes, version 9 ones 32; the 52-byte file header comes
        // before them.
        int layerSize = version == TexAtlasFile.Version7 ? 40 : 32;
        // Pixel data starts after the header and every layer record, e.g. three version 9 layers
        // start at 52 + 3 * 32 = 148.
        int dataStart = 52 + layerSize * tiles.Count;

        int pixelBytes = 0;
        foreach (TextureImage tile in tiles)
        {
            // Version 9 stores the pitch, Width * 4, as 16 bits, so 16382 pixels gives 65528
            // bytes; version 7 is held to the same limit.
            if (tile.Width > MaxAtlasWidth)
            {
                throw new TextureFormatException(
                    $"A layer {tile.Width} pixels wide needs a pitch of {tile.Width * 4} bytes, " +
                    $"which does not fit the 16-bit pitch field; the limit is {MaxAtlasWidth} pixels.");
            }

            // Only level 0 of each layer is stored; the other mip levels are dropped.
            pixelBytes += LevelZeroBytes(tile);
        }

        byte[] bytes = new byte[dataStart + pixelBytes];
        Span<byte> span = bytes;

        TexFile.Magic.WriteTo(span);
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], version);
        BinaryPrimitives.WriteUInt16LittleEndian(span[18..], secondaryFormat);
        BinaryPrimitives.WriteUInt32LittleEndian(span[32..], (uint)tiles.Count);
        // The header records only the first layer's size; every layer record carries its own size
        // as well.
        BinaryPrimitives.WriteUInt32LittleEndian(span[40..], (uint)tiles[0].Width);
        BinaryPrimitives.WriteUInt32LittleEndian(span[44..], (uint)tiles[0].Height);
        BinaryPrimitives.WriteUInt32LittleEndian(span[48..], Argb8888);

        int offset = dataStart;
        for (int i = 0; i < tiles.Count; i++)
        {
            TextureImage tile = tiles[i];
            Span<byte> layer = span.Slice(52 + i * layerSize, layerSize);
            int pitch = tile.Width * 4;

            // Each layer record starts with its absolute byte offset from the start of the file.
            BinaryPrimitives.WriteUInt32LittleEndian(layer, (uint)offset);
            if (version == TexAtlasFile.Version7)
            {
                // Version 7 holds the byte pitch, then the layer's width and height, as 32-bit words.
                BinaryPrimitives.WriteUInt32LittleEndian(layer[4..], (uint)pitch);
                BinaryPrimitives.WriteUInt32LittleEndian(layer[8..], (uint)tile.Width);
                BinaryPrimitives.WriteUInt32LittleEndian(layer[12..], (uint)tile.Height);
            }
            else
            {
                // Version 9 holds the pixel format, then the byte pitch, width and height as 16-bit words.
                BinaryPrimitives.WriteUInt32LittleEndian(layer[4..], Argb8888);
                BinaryPrimitives.WriteUInt16LittleEndian(layer[8..], (ushort)pitch);
                BinaryPrimitives.WriteUInt16LittleEndian(layer[10..], (ushort)tile.Width);
                BinaryPrimitives.WriteUInt16LittleEndian(layer[12..], (ushort)tile.Height);
            }

            // Layers go one after another in list order, so each offset follows from the sizes of
            // all the layers before it.
            offset += WriteLevelZero(span[offset..], tile);
        }

        return bytes;
    }

    private static byte[] WriteVersion2(TextureImage image, ushort secondaryFormat)
    {
        // The pitch is written as 16 bits, and 16383 * 4 = 65532 still fits, while 16384 * 4 would
        // wrap to 0.
        ValidateDimensions(image, TexFile.Version2, 16383);

        byte[] bytes = new byte[Version2HeaderSize + LevelZeroBytes(image)];
        Span<byte> span = bytes;

        TexFile.Magic.WriteTo(span);
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], TexFile.Version2);
        BinaryPrimitives.WriteUInt16LittleEndian(span[8..], secondaryFormat);
        // The byte pitch of level 0, with rows packed tightly at four bytes per pixel.
        BinaryPrimitives.WriteUInt16LittleEndian(span[16..], (ushort)(image.Width * 4));
        BinaryPrimitives.WriteUInt16LittleEndian(span[18..], (ushort)image.Width);
        BinaryPrimitives.WriteUInt16LittleEndian(span[20..], (ushort)image.Height);
        BinaryPrimitives.WriteUInt16LittleEndian(span[22..], (ushort)Argb8888);

        WriteLevelZero(span[Version2HeaderSize..], image);

        return bytes;
    }

    private static byte[] WriteVersion11(TextureImage image, ushort secondaryFormat)
    {
        ValidateDimensions(image, TexFile.Version11, ushort.MaxValue);

        // No more levels are written than the dimensions allow a chain to hold.
        int levels = Math.Min(image.MipLevels, HeaderMipLevels(image.Width, image.Height));
        // The mip flag goes out only when at least one level beyond level 0 is written.
        bool hasMipChain = levels > 1;

        int levelBytes = 0;
        for (int level = 0; level < levels; level++)
        {
            var (width, height) = image.GetLevelSize(level);
            levelBytes += width * height * 4;
        }

        byte[] bytes = new byte[Version11HeaderSize + levelBytes];
        Span<byte> span = bytes;

        uint flags = Argb8888
            | (hasMipChain ? MipChainFlag : 0);

        TexFile.Magic.WriteTo(span);
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], TexFile.Version11);
        BinaryPrimitives.WriteUInt32LittleEndian(span[8..], flags);
        // Bytes 12..15 are written as zero; 16..19 and 28..29 are left zero by the allocation.
        BinaryPrimitives.WriteUInt32LittleEndian(span[12..], 0);
        BinaryPrimitives.WriteUInt16LittleEndian(span[20..], secondaryFormat);
        BinaryPrimitives.WriteUInt16LittleEndian(span[22..], (ushort)image.Width);
        BinaryPrimitives.WriteUInt16LittleEndian(span[24..], (ushort)image.Height);
        // The width is written a second time at byte 26, and 4, the bytes per pixel, at byte 30.
        BinaryPrimitives.WriteUInt16LittleEndian(span[26..], (ushort)image.Width);
        BinaryPrimitives.WriteUInt16LittleEndian(span[30..], (ushort)4);

        int destination = Version11HeaderSize;
        for (int level = 0; level < levels; level++)
        {
            // Each level is copied whole, so it must have exactly width * height pixels for its
            // size in GetLevelSize, or the buffer sized above would not match.
            ReadOnlySpan<byte> levelBytesSpan = MemoryMarshal.AsBytes(image.GetLevel(level));
            levelBytesSpan.CopyTo(span[destination..]);
            destination += levelBytesSpan.Length;
        }

        return bytes;
    }

    private static void ValidateDimensions(
        TextureImage image,
        uint version,
        int maximumWidth)
    {
        if (image.Width > maximumWidth || image.Height > ushort.MaxValue)
        {
            throw new TextureFormatException(
                $"A {image.Width}x{image.Height} texture does not fit version {version}'s 16-bit header fields.");
        }
    }

    /// <summary>
    /// Counts halvings until either side would reach zero, e.g. 8x8 gives 4 levels (8, 4, 2, 1).
    /// </summary>
    private static int HeaderMipLevels(int width, int height)
    {
        int levels = 1;
        while (width >> 1 > 0 && height >> 1 > 0)
        {
            width >>= 1;
            height >>= 1;
            levels++;
        }

        return levels;
    }

    private static int LevelZeroBytes(TextureImage image) => image.Width * image.Height * 4;

    /// <returns>The number of bytes written.</returns>
    private static int WriteLevelZero(Span<byte> destination, TextureImage image)
    {
        ReadOnlySpan<byte> levelZero = MemoryMarshal.AsBytes(image.GetLevel(0));
        levelZero.CopyTo(destination);
        return levelZero.Length;
    }
}
