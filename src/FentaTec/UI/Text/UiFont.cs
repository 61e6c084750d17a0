using FentaTec.Core.Graphics;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Text;

/// <summary>
/// A font the UI can lay out with and draw with: the baked metrics, plus the atlas texture
/// owned by the renderer.
///
/// <para>
/// The texture is owned by a <see cref="IUiImageFactory"/> — the renderer in production, which
/// uploads the atlas once through the same path as every other image.  <see cref="ForMeasurement"/>
/// gives a measurement-only instance with no texture: layout works, and drawing a glyph through it
/// does nothing.  That keeps the widget unit tests off the GPU device without inventing a null
/// object.
/// </para>
/// </summary>
public sealed class UiFont : IDisposable
{
  private readonly Dictionary<int, GlyphInfo> _glyphs;
  private readonly IUiImageFactory? _owner;
  private readonly int _fallbackCodepoint;
  private bool _disposed;

  /// <summary>Smaller renderings of the same atlas, smallest-sufficient wins at draw time.</summary>
  private UiFont[] _reductions = Array.Empty<UiFont>();

  private UiFont(FontAtlasData atlas, IUiImageFactory? owner, UiImage texture, byte[]? fontData)
  {
    Atlas = atlas;
    _owner = owner;
    Texture = texture;
    FontData = fontData;

    // If codepoints repeat, the later glyph replaces the earlier one.
    _glyphs = new Dictionary<int, GlyphInfo>(atlas.Glyphs.Count);

    foreach (var glyph in atlas.Glyphs)
      _glyphs[glyph.Codepoint] = glyph;

    // The fallback prefers '?', then space, then the first glyph. An empty atlas still names
    // space, so GetGlyph would throw on that lookup.
    _fallbackCodepoint =
      _glyphs.ContainsKey('?') ? '?'
      : _glyphs.ContainsKey(' ') ? ' '
      : atlas.Glyphs.Count > 0 ? atlas.Glyphs[0].Codepoint
      : ' ';
  }

  /// <summary>The baked atlas this font renders from.</summary>
  public FontAtlasData Atlas { get; }

  /// <summary>The texture holding the glyph masks, uploaded once when the font was created.</summary>
  public UiImage Texture { get; }

  /// <summary>
  /// The source font file's bytes, when the caller supplied them; otherwise null.
  /// </summary>
  public byte[]? FontData { get; }

  public FontAtlasKind Kind => Atlas.Kind;

  /// <summary>The size every metric and mask in the atlas was baked at, and therefore 1:1 in it.</summary>
  public float BasePixelHeight => Atlas.BasePixelHeight;

  /// <summary>A measurement-only font for tests and any other caller with no renderer to hand.</summary>
  public static UiFont ForMeasurement(FontAtlasData atlas, byte[]? fontData = null)
  {
    ArgumentNullException.ThrowIfNull(atlas);
    return new UiFont(atlas, owner: null, UiImage.None, fontData);
  }

  /// <summary>
  /// Creates the font and uploads its atlas through <paramref name="images"/>.
  /// </summary>
  /// <remarks>
  /// The atlas is uploaded white with alpha = coverage; the colour is applied at draw time,
  /// so one texture serves every theme and the glyph edges cost nothing to recolour.
  /// </remarks>
  public static UiFont Create(IUiImageFactory images, FontAtlasData atlas, byte[]? fontData = null)
  {
    ArgumentNullException.ThrowIfNull(images);
    ArgumentNullException.ThrowIfNull(atlas);

    var bgra = new Bgra32[atlas.Pixels.Length];

    // Every texel is white, and the atlas's coverage byte becomes its alpha.
    for (int i = 0; i < bgra.Length; i++)
      bgra[i] = new Bgra32(byte.MaxValue, byte.MaxValue, byte.MaxValue, atlas.Pixels[i]);

    var texture = images.CreateImage(atlas.Width, atlas.Height, bgra);
    return new UiFont(atlas, images, texture, fontData);
  }

  /// <summary>
  /// Registers a smaller rendering of the same atlas — the same kind of atlas baked at a lower
  /// pixel height. At draw time <see cref="ForDrawSize"/> picks the smallest one that still covers
  /// the target size in device pixels. Several reductions may be added; they are kept sorted by
  /// pixel height and are disposed with this font.
  /// </summary>
  public void AddReduction(UiFont smaller)
  {
    ArgumentNullException.ThrowIfNull(smaller);

    // Reductions must be strictly smaller and of the same kind, or ForDrawSize could pick a font
    // that is coarser or of a different kind.
    if (smaller.Kind != Kind || smaller.BasePixelHeight >= BasePixelHeight)
      throw new ArgumentException("A reduction is the same kind of atlas at a lower pixel height.", nameof(smaller));

    _reductions = [.. _reductions, smaller];
    // They are kept ascending so the first match in ForDrawSize is the smallest that covers the
    // size.
    Array.Sort(_reductions, (a, b) => a.BasePixelHeight.CompareTo(b.BasePixelHeight));
  }

