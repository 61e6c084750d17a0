namespace FentaTec.UI.Text;

/// <summary>
/// Immutable single-byte-channel atlas of rasterized font glyphs.
/// Produced by <see cref="FontAtlasBuilder"/>, consumed by
/// renderers that need to move the CPU pixel buffer into a GPU texture.
/// </summary>
/// <remarks>
/// <para>
/// Pixels are a row-major <c>(Width × Height)</c> byte buffer, one byte
/// per pixel. <see cref="Kind"/> records what the bytes mean: a raw
/// <see cref="FontAtlasKind.Coverage"/> alpha map or an
/// <see cref="FontAtlasKind.SignedDistanceField"/> (distance field
/// centered at <see cref="SdfOnEdge"/>). For SDF, recompute the distance
/// from <see cref="SdfPixelDistScale"/> and <see cref="SdfOnEdge"/>
/// instead of sampling the alpha channel directly.
/// </para>
/// <para>
/// Font-level metrics (<see cref="Ascent"/> / <see cref="Descent"/> /
/// <see cref="LineGap"/>) are reported at <see cref="BasePixelHeight"/>,
/// the rasterization height. A renderer drawing at a larger scale
/// multiplies all of these by the draw scale factor.
/// </para>
/// </remarks>
public sealed class FontAtlasData
{
    /// <summary>
    /// Builds immutable atlas data.
    /// </summary>
    /// <param name="kind">
    /// Rasterization mode — determines the contract on
    /// <paramref name="pixels"/> and the presence of
    /// <paramref name="sdfPadding"/> / <paramref name="sdfOnEdge"/> /
    /// <paramref name="sdfPixelDistScale"/>.
    /// </param>
    /// <param name="width">Atlas width in pixels.</param>
    /// <param name="height">Atlas height in pixels.</param>
    /// <param name="pixels">
    /// Row-major <c>(Width × Height)</c> CPU buffer. 1 byte per pixel;
    /// meaning depends on <paramref name="kind"/>.
    /// </param>
    /// <param name="basePixelHeight">
    /// Rasterization height in pixels — <c>GlyphInfo.Width / Height</c>,
    /// <see cref="Ascent"/> / <see cref="Descent"/> / <see cref="LineGap"/>
    /// all live in this space.
    /// </param>
    /// <param name="ascent">
    /// Distance from the baseline to the top of the tallest glyph, in
    /// pixels at <paramref name="basePixelHeight"/>. Non-negative
    /// (descenders carry their own offsets instead of negating here).
    /// </param>
    /// <param name="descent">
    /// Distance from the baseline down to the bottom of the lowest
    /// glyph, in pixels. Non-negative.
    /// </param>
    /// <param name="lineGap">
    /// Extra space between consecutive baselines — the font's
    /// <c>LineGap</c> scaled to pixels. <c>0</c> for fonts that do not
    /// specify one.
    /// </param>
    /// <param name="glyphs">
    /// Metrics and packed atlas positions for each rasterized glyph.
    /// Order is the order the builder packed them, which is stable
    /// across runs for the same font + codepoint list.
    /// </param>
    /// <param name="sdfPadding">
    /// Pad pixels the SDF shell was built with — <c>0</c> for Coverage.
    /// </param>
    /// <param name="sdfOnEdge">
    /// Threshold value the builder used as the font edge. <c>128</c> by
    /// default (exactly half the byte range). <c>0</c> for Coverage.
    /// </param>
    /// <param name="sdfPixelDistScale">
    /// Byte-value change per pixel of distance — <c>SdfOnEdge / SdfPadding</c>
    /// when the SDF shell is non-empty; <c>0</c> for Coverage.
    /// </param>
    /// <param name="emHeight">
    /// The font's EM square in pixels at <paramref name="basePixelHeight"/>.
    /// <c>0</c> or less means "not specified"; <see cref="EmHeight"/>
    /// then falls back to <paramref name="basePixelHeight"/>.
    /// </param>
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
        float sdfPixelDistScale = 0f,
        float emHeight = 0f)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        ArgumentNullException.ThrowIfNull(glyphs);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // This enforces the invariant that every reader relies on: one byte per pixel, row-major.
        // For example, a 512 by 64 atlas needs exactly 32768 bytes.
        if (pixels.Length != width * height)
            throw new ArgumentException(
                $"Atlas pixels are {pixels.Length} bytes, expected {width}×{height} = {width * height}.",
                nameof(pixels));

        this.Kind = kind;
        this.Width = width;
        this.Height = height;
        // The array is stored as given, with no copy, so changing it later would alter the atlas.
        this.Pixels = pixels;
        this.BasePixelHeight = basePixelHeight;
        this.Ascent = ascent;
        this.Descent = descent;
        this.LineGap = lineGap;
        this.Glyphs = glyphs;
        this.SdfPadding = sdfPadding;
        this.SdfOnEdge = sdfOnEdge;
        this.SdfPixelDistScale = sdfPixelDistScale;
        // If the caller didn't report the EM, fall back to the raster
        // height.
        this.EmHeight = emHeight > 0f ? emHeight : basePixelHeight;
    }

    /// <summary>Atlas width in pixels.</summary>
    public int Width { get; }

    /// <summary>
    /// Atlas height in pixels — determined by the shelf packer and
    /// stored at build time; a renderer allocating a matching GPU
    /// texture should read this value rather than guessing from the
    /// glyph set.
    /// </summary>
    public int Height { get; }

    /// <summary>
    /// CPU row-major byte buffer, <c>Width × Height</c> bytes. Each byte
    /// is a coverage alpha in [0, 255] (Coverage mode) or an edge-centered
    /// signed distance in [0, 255] (SDF mode).
    /// </summary>
    public byte[] Pixels { get; }

    /// <summary>
    /// Rasterization pixel height of this atlas — the height passed to
    /// the builder, onto which the font's ascent-to-descent span was
    /// scaled.
    /// </summary>
    public float BasePixelHeight { get; }

    /// <summary>
    /// The font's EM square in the atlas rasterization space, in px at
    /// <see cref="BasePixelHeight"/>. Falls back to
    /// <see cref="BasePixelHeight"/> when not specified.
    /// </summary>
    public float EmHeight { get; }

    /// <summary>
    /// Distance from baseline to the font's ascent, at the atlas's
    /// <see cref="BasePixelHeight"/>.
    /// </summary>
    public float Ascent { get; }

    /// <summary>
    /// Distance from baseline to the font's descent (positive downward),
    /// at the atlas's <see cref="BasePixelHeight"/>.
    /// </summary>
    public float Descent { get; }

    /// <summary>
    /// Extra vertical space between consecutive lines — <c>0</c> for
    /// fonts that do not specify a line gap (the common case).
    /// </summary>
    public float LineGap { get; }

    /// <summary>
    /// Tight bounding-box height of the atlas's vertical extent — the
    /// distance the renderer advances the baseline between two
    /// consecutive lines when the glyphs are at <see cref="BasePixelHeight"/>.
    /// </summary>
    public float LineHeight => Ascent + Descent + LineGap;

    /// <summary>
    /// Glyph metrics in build order, kept as a flat list.
    /// </summary>
    public IReadOnlyList<GlyphInfo> Glyphs { get; }

    /// <summary>
    /// Rasterization mode of <see cref="Pixels"/> — <see cref="FontAtlasKind.Coverage"/>
    /// for the anti-aliased alpha map, <see cref="FontAtlasKind.SignedDistanceField"/>
    /// otherwise.
    /// </summary>
    public FontAtlasKind Kind { get; }

    /// <summary>
    /// Pad pixels included around each glyph's SDF shell.
    /// <c>0</c> for <see cref="FontAtlasKind.Coverage"/>.
    /// </summary>
    public int SdfPadding { get; }

    /// <summary>
    /// Threshold byte value the SDF builder uses as the glyph edge.
    /// <c>128</c> by default (exactly half the byte range, signed
    /// distance 0). <c>0</c> for Coverage.
    /// </summary>
    public byte SdfOnEdge { get; }

    /// <summary>
    /// Byte-value change per pixel of distance — <c>SdfOnEdge /
    /// SdfPadding</c> when a shell is present; <c>0</c> for Coverage.
    /// </summary>
    public float SdfPixelDistScale { get; }
}
