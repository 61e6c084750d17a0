using System.Buffers.Binary;
using FentaTec.Core.Graphics;

namespace FentaTec.Formats.Textures;

/// <summary>
/// Decodes a texture asset's pixel payload into browser-facing images, one per format the
/// retail IGI package's creator accepts.
/// </summary>
/// <remarks>
/// The payload of a chunk or a bare asset is the same bytes, so one decoder serves both
/// container shapes.
/// </remarks>
public static class TextureDecoder
{
    /// <summary>
    /// Decodes a texture payload against its declared parameters.
    /// </summary>
    /// <param name="header">The declared format, dimensions and pitch.</param>
    /// <param name="payload">
    /// Every level of the payload, level 0 first - exactly
    /// <see cref="TextureDescriptor.PayloadSize"/> bytes.
    /// </param>
    /// <param name="palette">
    /// The 256-entry translation a palettised picture indexes through. Its absence on a
    /// palette-8 texture is the palette test's failure, a refused load rather than zeroes.
    /// </param>
    public static TextureImage Decode(
        in TextureDescriptor header, ReadOnlySpan<byte> payload, ReadOnlySpan<Bgra32> palette = default)
    {
        int levels = header.MipLevels;
        // An empty palette on a palette-8 texture is refused; a non-empty but short palette is
        // allowed, and out-of-range indices come out transparent.
        if (header.Format == TextureFormatCode.Palette8 && palette.IsEmpty)
        {
            throw new TextureFormatException("A paletted texture was decoded without a palette.");
        }

        // Unsupported formats throw here, before any buffer is allocated.
        int bytesPerPixel = BytesPerPixel(header.Format);

        // Assemble the chain in our layout rather than one image per level (image.md §2.2, §4.4).
        // Every level's rows must fit its pitch and every level must fit the payload before the
        // texel block is sized from the declared dimensions.
        var levelOffsets = new int[levels];
        long total = 0;
        long required = 0;
        int checkPitch = header.Pitch;
        for (var level = 0; level < levels; level++)
        {
            int width = header.Width >> level;
            int height = header.Height >> level;
            // Each row must fit in the pitch so the per-row slices in the level decoders cannot
            // run past a level.
            if ((long)width * bytesPerPixel > checkPitch)
            {
                throw new TextureFormatException(
                    $"Mip level {level} is {width} pixels wide, which a {checkPitch}-byte row pitch cannot hold.");
            }

            long levelSize = (long)checkPitch * height;
            // Sizes are in long and compared to the bytes still left, so an overflowing declared
            // size is refused instead of wrapping.
            if (levelSize > payload.Length - required)
            {
                throw new TextureFormatException(
                    $"Texture payload is {payload.Length} bytes; mip level {level} needs " +
                    $"{levelSize} more at offset {required}.");
            }

            // Destination offsets count texels, not payload bytes, so the levels are packed
            // without row padding.
            levelOffsets[level] = (int)total;
            total += (long)width * height;
            required += levelSize;
            checkPitch >>= 1;
        }

        // The pixel count is allocated only after every level is checked against the payload, so a
        // forged header cannot force a large allocation without the payload bytes behind it.
        var texels = new Bgra32[total];

        int consumed = 0;
        int levelPitch = header.Pitch;
        for (var level = 0; level < levels; level++)
        {
            int width = header.Width >> level;
            int height = header.Height >> level;
            // This product now fits in int because the checks above proved it fits in the payload.
            int levelSize = levelPitch * height;

            DecodeLevel(
                header.Format,
                payload.Slice(consumed, levelSize),
                levelPitch,
                width,
                height,
                palette,
                texels.AsSpan(levelOffsets[level], width * height));

            consumed += levelSize;
            levelPitch >>= 1;
        }

        // Levels here use plain halving with no clamp at one; MipLevels already stops before
        // either dimension reaches zero.
        return new(header.Width, header.Height, levels, texels, levelOffsets);
    }

    /// <summary>The bytes one texel occupies in the payload for a format code.</summary>
    private static int BytesPerPixel(TextureFormatCode format)
    {
        return format switch
        {
            TextureFormatCode.Palette8 => 1,
            TextureFormatCode.A1R5G5B5 or TextureFormatCode.R5G6B5 => 2,
            TextureFormatCode.Bgra8 or TextureFormatCode.Bgra8Alternate => 4,
            _ => throw new TextureFormatException(
                $"Unsupported texture format {(int)format}. The original rejects these with " +
                "\"Unsupported texture format\"."),
        };
    }

