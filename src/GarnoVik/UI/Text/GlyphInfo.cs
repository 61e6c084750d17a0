namespace GarnoVik.UI.Text;

using GarnoVik.UI.Layout;

/// <summary>
/// Metrics and atlas placement for one rasterised glyph, in pixels at the font pixel
/// height passed to the atlas builder. A space has an advance but no bitmap.
/// </summary>
public readonly record struct GlyphInfo(
    int Codepoint,
    int AtlasX,
    int AtlasY,
    int Width,
    int Height,
    float OffsetX,
    float OffsetY,
    float Advance)
{
    /// <summary>True when the glyph has an atlas bitmap to draw; false for blanks.</summary>
    public bool HasBitmap => Width > 0 && Height > 0;

    /// <summary>
    /// This glyph's bounds as normalised texture coordinates within an atlas of the given
    /// size: x/y is the origin and width/height the span, each divided by the atlas dimensions.
    /// </summary>
    public UiRect SourceRect(int atlasWidth, int atlasHeight) => new(
        (float)AtlasX / atlasWidth,
        (float)AtlasY / atlasHeight,
        (float)Width / atlasWidth,
        (float)Height / atlasHeight);
}
