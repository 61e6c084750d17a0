using System.Buffers.Binary;
using FentaTec.Core.Graphics;

namespace FentaTec.Formats.Textures;

/// <summary>Reader for TGA images, raw or run-length encoded.</summary>
/// <remarks>
/// Handles colour-mapped, true-colour and greyscale images: types 1, 2 and 3, and their
/// run-length forms 9, 10 and 11.
/// </remarks>
public static class TgaImage
{
    /// <summary>
    /// The fixed TGA header; the image ID of idLength bytes, then the colour map, come after it.
    /// </summary>
    public const int HeaderSize = 18;

    /// <summary>Decodes a TGA file to a 32-bit image.</summary>
    /// <returns>A single-level image with the TGA's own dimensions, in top-down order.</returns>
    /// <exception cref="TextureFormatException">The bytes are not one of the handled TGA forms.</exception>
    public static TextureImage Read(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize)
        {
            throw new TextureFormatException($"A TGA needs at least {HeaderSize} bytes, got {data.Length}.");
        }

        // The image ID is skipped, never read; it only moves the start of the colour map.
        int idLength = data[0];
        int colourMapKind = data[1];
        int imageType = data[2];

        // Bytes 3..8, the colour map specification; its origin is ignored, since the map is read
        // whole and resolved by index below.
        int colourMapLength = BinaryPrimitives.ReadUInt16LittleEndian(data[5..]);
        int colourMapDepth = data[7];

        int width = BinaryPrimitives.ReadUInt16LittleEndian(data[12..]);
        int height = BinaryPrimitives.ReadUInt16LittleEndian(data[14..]);
        int pixelDepth = data[16];
        int descriptor = data[17];

        if (width <= 0 || height <= 0)
        {
            throw new TextureFormatException($"A TGA is {width}x{height}, which has no pixels.");
        }

        bool runLength = imageType is >= 9 and <= 11;
        // Types 9 to 11 are the run-length forms of 1 to 3, so subtracting 8 gives the base kind.
        int kind = runLength ? imageType - 8 : imageType;
        if (kind is not (1 or 2 or 3))
        {
            throw new TextureFormatException($"A TGA of image type {imageType} is not one this reader handles.");
        }

        int paletteOffset = HeaderSize + idLength;
        Bgra32[]? palette = null;
        // Any file with a colour map has it read and skipped, even a true-colour one that never
        // uses it.
        if (colourMapKind == 1)
        {
            // Entry size rounds up to whole bytes, e.g. a 15-bit map takes 2 bytes per entry.
            int entrySize = (colourMapDepth + 7) / 8;
            int paletteLength = colourMapLength * entrySize;
            if (paletteOffset + paletteLength > data.Length)
            {
                throw new TextureFormatException(
                    $"A TGA declares a {colourMapLength}-entry colour map that does not fit its {data.Length} bytes.");
            }

            palette = ReadPalette(data.Slice(paletteOffset, paletteLength), colourMapLength, entrySize);
            if (colourMapDepth == 15)
            {
                MakeOpaque(palette);
            }

            paletteOffset += paletteLength;
        }
        else if (kind == 1)
        {
            throw new TextureFormatException("A colour-mapped TGA carries no colour map.");
        }

        int bytesPerPixel = (pixelDepth + 7) / 8;
        // Colour-mapped pixels must be 8-bit indices; other kinds accept 1 to 4 bytes per pixel.
        if (kind == 1
            ? pixelDepth is not 8
            : bytesPerPixel is not (1 or 2 or 3 or 4))
        {
            throw new TextureFormatException(
                $"A TGA of {pixelDepth} bits per pixel is not one this reader handles.");
        }

        // Pixels are decoded in file order; the flip below turns them top-down only after
        // decoding.
        var pixels = new Bgra32[width * height];
        ReadOnlySpan<byte> body = data[paletteOffset..];

        if (runLength)
        {
            DecodeRunLength(body, pixels, bytesPerPixel, kind, palette);
        }
        else
        {
            DecodeRaw(body, pixels, bytesPerPixel, kind, palette);
        }

        if (pixelDepth == 15)
        {
            MakeOpaque(pixels);
        }

        // Bit 5 of the descriptor is set when the file already begins at the top: the exception,
        // not the rule.
        if ((descriptor & 0x20) == 0)
        {
            FlipVertically(pixels, width, height);
        }