  /// <summary>
  /// The smallest reduction whose pixel height still covers <paramref name="devicePx"/> — the
  /// font whose atlas is rasterised close enough to draw at that size. Falls back to this font
  /// when nothing smaller is large enough.
  /// </summary>
  public UiFont ForDrawSize(float devicePx)
  {
    // Only reductions are searched; when none is tall enough this font is used, even if it too is
    // smaller than devicePx.
    foreach (var candidate in _reductions)
      if (candidate.BasePixelHeight >= devicePx) return candidate;

    return this;
  }

  /// <summary>
  /// The factor that takes the atlas's baked metrics to the requested size.
  /// </summary>
  public float ScaleFor(float sizePx)
  {
    return PixelHeightFor(sizePx) / Atlas.BasePixelHeight;
  }

  /// <summary>
  /// The pixel height a requested size is laid out at: the size itself, or, when sizes are
  /// given in em, the size converted from em height; never below <see cref="MinimumPixelHeight"/>.
  /// </summary>
  public float PixelHeightFor(float sizePx)
  {
    // In em mode, with a base of 32 and an em height of 24, a size of 12 becomes 12*32/24 = 16
    // pixels.
    float pixelHeight = SizesInEm ? sizePx * Atlas.BasePixelHeight / Atlas.EmHeight : sizePx;
    // Both settings are static, so changing one affects every font, including the metrics of runs
    // already laid out.
    return MathF.Max(pixelHeight, MinimumPixelHeight);
  }

  /// <summary>
  /// Whether requested sizes are em heights rather than pixel heights.
  /// </summary>
  public static bool SizesInEm { get; set; } = false;

  /// <summary>
  /// A floor under every glyph's pixel height, wherever it comes from.
  /// </summary>
  public static float MinimumPixelHeight { get; set; }

  public float LineHeight(float sizePx)
    => Atlas.LineHeight * ScaleFor(sizePx);

  public float Ascent(float sizePx)
    => Atlas.Ascent * ScaleFor(sizePx);

  public GlyphInfo GetGlyph(int codepoint)
    => _glyphs.TryGetValue(codepoint, out var glyph) ? glyph : _glyphs[_fallbackCodepoint];

  /// <summary>Layout size of a string at the given pixel size: its widest line by its number of lines.</summary>
  public UiVec2 Measure(ReadOnlySpan<char> text, float sizePx)
  {
    float scale = ScaleFor(sizePx);
    float width = 0, current = 0;
    // Empty text still counts as one line, so its height is one line height.
    int lines = 1;

    foreach (char c in text)
    {
      if (c == '\n')
      {
        width = MathF.Max(width, current);
        current = 0;
        lines++;
        continue;
      }

      current += GetGlyph(c).Advance * scale;
    }

    width = MathF.Max(width, current);
    return new UiVec2(width, lines * Atlas.LineHeight * scale);
  }

  /// <summary>
  /// Word-wraps <paramref name="text"/> so that no line is wider than
  /// <paramref name="maxWidthPx"/> logical units at the given pixel size.
  ///
  /// A single word wider than the limit is left intact on its own line — it
  /// overflows, but breaking it mid-word is worse.
  /// </summary>
  public string WrapText(string text, float sizePx, float maxWidthPx)
  {
    ArgumentNullException.ThrowIfNull(text);

    if (maxWidthPx <= 0 || text.Length == 0)
      return text;

    // Existing line breaks are kept; each paragraph wraps on its own.
    var output = new System.Text.StringBuilder(text.Length + 16);
    // The space is measured once and used for every gap between words.
    float spaceWidth = MeasureWidth(" ", sizePx);

    // Each paragraph is wrapped on its own, and the first one never gets a leading newline.
    foreach (string paragraph in text.Split('\n'))
    {
      if (output.Length > 0) output.Append('\n');

      float lineWidth = 0;
      bool firstOnLine = true;

      foreach (string word in paragraph.Split(' '))
      {
        // Leading, trailing and repeated spaces are lost; each line starts at its first word.
        if (word.Length == 0) continue; // collapse runs of spaces

        float wordWidth = MeasureWidth(word, sizePx);

        // A break only comes after a word already on the line, so a word too wide for the line
        // gets one to itself rather than an empty line before it.
        if (!firstOnLine && lineWidth + spaceWidth + wordWidth > maxWidthPx)
        {
          output.Append('\n');
          lineWidth = 0;
          firstOnLine = true;
        }

        if (!firstOnLine)
        {
          output.Append(' ');
          lineWidth += spaceWidth;
        }

        output.Append(word);
        lineWidth += wordWidth;
        firstOnLine = false;
      }
    }

    return output.ToString();
  }

  public float MeasureWidth(ReadOnlySpan<char> text, float sizePx)
  {
    float scale = ScaleFor(sizePx);
    float width = 0;

    foreach (char c in text)
      width += GetGlyph(c).Advance * scale;

    return width;
  }

  public void Dispose()
  {
    if (_disposed) return;
    _disposed = true;
    // Measurement-only fonts have no owner and no valid texture, so nothing is destroyed for them.
    if (Texture.IsValid) _owner?.DestroyImage(Texture);

    // Reductions belong to this font and are disposed with it; the flag above keeps a second
    // Dispose from freeing them twice.
    foreach (var reduction in _reductions)
      reduction.Dispose();
  }
}
