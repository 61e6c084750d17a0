/*
 * Turns an unpacked bitmap font into one BGRA atlas texture plus one sprite frame per glyph. Load
 * checks the header and glyph table bounds, reads each 20-byte record through ReadGlyph and checks
 * it with ValidateGlyph, then sizes a power-of-two atlas from the largest glyph. Each glyph is
 * decoded with TextureDecoder and copied into its own grid cell. Its frame records size, offsets,
 * advance and normalized texture coordinates. Malformed input raises TextureFormatException.
 */
using System.Buffers.Binary;
using FentaTec.Core.Graphics;
using FentaTec.Formats.Textures;

namespace FentaTec.Formats.Sprites;

/// <summary>
/// Reads an unpacked bitmap font and decodes all glyphs into one BGRA atlas.
/// </summary>
internal static class UnpackedFontLoader
{
    private const int HeaderSize = 0x24;
    private const int CharacterCount = 256;
    /// <summary>
    /// The glyph table starts after the 36-byte header and the 256-byte character map, at byte 292.
    /// </summary>
    private const int TableOffset = HeaderSize + CharacterCount;
    private const int RecordSize = 0x14;
    private const int MaxAtlasSize = 4096;

    internal static SpriteAsset Load(ReadOnlySpan<byte> data, string name)
    {
        if (data.Length < TableOffset)
        {
            throw new TextureFormatException($"Unpacked font '{name}' has a truncated header or character map.");
        }

        uint lastCharacter = BinaryPrimitives.ReadUInt32LittleEndian(data[16..]);
        uint pixelBase = BinaryPrimitives.ReadUInt32LittleEndian(data[RecordSize..]);
        // The table spans records 0 through lastCharacter. For lastCharacter 95 it ends at 292 +
        // 96 * 20 = 2212, which must not pass the pixel base, and the pixel base must not pass the
        // end of the data, so every record slice below stays in bounds.
        long tableEnd = TableOffset + (lastCharacter + 1L) * RecordSize;
        if (lastCharacter > byte.MaxValue || lastCharacter == 0 ||
            tableEnd > pixelBase || pixelBase > data.Length)
        {
            throw new TextureFormatException($"Unpacked font '{name}' has an invalid glyph table or pixel offset.");
        }

        var glyphs = new Glyph[(int)lastCharacter];
        // Starting at 1 keeps the cell size positive even when every glyph is empty.
        var maxWidth = 1;
        var maxHeight = 1;
        for (var index = 0; index < glyphs.Length; index++)
        {
            // Record zero is skipped: glyph index i reads record i + 1.
            ReadOnlySpan<byte> record = data.Slice(TableOffset + (index + 1) * RecordSize, RecordSize);
            Glyph glyph = ReadGlyph(record);
            ValidateGlyph(glyph, pixelBase, data.Length, name);
            glyphs[index] = glyph;
            if (glyph.Width > 0 && glyph.Height > 0)
            {
                maxWidth = Math.Max(maxWidth, glyph.Width);
                maxHeight = Math.Max(maxHeight, glyph.Height);
            }
        }

        // Each cell adds a one-pixel border on every side, so glyphs start at +1 and never touch
        // their neighbours.
        var cellWidth = maxWidth + 2;
        var cellHeight = maxHeight + 2;
        var atlasWidth = 1;
        // The width doubles until a square atlas of that width holds one cell per glyph: 16x20
        // cells for 95 glyphs reach 256, giving 16 columns by 12 rows = 192 cells.
        while ((atlasWidth / cellWidth) * (atlasWidth / cellHeight) < glyphs.Length)
        {
            if (atlasWidth >= MaxAtlasSize)
            {
                throw new TextureFormatException($"Unpacked font '{name}' exceeds the {MaxAtlasSize}-pixel atlas limit.");
            }

            atlasWidth *= 2;
        }

        var columns = atlasWidth / cellWidth;
        // The height only needs the rows in use: 6 rows of 20 pixels = 120, rounded up to 128.
        var rows = (glyphs.Length + columns - 1) / columns;
        var atlasHeight = 1;
        while (atlasHeight < rows * cellHeight)
        {
            atlasHeight *= 2;
        }

        var atlas = new Bgra32[atlasWidth * atlasHeight];
        var frames = new SpriteFrame[glyphs.Length];
        for (var index = 0; index < glyphs.Length; index++)
        {
            Glyph glyph = glyphs[index];
            var x = (index % columns) * cellWidth + 1;
            var y = (index / columns) * cellHeight + 1;
            if (glyph.Width > 0 && glyph.Height > 0)
            {
                // Validation has already proved that this offset, and pitch times height after it,
                // lie inside the data.
                ReadOnlySpan<byte> source = data[(int)(pixelBase + glyph.PixelOffset)..];
                var descriptor = TextureDescriptor.Create(
                    glyph.Format,
                    glyph.Width,
                    glyph.Height,
                    glyph.Pitch);
                ReadOnlySpan<Bgra32> pixels = TextureDecoder.Decode(descriptor, source).Pixels;
                for (var row = 0; row < glyph.Height; row++)
                {
                    // Decoded pixels are packed at the glyph width per row, whatever the source
                    // pitch.
                    ReadOnlySpan<Bgra32> sourceRow = pixels.Slice(row * glyph.Width, glyph.Width);
                    sourceRow.CopyTo(atlas.AsSpan((y + row) * atlasWidth + x));
                }
            }

            // Empty glyphs still take a cell and get a zero-size frame, so frame indices stay
            // aligned with glyph indices.
            frames[index] = new SpriteFrame(
                0,
                glyph.Width,
                glyph.Height,
                glyph.OffsetX,
                glyph.OffsetY,
                glyph.Advance,
                0,
                (float)x / atlasWidth,
                (float)y / atlasHeight,
                (float)(x + glyph.Width) / atlasWidth,
                (float)(y + glyph.Height) / atlasHeight);
        }

        var texture = TextureImage.FromPixels(atlasWidth, atlasHeight, atlas);
        // The header words at offsets 28, 30 and 26 and a copy of the 256-byte character map pass
        // to the asset unchanged.
        return new SpriteAsset(
            name,
            SpriteKind.Font,
            [texture],
            frames,
            BinaryPrimitives.ReadUInt16LittleEndian(data[28..]),
            BinaryPrimitives.ReadUInt16LittleEndian(data[30..]),
            BinaryPrimitives.ReadUInt16LittleEndian(data[26..]),
            0,
            null,
            data.Slice(HeaderSize, CharacterCount).ToArray());
    }