        return new TextureImage(width, height, 1, pixels, [0]);
    }

    /// <summary>
    /// True when <paramref name="data"/> has a plausible TGA header. TGA has no signature, so this
    /// checks the header's type, depth and dimensions.
    /// </summary>
    public static bool IsTga(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize)
        {
            return false;
        }

        int colourMapKind = data[1];
        int imageType = data[2];
        int pixelDepth = data[16];

        // Only types and depths that Read handles pass; the header sizes and data length are not
        // checked against each other here.
        bool typeOk = colourMapKind is 0 or 1
            && (imageType is 1 or 2 or 3 || imageType is >= 9 and <= 11);
        bool depthOk = pixelDepth is 8 or 15 or 16 or 24 or 32;

        return typeOk
            && depthOk
            && BinaryPrimitives.ReadUInt16LittleEndian(data[12..]) > 0
            && BinaryPrimitives.ReadUInt16LittleEndian(data[14..]) > 0;
    }

    private static Bgra32[] ReadPalette(ReadOnlySpan<byte> data, int count, int entrySize)
    {
        var palette = new Bgra32[count];
        for (int i = 0; i < count; i++)
        {
            // Palette entries are decoded as true-colour, so a 2-byte entry is unpacked as 5-5-5
            // plus an alpha bit.
            palette[i] = ToPixel(data.Slice(i * entrySize, entrySize), entrySize, kind: 2, palette: default);
        }

        return palette;
    }

    private static void DecodeRaw(
        ReadOnlySpan<byte> body,
        Span<Bgra32> pixels,
        int bytesPerPixel,
        int kind,
        ReadOnlySpan<Bgra32> palette)
    {
        // Worked out in long so a 65535x65535 image at four bytes per pixel does not overflow
        // before the length check.
        long needed = (long)pixels.Length * bytesPerPixel;
        if (needed > body.Length)
        {
            throw new TextureFormatException(
                $"A TGA needs {needed} bytes of pixels but only {body.Length} remain.");
        }

        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = ToPixel(body.Slice(i * bytesPerPixel, bytesPerPixel), bytesPerPixel, kind, palette);
        }
    }

    private static void DecodeRunLength(
        ReadOnlySpan<byte> body,
        Span<Bgra32> pixels,
        int bytesPerPixel,
        int kind,
        ReadOnlySpan<Bgra32> palette)
    {
        int at = 0;
        int cursor = 0;
        while (at < pixels.Length)
        {
            if (cursor >= body.Length)
            {
                throw new TextureFormatException(
                    $"A run-length TGA ran out after {at} of {pixels.Length} pixels.");
            }

            byte header = body[cursor++];
            // The low seven bits hold the count minus one, so a packet covers 1 to 128 pixels.
            int count = (header & 0b0111_1111) + 1;
            // Packets must not cross the end of the image, though they may cross row ends.
            if (at + count > pixels.Length)
            {
                throw new TextureFormatException("A run-length TGA declares a packet running past its last pixel.");
            }

            // High bit set: a single value repeated count times; clear: count literal values
            // follow.
            if ((header & 0b1000_0000) != 0)
            {
                if (cursor + bytesPerPixel > body.Length)
                {
                    throw new TextureFormatException("A run-length TGA ended inside a run packet.");
                }

                Bgra32 value = ToPixel(body.Slice(cursor, bytesPerPixel), bytesPerPixel, kind, palette);
                cursor += bytesPerPixel;
                pixels.Slice(at, count).Fill(value);
            }
            else
            {
                if (cursor + count * bytesPerPixel > body.Length)
                {
                    throw new TextureFormatException("A run-length TGA ended inside a literal packet.");
                }

                for (int i = 0; i < count; i++)
                {
                    pixels[at + i] = ToPixel(body.Slice(cursor + i * bytesPerPixel, bytesPerPixel), bytesPerPixel, kind, palette);
                }

                cursor += count * bytesPerPixel;
            }

            at += count;
        }
    }

    private static Bgra32 ToPixel(ReadOnlySpan<byte> source, int bytesPerPixel, int kind, ReadOnlySpan<Bgra32> palette)
    {
        switch (kind)
        {
            case 1:
                // A colour-mapped image may not name an entry the map does not have; such pixels
                // are left transparent rather than read past the map's end.
                int index = source[0];
                return index < palette.Length ? palette[index] : default;

            case 3:
                byte grey = source[0];
                return new Bgra32(grey, grey, grey, 255);
        }

        switch (bytesPerPixel)
        {
            case 2:
                return FromPacked(BinaryPrimitives.ReadUInt16LittleEndian(source));
            case 3:
                return new Bgra32(source[0], source[1], source[2], 255);
            case 4:
                return new Bgra32(source[0], source[1], source[2], source[3]);
            default:
                // Only reached for 1-byte true-colour pixels, which are read as grey.
                return new Bgra32(source[0], source[0], source[0], 255);
        }
    }

    /// <summary>
    /// A 16-bit TGA pixel: 5 bits each of blue, green and red, each widened exactly to 8 bits,
    /// then an alpha bit.
    /// </summary>
    private static Bgra32 FromPacked(ushort value) => new(
        (byte)((value & 0b11111) * 255 / 31),
        (byte)(((value >> 5) & 0b11111) * 255 / 31),
        (byte)(((value >> 10) & 0b11111) * 255 / 31),
        (value & 0b1_00000_00000_00000) != 0 ? (byte)255 : (byte)0);

    /// <summary>A 15-bit colour has no alpha bit: its top bit is unused, so it is opaque.</summary>
    private static void MakeOpaque(Span<Bgra32> pixels)
    {
        foreach (ref Bgra32 pixel in pixels)
        {
            pixel = new Bgra32(pixel.B, pixel.G, pixel.R, 255);
        }
    }

    private static void FlipVertically(Span<Bgra32> pixels, int width, int height)
    {
        var row = new Bgra32[width];
        // With an odd height the middle row stays where it is.
        for (int y = 0; y < height / 2; y++)
        {
            Span<Bgra32> top = pixels.Slice(y * width, width);
            Span<Bgra32> bottom = pixels.Slice((height - 1 - y) * width, width);

            top.CopyTo(row);
            bottom.CopyTo(top);
            row.AsSpan().CopyTo(bottom);
        }
    }
}
