using FentaTec.UI.Layout;

namespace FentaTec.UI.Text;

/// <summary>
/// Metrics and atlas position for one rasterized glyph. Produced by
/// <see cref="FontAtlasBuilder.Build"/> and consumed by renderers
/// when drawing a string.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="OffsetX"/> / <see cref="OffsetY"/> / <see cref="Width"/> /
/// <see cref="Height"/> / <see cref="Advance"/> are all in
/// <see cref="FontAtlasData.BasePixelHeight"/> (rasterization) pixels.
/// A renderer scales them by its draw scale when drawing below or above
/// that.
/// </para>
/// <para>
/// Convert <see cref="AtlasX"/>/<see cref="AtlasY"/>/<see cref="Width"/>/<see cref="Height"/>
/// to a <see cref="UiRect"/> in UV space with
/// <see cref="SourceRect(int, int)"/> before emitting a textured quad.
/// </para>
/// </remarks>
/// <param name="Codepoint">Unicode codepoint this glyph was rasterized from.</param>
/// <param name="AtlasX">Left edge of the glyph's bounding box inside the packed atlas (pixels).</param>
/// <param name="AtlasY">Top edge of the glyph's bounding box inside the packed atlas (pixels).</param>
/// <param name="Width">Glyph bitmap width in pixels.</param>
/// <param name="Height">Glyph bitmap height in pixels.</param>
/// <param name="OffsetX">Horizontal offset from the pen position to the left edge of the bitmap.</param>
/// <param name="OffsetY">Vertical offset from the baseline to the top edge of the bitmap.</param>
/// <param name="Advance">
/// Horizontal advance to apply after this glyph, at
/// <see cref="FontAtlasData.BasePixelHeight"/>.
/// </param>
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
    /// <summary>
    /// <see langword="true"/> if this glyph has a non-zero bitmap
    /// (i.e. it isn't an advance-only glyph such as space or a font
    /// gap). A renderer skips quad emission when this is
    /// <see langword="false"/>.
    /// </summary>
    public bool HasBitmap => Width > 0 && Height > 0;

    /// <summary>
    /// Returns the atlas-UV rect this glyph occupies. <paramref name="atlasWidth"/>
    /// and <paramref name="atlasHeight"/> are the atlas's full dimensions
    /// — both come from <see cref="FontAtlasData.Width"/> /
    /// <see cref="FontAtlasData.Height"/>.
    /// </summary>
    public UiRect SourceRect(int atlasWidth, int atlasHeight) => new(
        X: (float)AtlasX / atlasWidth,
        Y: (float)AtlasY / atlasHeight,
        Width: (float)Width / atlasWidth,
        Height: (float)Height / atlasHeight);
}
