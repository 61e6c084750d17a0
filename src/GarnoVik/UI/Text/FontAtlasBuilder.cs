/*
 * Turns a TrueType font into one 8-bit atlas. Each requested codepoint is rasterised with
 * StbTrueType, as coverage or as a signed distance field depending on kind, and copied into a
 * managed array. The glyph sizes then go to ShelfPacker, and its positions drive a row-by-row copy
 * into a single pixel buffer. The result pairs those pixels with the scaled vertical metrics and
 * one GlyphInfo per codepoint, in codepoint-list order. All native calls stay inside the fixed
 * block because the font info keeps reading the pinned font bytes.
 */
namespace GarnoVik.UI.Text;

using System;
using System.Collections.Generic;
using StbTrueTypeSharp;

/// <summary>
/// Rasterises a TrueType font into a <see cref="FontAtlasData"/>. Glyphs are packed into a
/// single 8-bit atlas.
/// </summary>
public static class FontAtlasBuilder
{
    /// <summary>The 95 printable ASCII codepoints, space through tilde.</summary>
    public static IReadOnlyList<int> AsciiPrintable { get; } = BuildAsciiRange();

    /// <summary>ASCII plus the Latin-1 supplement range and common punctuation.</summary>
    public static IReadOnlyList<int> Extended { get; } = BuildExtendedRange();

    /// <summary>
    /// Builds the atlas. <paramref name="codepoints"/> defaults to <see cref="AsciiPrintable"/>.
    /// <paramref name="atlasWidth"/> is fixed by the caller and the height grows to fit.
    /// </summary>
    public static unsafe FontAtlasData Build(
        byte[] fontData,
        float pixelHeight,
        FontAtlasKind kind = FontAtlasKind.Coverage,
        IReadOnlyList<int>? codepoints = null,
        int atlasWidth = 512,
        int sdfPadding = 4,
        byte sdfOnEdge = 128)
    {
        ArgumentNullException.ThrowIfNull(fontData);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pixelHeight);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(atlasWidth);
        codepoints ??= AsciiPrintable;

        // Padding applies only to SDF atlases, and coverage gets 0 here, which also makes the
        // distance scale 0. With the defaults, 128 / 4 = 32 byte units per pixel, so a point 4
        // pixels from the outline lies 128 away from the on-edge value.
        int padding = kind == FontAtlasKind.SignedDistanceField ? sdfPadding : 0;
        float pixelDistScale = padding > 0 ? sdfOnEdge / (float)padding : 0f;

        // 1. Rasterise every glyph into a managed copy, freeing each native bitmap straight away.
        var rasterised = new List<RasterGlyph>(codepoints.Count);

