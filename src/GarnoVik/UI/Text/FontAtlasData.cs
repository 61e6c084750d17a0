namespace GarnoVik.UI.Text;

using System;
using System.Collections.Generic;
using GarnoVik.UI.Layout;

/// <summary>Whether an atlas stores glyph coverage or signed distance to the outline.</summary>
public enum FontAtlasKind
{
    /// <summary>8-bit anti-aliased coverage.</summary>
    Coverage,

    /// <summary>
    /// Signed distance field: the stored byte equals the on-edge value on the outline and ramps
    /// up/down a few pixels inside/outside.
    /// </summary>
    SignedDistanceField
}

/// <summary>
/// A rasterised glyph set packed into a single 8-bit atlas. One byte layout serves both
/// kinds; <see cref="Kind"/> says how the bytes are to be interpreted.
/// </summary>
public sealed class FontAtlasData
{
    public FontAtlasData(
        FontAtlasKind kind,
        int width,
        int height,
        byte[] pixels,
        float basePixelHeight,
        float ascent,
        float descent,
        float lineGap,
        IReadOnlyList<GlyphInfo> glyphs,
        int sdfPadding = 0,
        byte sdfOnEdge = 0,
        float sdfPixelDistScale = 0f)
    {
        // Every atlas goes through this constructor, whether freshly built or loaded from the
        // cache file.
        ArgumentNullException.ThrowIfNull(pixels);
        ArgumentNullException.ThrowIfNull(glyphs);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);

        // Holding Pixels to exactly width * height lets callers index y * Width + x for any texel
        // without bounds surprises. Kind and the SDF fields are not checked against each other.
        if (pixels.Length != width * height)
            throw new ArgumentException(
                $"Atlas pixels are {pixels.Length} bytes, expected {width}×{height} = {width * height}.",
                nameof(pixels));

        Kind = kind;
        Width = width;
        Height = height;
        // The array is stored as given, not copied, so the caller must not change it afterwards.
        Pixels = pixels;
        BasePixelHeight = basePixelHeight;
        Ascent = ascent;
        Descent = descent;
        LineGap = lineGap;
        // The glyph list is stored as given. Its order is the builder's codepoint order, which may
        // include duplicates. Nothing here indexes it by codepoint, so any lookup is up to the
        // caller.
        Glyphs = glyphs;
        SdfPadding = sdfPadding;
        SdfOnEdge = sdfOnEdge;
        // For a coverage atlas the three SDF values are zero: the builder passes padding 0, scale
        // 0f and the unused on-edge default.
        SdfPixelDistScale = sdfPixelDistScale;
    }

    public FontAtlasKind Kind { get; }

    /// <summary>Atlas width in texels. Fixed at build time.</summary>
    public int Width { get; }

    /// <summary>Atlas height in texels; grows with however many glyphs were packed.</summary>
    public int Height { get; }

    /// <summary>Row-major 8-bit texel data, <c>Width * Height</c> bytes, no padding between rows.</summary>
    public byte[] Pixels { get; }

    /// <summary>The pixel height the font was scaled to when this atlas was built.</summary>
    public float BasePixelHeight { get; }

    /// <summary>Distance above the baseline, in pixels, at <see cref="BasePixelHeight"/>.</summary>
    public float Ascent { get; }

    /// <summary>Distance below the baseline, in pixels at <see cref="BasePixelHeight"/> (positive value).</summary>
    public float Descent { get; }

    /// <summary>Recommended extra spacing between two lines, in pixels at <see cref="BasePixelHeight"/>.</summary>
    public float LineGap { get; }

    /// <summary>The line-to-line advance, <c>Ascent + Descent + LineGap</c>.</summary>
    public float LineHeight => Ascent + Descent + LineGap;

    public IReadOnlyList<GlyphInfo> Glyphs { get; }

    /// <summary>Configured SDF padding in pixels; zero for coverage atlases.</summary>
    public int SdfPadding { get; }

    /// <summary>Byte value of the outline itself in an SDF atlas; zero for coverage atlases.</summary>
    public byte SdfOnEdge { get; }

    /// <summary>
    /// Change in stored distance value per pixel of distance (on-edge value over padding); zero
    /// for coverage atlases.
    /// </summary>
    public float SdfPixelDistScale { get; }
}
