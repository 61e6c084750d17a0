using FentaTec.UI.Layout;

namespace FentaTec.UI.Text;

/// <summary>
/// Lays out a run of text against a font, one glyph at a time.
///
/// The values deliberately mirror what a GUI text object asks for:
/// total advance and the draw assets.  It keeps pen, baseline and newline behaviour in one
/// place so widgets do not repeat silly arithmetic.
///
/// Pixels belong to the caller.  No image is returned or blended anywhere here.
/// </summary>
public ref struct GlyphRun
{
  private readonly UiFont _font;
  private readonly ReadOnlySpan<char> _text;
  private readonly float _size;
  private readonly float _scale;
  private readonly float _originX;
  private float _penX;
  private float _baseline;
  private int _index;

  public GlyphRun(UiFont font, ReadOnlySpan<char> text, float sizePx, UiVec2 topLeft = default)
  {
    ArgumentNullException.ThrowIfNull(font);
    _font = font;
    _text = text;
    _size = sizePx;
    // Every metric below is the atlas's baked value times this factor, so it is fixed once for the
    // whole run.
    _scale = font.ScaleFor(sizePx);
    _originX = topLeft.X;
    _penX = topLeft.X;
    // The pen sits on the baseline, one ascent below the top-left corner given by the caller.
    _baseline = topLeft.Y + font.Ascent(sizePx);
    _index = 0;
    Current = default;
  }

  /// <summary>The glyph most recently produced by <see cref="MoveNext"/>.</summary>
  public GlyphPlacement Current { get; private set; }

  /// <summary>The pen position after the last glyph — the width of the run is this minus the origin.</summary>
  public readonly UiVec2 Pen => new(_penX, _baseline - _font.Ascent(_size));

  /// <summary>Advances to the next glyph; returns false once the text is exhausted.</summary>
  public bool MoveNext()
  {
    while (_index < _text.Length)
    {
      char character = _text[_index++];

      if (character == '\n')
      {
        // A newline returns to the original left edge and drops one line height; it produces no
        // placement.
        _penX = _originX;
        _baseline += _font.LineHeight(_size);
        continue;
      }

      var glyph = _font.GetGlyph(character);
      float advance = glyph.Advance * _scale;

      // Glyphs with no mask, such as a space, still move the pen but are never yielded, so callers
      // only see drawable glyphs.
      if (!glyph.HasBitmap)
      {
        _penX += advance;
        continue;
      }

      // OffsetY is scaled and added to the baseline, so a glyph above the baseline needs a
      // negative offset.
      Current = new GlyphPlacement(
        Destination: new UiRect(
          _penX + glyph.OffsetX * _scale,
          _baseline + glyph.OffsetY * _scale,
          glyph.Width * _scale,
          glyph.Height * _scale),
        Source: glyph.SourceRect(_font.Atlas.Width, _font.Atlas.Height),
        Character: character,
        PenX: _penX,
        BaselineY: _baseline);

      // The pen advances after Current is set, so PenX in the placement is where this glyph
      // started.
      _penX += advance;
      return true;
    }

    return false;
  }
}

/// <summary>
/// PenX and BaselineY keep the unscaled pen position, apart from the glyph's bearing offsets.
/// </summary>
public readonly record struct GlyphPlacement(UiRect Destination, UiRect Source, char Character, float PenX, float BaselineY);
