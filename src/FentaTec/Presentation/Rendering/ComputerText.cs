using FentaTec.Core.Graphics;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.Presentation.Rendering;

/// <summary>One voice for the mission computer's text.
/// <para>
/// Every line on the map, and in the dialogue and the case row, is drawn here rather than through
/// the proportional font. The proportional font rasterises each text at the size asked of it for
/// the square blocks, the panels, the composite and the hit mask - and so one corner of the map is
/// one voice and another is a different one, and the case row beside it is a third. The original
/// computer is a fixed-pitch terminal; FentaTec's only fixed-pitch, ASCII-only asset is the mission
/// briefing's 12x8 bitmap font, so that is the voice.
/// </para>
/// <para>
/// Measurement and drawing always go through here together, so a block is always sized to the
/// words it is given - the three call sites used to each size their own block, and could not agree,
/// because their paddings differ.</para></summary>
internal sealed class ComputerText(UiFont fallback)
{
    /// <summary>Entries either cache holds before it is dropped and refilled.</summary>
    private const int MemoryLimit = 512;

    /// <summary>One upper cap. Scale is in multiples of the bitmap's 12x8 base cell, so the default
    /// is the proportional font's 9 px.</summary>
    public float LineHeight => _font is { } font ? font.LineHeight * _scale : MathF.Ceiling(fallback.LineHeight(FallbackSize));

    /// <summary>
    /// At scale 1 this is the proportional font's 9 px; scale 2 gives 18.
    /// </summary>
    private float FallbackSize => 9f * _scale;

    /// <summary>The scale used when the configuration says so.
    /// <para>
    /// Derived from the height, not from a fixed base-pixel size, so the text grows with the
    /// panels it sits on: one step per 500 pixels of height.
    /// </para>
    /// <para>
    /// [pixelDensity] is the one thing the height cannot see. On a high-density display the
    /// density gives its own floor, so the text reads at the same physical size either way; at
    /// the normal density it is 1. [requested] 1-8 overrides both, where 0 is this.</para></summary>
    public static int ScaleFor(int requested, int height) => ScaleFor(requested, height, pixelDensity: 1f);
    /// <summary>
    /// Example: height 1080 and density 2 give byDensity 2 and a density floor of round(3.2) = 3,
    /// so scale 3.
    /// </summary>
    public static int ScaleFor(int requested, int height, float pixelDensity)
    {
        // An explicit request wins even on a tiny screen, clamped into 1-8.
        if (requested != 0)
            return Math.Clamp(requested, 1, 8);

        // From 1.5 upwards the density floor is 1.6 times the density, rounded, so the bitmap's
        // blocks stay whole pixels; below it the floor stays 1.
        var byDensity = height / 500;
        // Density 1.25 gives 1; density 1.5 gives round(2.4) = 2.
        var byPixelDensity = pixelDensity >= 1.5f ? (int)MathF.Round(1.6f * pixelDensity) : 1;
        return Math.Clamp(Math.Max(byDensity, byPixelDensity), 1, 8);
    }

    /// <summary>The font to draw with, at an integer scale. Null means the proportional one - i.e.
    /// ASCII-only has not turned up - and the caller is told that rather than handed a font it
    /// should not use.</summary>
    public void Use(BitmapTextRenderer? font, int scale)
    {
        // Coverage answers belong to one font, so a different font invalidates them; the same font
        // keeps them across scale changes.
        if (!ReferenceEquals(font, _font))
            _covered.Clear();
        _font = font;
        // A scale of 0 or below is taken as 1, so measure and draw never shrink to nothing.
        _scale = Math.Max(1, scale);
    }

    /// <summary>Set the alpha every line is drawn at for this frame. 1 is the configured
    /// <see cref="MissionComputerOptions.Opacity"/>; the fade between the mission computer's
    /// cases is the other use.</summary>
    public void Begin(SpriteBatch batch, UiPainter painter, float opacity)
    {
        _batch = batch;
        _painter = painter;
        // Clamped so the alpha product below stays inside a byte.
        _opacity = Math.Clamp(opacity, 0f, 1f);
    }

    /// <summary>The text the terminal is given. The bitmap has no lowercase, so the characters are
    /// sent as capitals.<para>
    /// Per distinct string, and KEPT: a line holds its text for as long as it is on screen, so the
    /// same words are not upper-cased again every frame.</para></summary>
    public string Capitals(string text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        if (!_capitals.TryGetValue(text, out var capitals))
        {
            // Bounded: past the limit the cache is dropped and filled again from what is drawn.
            if (_capitals.Count >= MemoryLimit)
                _capitals.Clear();

            // Invariant casing, so the result does not change with the machine's culture.
            capitals = text.ToUpperInvariant();
            _capitals[text] = capitals;
        }
        return capitals;
    }

    /// <summary>Text as the terminal should be handed it: as it is where the bitmap covers it, in
    /// capitals where it does not.</summary>
    public string Prose(string text) => Covers(text) ? text : Capitals(text);

    /// <summary>Horizontal extent of a line, in the content pixels the map is drawn in - and of
    /// no other scale, which is why an on-map line must not be measured or drawn through
    /// <see cref="UiPainter.DrawText"/>.</summary>
    public float Measure(string text)
    {
        // Empty text measures 0 in either font.
        if (string.IsNullOrEmpty(text))
            return 0f;
        // A line with a character the bitmap does not carry is measured in the proportional font,
        // as it is drawn in it.
        return _font is not { } font || !Covers(text)
            ? fallback.MeasureWidth(text.AsSpan(), FallbackSize)
            : font.Measure(text.AsSpan(), _scale, _scale).Width;
    }