        var info = new StbTrueType.stbtt_fontinfo();
        fixed (byte* fontPtr = fontData)
        {
            // stb_truetype returns 0 when the data can't be parsed; offset 0 selects the first
            // font in the data.
            if (StbTrueType.stbtt_InitFont(info, fontPtr, 0) == 0)
                throw new ArgumentException("The font data could not be parsed as TrueType.", nameof(fontData));

            // Font units to pixels, chosen so ascent minus descent spans pixelHeight.
            float scale = StbTrueType.stbtt_ScaleForPixelHeight(info, pixelHeight);

            int ascent, descent, lineGap;
            StbTrueType.stbtt_GetFontVMetrics(info, &ascent, &descent, &lineGap);
            float pixelAscent = ascent * scale;
            // Descent is negative in font units; negating gives the positive below-baseline
            // distance FontAtlasData documents.
            float pixelDescent = -descent * scale;
            float pixelLineGap = lineGap * scale;

            foreach (int codepoint in codepoints)
            {
                // A codepoint the font lacks yields glyph index 0, the missing-glyph shape, and
                // still gets an entry.
                int glyph = StbTrueType.stbtt_FindGlyphIndex(info, codepoint);

                int advance, lsb;
                StbTrueType.stbtt_GetGlyphHMetrics(info, glyph, &advance, &lsb);
                float pixelAdvance = advance * scale;

                int width = 0, height = 0, offsetX = 0, offsetY = 0;
                byte* rawBitmap = kind == FontAtlasKind.SignedDistanceField
                    ? StbTrueType.stbtt_GetGlyphSDF(info, scale, glyph, padding, sdfOnEdge, pixelDistScale,
                        &width, &height, &offsetX, &offsetY)
                    : StbTrueType.stbtt_GetGlyphBitmap(info, scale, scale, glyph,
                        &width, &height, &offsetX, &offsetY);

                byte[] bitmap = Array.Empty<byte>();
                // Blank glyphs come back null or zero-sized. Otherwise the native buffer is copied
                // before release, and each buffer is freed by the function that matches the one
                // that allocated it.
                if (rawBitmap != null && width > 0 && height > 0)
                {
                    bitmap = new Span<byte>(rawBitmap, width * height).ToArray();
                    if (kind == FontAtlasKind.SignedDistanceField)
                        StbTrueType.stbtt_FreeSDF(rawBitmap, null);
                    else
                        StbTrueType.stbtt_FreeBitmap(rawBitmap, null);
                }
                else
                {
                    // Zeroing the size marks the glyph as blank for packing and blitting. Its
                    // offsets and advance are kept, so a space still moves the pen.
                    width = height = 0; // whitespace and friends rasterise to nothing
                }

                rasterised.Add(new RasterGlyph(codepoint, width, height, offsetX, offsetY, pixelAdvance, bitmap));
            }

            // 2. Pack and blit.
            var placements = new (int w, int h)[rasterised.Count];
            for (int i = 0; i < rasterised.Count; i++)
                placements[i] = (rasterised[i].Width, rasterised[i].Height);

            // packed.Placements[i] is read for rasterised[i] below, so the result must follow
            // input order. The packer's Height becomes the atlas height.
            ShelfPacker.Result packed = ShelfPacker.Pack(placements, atlasWidth, padding: 1);
            int atlasHeight = packed.Height;
            // A new array is zero-filled, so texels that no glyph covers read as 0.
            byte[] pixels = new byte[atlasWidth * atlasHeight];
            var glyphs = new GlyphInfo[rasterised.Count];

            for (int i = 0; i < rasterised.Count; i++)
            {
                RasterGlyph raster = rasterised[i];
                ShelfPacker.Placement place = packed.Placements[i];

                if (raster.Width > 0 && raster.Height > 0)
                {
                    for (int row = 0; row < raster.Height; row++)
                    {
                        int src = row * raster.Width;
                        // Example: a glyph placed at (10, 20) with width 7 on a 512-wide atlas
                        // sends its row 2 to index 22 * 512 + 10 = 11274.
                        int dst = (place.Y + row) * atlasWidth + place.X;
                        Array.Copy(raster.Bitmap, src, pixels, dst, raster.Width);
                    }
                }

                // Blank glyphs report atlas position (0, 0) instead of whatever the packer gave a
                // zero-sized box.
                glyphs[i] = new GlyphInfo(
                    Codepoint: raster.Codepoint,
                    AtlasX: raster.Width > 0 ? place.X : 0,
                    AtlasY: raster.Height > 0 ? place.Y : 0,
                    Width: raster.Width,
                    Height: raster.Height,
                    OffsetX: raster.OffsetX,
                    OffsetY: raster.OffsetY,
                    Advance: raster.Advance);
            }

            return new FontAtlasData(
                kind, atlasWidth, atlasHeight, pixels, pixelHeight,
                pixelAscent, pixelDescent, pixelLineGap, glyphs,
                padding, sdfOnEdge, pixelDistScale);
        }
    }

    // =================================================================================
    //  Builtin ranges
    // =================================================================================

    private static int[] BuildAsciiRange()
    {
        // 0x20 through 0x7E gives 95 entries.
        var range = new int[95];
        for (int i = 0; i < range.Length; i++) range[i] = 0x20 + i;
        return range;
    }

    private static int[] BuildExtendedRange()
    {
        var range = new List<int>(199);
        // Printable ASCII, then the Latin-1 supplement 0xA0 through 0xFF, then the listed
        // punctuation. List order becomes glyph order and feeds the cache key.
        for (int i = 0x20; i < 0x7F; i++) range.Add(i);
        for (int i = 0xA0; i <= 0xFF; i++) range.Add(i);
        range.AddRange(new[]
        {
            0x2013, 0x2014,             // – —
            0x2018, 0x2019, 0x201C, 0x201D, // ‘ ’ “ ”
            0x2022, 0x2026,             // • …
            0x2039, 0x203A              // ‹ ›
        });
        return range.ToArray();
    }

    /// <summary>
    /// A glyph bitmap as handed out by the rasteriser, before packing. Managed-array backed
    /// so the raster list can outlive the native calls that produced it.
    /// </summary>
    private readonly record struct RasterGlyph(
        int Codepoint, int Width, int Height, int OffsetX, int OffsetY, float Advance, byte[] Bitmap);
}
