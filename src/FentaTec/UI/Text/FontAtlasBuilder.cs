using StbTrueTypeSharp;

namespace FentaTec.UI.Text;

/// <summary>
/// Rasterizes a run of glyphs from a TrueType font into a
/// <see cref="FontAtlasData"/>, once, at load — the packing is a
/// one-pass shelf pack via <see cref="ShelfPacker"/>, deterministic and
/// order-fixed so repeated builds from the same inputs produce an
/// identical atlas.
/// </summary>
/// <remarks>
/// <para>
/// The font bytes arrive already read; the atlas's on-disk cache lives
/// in a separate class (<see cref="FontAtlasCache"/>).
/// </para>
/// <para>
/// Rasterization detail: each glyph is drawn at the atlas font's
/// <c>pixelHeight</c>; the scale factor is `stbtt_ScaleForPixelHeight`
/// (which maps the font's full ascent-to-descent span onto
/// <c>pixelHeight</c>). Ascent, descent and line gap come from the same
/// scale applied to `stbtt_GetFontVMetrics`.
/// </para>
/// </remarks>
public static class FontAtlasBuilder
{
    /// <summary>
    /// Codepoints 32–126 inclusive — the printable US-ASCII range.
    /// 95 entries, deterministic order.
    /// </summary>
    public static IReadOnlyList<int> AsciiPrintable { get; } = BuildAsciiRange();

    /// <summary>
    /// ASCII range (32–126) plus the Latin-1 supplement (160–255) plus
    /// ten typographic punctuation marks from 0x2000–0x206F (en/em dash,
    /// smart quotes, bullet, ellipsis, single guillemets).
    /// 201 entries, deterministic order.
    /// </summary>
    public static IReadOnlyList<int> Extended { get; } = BuildExtendedRange();

    /// <summary>
    /// Builds an atlas from the supplied TrueType bytes. Glyphs are
    /// rasterized in the order they appear in <paramref name="codepoints"/>,
    /// shelf-packed left-to-right top-to-bottom, into a single
    /// <paramref name="atlasWidth"/>-wide row buffer whose height is
    /// determined by the pack.
    /// </summary>
    /// <param name="fontData">
    /// Raw TrueType / OpenType bytes. The caller is responsible for
    /// reading the file. The font is read at offset 0.
    /// </param>
    /// <param name="pixelHeight">
    /// Glyph rasterization height in pixels. Must be &gt; 0. Drives
    /// the output's <see cref="FontAtlasData.BasePixelHeight"/>.
    /// </param>
    /// <param name="kind">
    /// Rasterization mode. <see cref="FontAtlasKind.Coverage"/> uses
    /// `stbtt_GetGlyphBitmap`; <see cref="FontAtlasKind.SignedDistanceField"/>
    /// uses `stbtt_GetGlyphSDF` and writes a distance field with the
    /// requested pad/onEdge.
    /// </param>
    /// <param name="codepoints">
    /// Codepoints to rasterize. Order drives pack order and therefore
    /// the deterministic shape of the atlas — same input, byte-for-byte
    /// stable atlas. Defaults to <see cref="AsciiPrintable"/>.
    /// </param>
    /// <param name="atlasWidth">
    /// Maximum row width in pixels. Must be &gt; 0. <c>512</c> is a
    /// sensible default for desktop; mobile usually wants 512 or
    /// smaller to stay under a typical 1024×1024 texture-size limit.
    /// </param>
    /// <param name="sdfPadding">
    /// For <see cref="FontAtlasKind.SignedDistanceField"/>: pad pixels
    /// around each glyph bitmap before measuring the edge distance.
    /// Default 4. Ignored for Coverage.
    /// </param>
    /// <param name="sdfOnEdge">
    /// For SDF: threshold value considered the glyph edge. Default
    /// 128 ⇒ exactly half the byte range. Ignored for Coverage.
    /// </param>
    /// <returns>The freshly packed <see cref="FontAtlasData"/>.</returns>
    /// <exception cref="ArgumentException">
    /// <paramref name="fontData"/> is not a valid TrueType / OpenType
    /// blob (e.g. a PostScript Type 1 font or a corrupt buffer).
    /// </exception>
    public static unsafe FontAtlasData Build(
        byte[] fontData,
        float pixelHeight,
        FontAtlasKind kind = FontAtlasKind.Coverage,
        IReadOnlyList<int>? codepoints = null,
        int atlasWidth = 512,
        int sdfPadding = 4,
        byte sdfOnEdge = 128)
    {
        // Null font bytes are rejected here, before the fixed block below, so the pinning never
        // sees a null array.
        ArgumentNullException.ThrowIfNull(fontData);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pixelHeight);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(atlasWidth);
        codepoints ??= AsciiPrintable;