    /// <summary>
    /// Record layout: pixel offset at 0, format at 4, 16-bit pitch, width and height at 8, 10 and
    /// 12, signed offsets at 14 and 16, advance at 18.
    /// </summary>
    private static Glyph ReadGlyph(ReadOnlySpan<byte> record)
        => new(
            BinaryPrimitives.ReadUInt32LittleEndian(record),
            BinaryPrimitives.ReadUInt32LittleEndian(record[4..]),
            BinaryPrimitives.ReadUInt16LittleEndian(record[8..]),
            BinaryPrimitives.ReadUInt16LittleEndian(record[10..]),
            BinaryPrimitives.ReadUInt16LittleEndian(record[12..]),
            BinaryPrimitives.ReadInt16LittleEndian(record[14..]),
            BinaryPrimitives.ReadInt16LittleEndian(record[16..]),
            BinaryPrimitives.ReadUInt16LittleEndian(record[18..]));

    private static void ValidateGlyph(Glyph glyph, uint pixelBase, int length, string name)
    {
        // This check runs before the zero-size return, so even empty glyphs must point inside the
        // data. Long arithmetic keeps the sum from wrapping.
        var pixelStart = pixelBase + (long)glyph.PixelOffset;
        if (pixelStart > length)
        {
            throw new TextureFormatException($"Unpacked font '{name}' has a glyph pixel offset outside its payload.");
        }

        if (glyph.Width == 0 || glyph.Height == 0)
        {
            return;
        }

        if (glyph.Format is not (3 or 4))
        {
            throw new TextureFormatException($"Unpacked font '{name}' has unsupported glyph format {glyph.Format}.");
        }

        // The 4094 limit lets a glyph plus its two border pixels fit within the 4096 atlas. The
        // pitch must cover four bytes per pixel.
        if (glyph.Width > (1 << 12) - 2 || glyph.Height > (1 << 12) - 2 ||
            glyph.Pitch < glyph.Width * sizeof(uint) ||
            pixelStart + (long)glyph.Pitch * glyph.Height > length)
        {
            throw new TextureFormatException($"Unpacked font '{name}' has invalid glyph dimensions, stride or pixel data.");
        }
    }

    /// <summary>
    /// PixelOffset is relative to the pixel base read from the header.
    /// </summary>
    private readonly record struct Glyph(
        uint PixelOffset,
        uint Format,
        int Pitch,
        int Width,
        int Height,
        int OffsetX,
        int OffsetY,
        int Advance);
}