    /// <summary>
    /// Decodes one level of pixels by its format code.
    /// </summary>
    private static void DecodeLevel(
        TextureFormatCode format,
        ReadOnlySpan<byte> source,
        int pitch,
        int width,
        int height,
        ReadOnlySpan<Bgra32> palette,
        Span<Bgra32> destination)
    {
        switch (format)
        {
            case TextureFormatCode.Palette8:
                DecodePalette8(source, pitch, width, height, palette, destination);
                break;

            case TextureFormatCode.A1R5G5B5:
                DecodeA1R5G5B5(source, pitch, width, height, destination);
                break;

            case TextureFormatCode.Bgra8:
            case TextureFormatCode.Bgra8Alternate:
                DecodeBgra8(source, pitch, width, height, destination);
                break;

            case TextureFormatCode.R5G6B5:
                DecodeR5G6B5(source, pitch, width, height, destination);
                break;

            default:
                throw new TextureFormatException(
                    $"Unsupported texture format {(int)format}. The original rejects these with " +
                    "\"Unsupported texture format\".");
        }
    }

    /// <summary>
    /// Palettised: each byte indexes the palette, and an index past the palette's end reads as
    /// <see cref="Bgra32.Transparent"/>.
    /// </summary>
    private static void DecodePalette8(
        ReadOnlySpan<byte> source, int pitch, int width, int height,
        ReadOnlySpan<Bgra32> palette, Span<Bgra32> destination)
    {
        for (var row = 0; row < height; row++)
        {
            ReadOnlySpan<byte> sourceRow = source.Slice(row * pitch, width);
            Span<Bgra32> destinationRow = destination.Slice(row * width, width);
            for (var column = 0; column < width; column++)
            {
                byte index = sourceRow[column];
                // The bounds test turns any index the palette lacks into transparency instead of
                // throwing.
                destinationRow[column] = index < palette.Length
                    ? palette[index]
                    : Bgra32.Transparent;
            }
        }
    }

    /// <summary>
    /// 16-bit texels with five bits each of blue, green and red and a one-bit alpha; the set bit
    /// becomes full coverage and its absence transparency.
    /// </summary>
    private static void DecodeA1R5G5B5(
        ReadOnlySpan<byte> source, int pitch, int width, int height, Span<Bgra32> destination)
    {
        for (var row = 0; row < height; row++)
        {
            ReadOnlySpan<byte> sourceRow = source.Slice(row * pitch, width * 2);
            Span<Bgra32> destinationRow = destination.Slice(row * width, width);
            for (var column = 0; column < width; column++)
            {
                ushort texel = BinaryPrimitives.ReadUInt16LittleEndian(sourceRow[(column * 2)..]);
                // Each 5-bit channel is moved into the top bits of a byte, so full channel 31
                // becomes 248, not 255.
                var blue = (byte)((texel & 0x1F) << 3);
                // Green sits at bits 5-9; shifting right by 2 puts it in bits 3-7 and the mask
                // drops blue's spill-over.
                var green = (byte)((texel >> 2) & 0xF8);
                var red = (byte)((texel >> 7) & 0xF8);
                byte alpha = (texel & 0x8000) != 0 ? (byte)0xFF : (byte)0;
                destinationRow[column] = new(blue, green, red, alpha);
            }
        }
    }

    /// <summary>16-bit texels packed as five bits of blue, six of green and five of red; always opaque.</summary>
    private static void DecodeR5G6B5(
        ReadOnlySpan<byte> source, int pitch, int width, int height, Span<Bgra32> destination)
    {
        for (var row = 0; row < height; row++)
        {
            ReadOnlySpan<byte> sourceRow = source.Slice(row * pitch, width * 2);
            Span<Bgra32> destinationRow = destination.Slice(row * width, width);
            for (var column = 0; column < width; column++)
            {
                ushort texel = BinaryPrimitives.ReadUInt16LittleEndian(sourceRow[(column * 2)..]);
                var blue = (byte)((texel & 0x1F) << 3);
                // Six-bit green at bits 5-10 lands in bits 2-7, so full green becomes 252.
                var green = (byte)((texel >> 3) & 0xFC);
                var red = (byte)((texel >> 8) & 0xF8);
                destinationRow[column] = new(blue, green, red, 0xFF);
            }
        }
    }

    /// <summary>32-bit texels, each read as one packed little-endian word.</summary>
    private static void DecodeBgra8(
        ReadOnlySpan<byte> source, int pitch, int width, int height, Span<Bgra32> destination)
    {
        for (var row = 0; row < height; row++)
        {
            ReadOnlySpan<byte> sourceRow = source.Slice(row * pitch, width * 4);
            Span<Bgra32> destinationRow = destination.Slice(row * width, width);
            for (var column = 0; column < width; column++)
            {
                uint texel = BinaryPrimitives.ReadUInt32LittleEndian(sourceRow[(column * 4)..]);
                // The word is read little-endian, so the byte order in the file matches the order
                // FromPacked expects.
                destinationRow[column] = Bgra32.FromPacked(texel);
            }
        }
    }
}