        // Padding only applies to distance fields; a Coverage build forces it to 0 so the stored
        // atlas reports no shell.
        var pad = kind == FontAtlasKind.SignedDistanceField ? sdfPadding : 0;
        // Byte change per pixel of distance, e.g. onEdge 128 over pad 4 gives 32 per pixel. A zero
        // pad yields 0 instead of dividing by zero.
        var pixelDistScale = pad > 0 ? (float)sdfOnEdge / pad : 0f;

        var rasters = new List<RasterGlyph>(codepoints.Count);

        var fontInfo = new StbTrueType.stbtt_fontinfo();
        // The font buffer stays pinned for the whole build because the font info reads from this
        // pointer on every later call.
        fixed (byte* dataPtr = fontData)
        {
            // stb signals a parse failure with 0; it is turned into ArgumentException so callers
            // see a managed error.
            if (StbTrueType.stbtt_InitFont(fontInfo, dataPtr, 0) == 0)
                throw new ArgumentException(
                    "The font data could not be parsed as TrueType.",
                    nameof(fontData));

            // One scale drives every metric and bitmap below, so all of them share the
            // BasePixelHeight space.
            var scale = StbTrueType.stbtt_ScaleForPixelHeight(fontInfo, pixelHeight);

            int rawAscent, rawDescent, rawLineGap;
            StbTrueType.stbtt_GetFontVMetrics(fontInfo, &rawAscent, &rawDescent, &rawLineGap);
            // Raw vertical metrics are in font units; multiplying by scale converts them to pixels
            // at pixelHeight.
            var ascent = rawAscent * scale;
            var descent = -rawDescent * scale;            // stb returns descent negative; the dense vertical extent we want is positive
            var lineGap = rawLineGap * scale;
            // The font's EM square in pixels at this rasterization scale.
            var emHeight = scale / StbTrueType.stbtt_ScaleForMappingEmToPixels(fontInfo, 1f);

            // Iteration order is the pack order, so the same list always yields the same layout.
            foreach (var codepoint in codepoints)
            {
                // A codepoint the font lacks still gets an entry, using whatever glyph index stb
                // returns for it.
                var glyphIndex = StbTrueType.stbtt_FindGlyphIndex(fontInfo, codepoint);
                int advanceI32, leftSideBearing;
                StbTrueType.stbtt_GetGlyphHMetrics(fontInfo, glyphIndex, &advanceI32, &leftSideBearing);
                var advance = advanceI32 * scale;
                // SDF mode rasterizes a distance field scaled into
                // [0, 255]; coverage mode yields the plain alpha bitmap.
                int w = 0, h = 0, xoff = 0, yoff = 0;
                // Both stb calls allocate native memory that is freed just below, only after the
                // bytes have been copied out.
                byte* raw = kind == FontAtlasKind.SignedDistanceField
                    ? StbTrueType.stbtt_GetGlyphSDF(fontInfo, scale, glyphIndex, pad, sdfOnEdge, pixelDistScale,
                        &w, &h, &xoff, &yoff)
                    : StbTrueType.stbtt_GetGlyphBitmap(fontInfo, scale, scale, glyphIndex,
                        &w, &h, &xoff, &yoff);

                byte[] bitmap;
                // A glyph with no ink comes back null or zero-sized; it must skip the copy and the
                // free.
                if (raw != null && w > 0 && h > 0)
                {
                    // The copy has to happen before the free, since the span points into native
                    // memory.
                    bitmap = new Span<byte>(raw, w * h).ToArray();
                    // Each buffer is released with the matching free call for the function that
                    // allocated it.
                    if (kind == FontAtlasKind.SignedDistanceField)
                        StbTrueType.stbtt_FreeSDF(raw, null);
                    else
                        StbTrueType.stbtt_FreeBitmap(raw, null);
                }
                else
                {
                    // Space and other blank glyphs come back as null +
                    // 0×0; treat as an "advance-only" glyph.
                    bitmap = [];
                    // Both sizes are reset to 0 so the packer and HasBitmap treat the glyph as
                    // advance-only.
                    w = h = 0;
                }

                rasters.Add(new RasterGlyph(codepoint, w, h, xoff, yoff, advance, bitmap));
            }

            // Shelf pack. Glyph list order is deterministic so the
            // resulting placements are stable across runs.
            var sizes = new (int w, int h)[rasters.Count];
            for (var i = 0; i < rasters.Count; i++)
                sizes[i] = (rasters[i].Width, rasters[i].Height);

            // A padding of 1 keeps a pixel gap between cells, so texture filtering does not bleed
            // neighbouring glyphs into each other.
            var packed = ShelfPacker.Pack(sizes, atlasWidth, padding: 1);

            var atlasHeight = packed.Height;
            // The buffer is sized from the packed height, so every placement that was packed fits
            // inside it.
            var pixels = new byte[atlasWidth * atlasHeight];
            var glyphs = new GlyphInfo[rasters.Count];
            for (var i = 0; i < rasters.Count; i++)
            {
                var raster = rasters[i];
                var placement = packed.Placements[i];

                // Blit the per-glyph bitmap into its packed cell.
                if (raster.Width > 0 && raster.Height > 0)
                {
                    for (var row = 0; row < raster.Height; row++)
                    {
                        var src = row * raster.Width;
                        // Each row lands at the placement offset on an atlasWidth stride, matching
                        // the row-major layout of FontAtlasData.
                        var dst = (placement.Y + row) * atlasWidth + placement.X;
                        Array.Copy(raster.Bitmap, src, pixels, dst, raster.Width);
                    }
                }

                // Blank glyphs report atlas position 0,0, because their placement has no pixels
                // behind it.
                glyphs[i] = new GlyphInfo(
                    Codepoint: raster.Codepoint,
                    AtlasX: raster.Width > 0 ? placement.X : 0,
                    AtlasY: raster.Height > 0 ? placement.Y : 0,
                    Width: raster.Width,
                    Height: raster.Height,
                    OffsetX: raster.OffsetX,
                    OffsetY: raster.OffsetY,
                    Advance: raster.Advance);
            }

            // Kind, padding and scale are stored so a renderer can decode the distance field
            // without knowing the build arguments.
            return new FontAtlasData(
                kind: kind,
                width: atlasWidth,
                height: atlasHeight,
                pixels: pixels,
                basePixelHeight: pixelHeight,
                ascent: ascent,
                descent: descent,
                lineGap: lineGap,
                glyphs: glyphs,
                sdfPadding: pad,
                sdfOnEdge: sdfOnEdge,
                sdfPixelDistScale: pixelDistScale,
                emHeight: emHeight);
        }
    }

    private static int[] BuildAsciiRange()
    {
        var set = new int[95];
        // Entry i holds codepoint 32 + i, so the last of the 95 entries is 126.
        for (var i = 0; i < set.Length; i++) set[i] = 32 + i;
        return set;
    }

    private static int[] BuildExtendedRange()
    {
        // Latin-1 supplement: 160-255 inclusive (96 entries — printable
        // accented letters, currency, punctuation). Then typographic
        // punctuation in 0x2013..0x203A (dashes, quotes, bullet,
        // ellipsis, guillemets). Order is fixed so the pack is
        // deterministic; sorted would shift the layout — don't sort.
        var list = new List<int>(199);
        // Total entry count is 95 + 96 + 10 = 201.
        for (var i = 32; i <= 126; i++) list.Add(i);                 // ASCII printable (also in AsciiPrintable)
        for (var i = 160; i <= 255; i++) list.Add(i);                // Latin-1 supplement
        list.AddRange(new[]
        {
            0x2013, 0x2014, 0x2018, 0x2019, 0x201C, 0x201D,          // – — ' ' " "
            0x2022, 0x2026, 0x2039, 0x203A,                          // • … ‹ ›
        });
        return list.ToArray();
    }

    /// <summary>
    /// Per-glyph staging record between rasterization and the pack
    /// pass. Carries the bitmap dimensions, the offsets returned by
    /// <c>stbtt_GetGlyphBitmap</c>, and the (scaled, not yet packed)
    /// advance. After packing, these are combined with the
    /// placement → into a public <see cref="GlyphInfo"/>.
    /// </summary>
    private readonly record struct RasterGlyph(
        int Codepoint,
        int Width,
        int Height,
        int OffsetX,
        int OffsetY,
        float Advance,
        byte[] Bitmap);
}