    /// <summary>Draw a line with its top-left corner at (<paramref name="x"/>, <paramref name="y"/>).
    /// Returns its width. The origin is snapped to a whole pixel here, so positions built by adding
    /// measured widths or scaled fractions do not blur the glyphs.</summary>
    public float Draw(string text, float x, float y, Bgra32 colour)
    {
        // Before Begin has supplied a batch and painter nothing is drawn and the width is 0.
        if (string.IsNullOrEmpty(text) || _batch is null || _painter is null)
            return 0f;

        // Opacity scales the colour's own alpha: A 200 at opacity 0.5 draws at 100.
        var tinted = colour.WithAlpha((byte)(colour.A * _opacity));
        var xr = MathF.Round(x);
        var yr = MathF.Round(y);

        if (_font is { } font && Covers(text))
        {
            font.Draw(_batch, text.AsSpan(), xr, yr, tinted, _scale, _scale, BlendMode.AlphaBlend);
            return font.Measure(text.AsSpan(), _scale, _scale).Width;
        }

        // What the terminal does not cover goes to the proportional font, centred on the line.
        var size = FallbackSize;
        // The proportional line is centred in the bitmap line height, rounded to a whole pixel.
        var yy = yr + MathF.Round((LineHeight - fallback.LineHeight(size)) * 0.5f);
        _painter.DrawText(fallback, text.AsSpan(), new UiVec2(xr, yy), size, tinted, UiBlend.Alpha);
        return fallback.MeasureWidth(text.AsSpan(), size);
    }

    /// <summary>Draw a line so that it ENDS at <paramref name="right"/>, for rows right-justified
    /// against a panel edge - the case row's label and value column is - at the
    /// row's own scale. Returns the line's LEFT edge, where the block's text starts.</summary>
    public float DrawRight(string text, float right, float y, Bgra32 colour)
    {
        // Measured through the same path Draw picks, so the right edge lands exactly on right.
        var x = right - Measure(text);
        Draw(text, x, y, colour);
        return x;
    }

    /// <summary>Draw an on-map line over the image, on a dark backboard: 3 px per scale step of
    /// margin each side, and one per scale step of lift above and below the cap height.
    /// </summary>
    public void DrawOnMap(string text, float x, float y, Bgra32 colour)
    {
        if (string.IsNullOrEmpty(text) || _painter is null)
            return;

        // Snapped to whole content pixels before the backboard is laid out, so the
        // board and the glyphs are one block.
        var xr = MathF.Round(x);
        var yr = MathF.Round(y);
        // At scale 2 the board reaches 6 px past each end and 2 px above and below the line.
        var pad = 3f * _scale;
        var lift = (float)_scale;

        // Filled before the text so the glyphs sit on top; the board's alpha follows the text
        // colour's.
        _painter.FillRect(
            new UiRect(xr - pad, yr - lift, Measure(text) + pad * 2, LineHeight + lift * 2),
            Bgra32.FromRgba(0, 0, 0, (byte)(colour.A * 0.62f)),
            UiBlend.Alpha);

        Draw(text, xr, yr, colour);
    }

    /// <summary>Wrap [text] to [width], keeping its own new lines. A word measures what it
    /// measures in the font it is drawn with, which is what makes this the only place a wrap can
    /// agree with the glyphs it is laid out with.</summary>
    public void Wrap(string text, float width, List<string> lines)
    {
        // Each newline starts a fresh paragraph, and an empty paragraph still adds one empty line.
        foreach (var paragraph in text.Split('\n'))
        {
            var line = string.Empty;
            // Runs of spaces collapse to one, so the wrapped lines never begin with a space.
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                // The first word of a line is always placed, so a word wider than the width takes
                // its own overlong line instead of looping.
                if (line.Length > 0 && Measure(candidate) > width)
                {
                    lines.Add(line);
                    line = word;
                }
                else
                    line = candidate;
            }
            // The last line of each paragraph is added even when empty, keeping blank lines in the
            // output.
            lines.Add(line);
        }
    }

    private readonly Dictionary<string, string> _capitals = new(StringComparer.Ordinal);

    /// <summary>Whether the bitmap carries every character of a string, per distinct string, so a
    /// line is not tested again every frame it is on screen.</summary>
    private readonly Dictionary<string, bool> _covered = new(StringComparer.Ordinal);

    private BitmapTextRenderer? _font;
    private int _scale = 1;
    private SpriteBatch? _batch;
    private UiPainter? _painter;
    private float _opacity = 1f;

    private bool Covers(string text)
    {
        // With no bitmap font nothing is covered, so every path falls back to the proportional
        // font.
        if (_font is not { } font) return false;
        if (_covered.TryGetValue(text, out var ok)) return ok;

        // Past the limit the cache is dropped and filled again, as the capitals are above.
        if (_covered.Count >= MemoryLimit)
            _covered.Clear();

        var map = font.Font.Asset.CharacterMap;
        ok = true;
        foreach (var c in text)
            if (c is not ('\n' or ' ') && (c >= map.Length || map[c] == 0)) { ok = false; break; }
        _covered[text] = ok;
        return ok;
    }
}
