using FentaTec.Core.Graphics;
using FentaTec.Formats.Sprites;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Draws text by blitting the glyph frames of a character-mapped bitmap
/// sprite. A glyph without an advance uses its width, then the font's default
/// advance. No vector fonts are loaded.
/// </summary>
public sealed class BitmapTextRenderer
{
    /// <summary>Neutral display colour, opaque white.</summary>
    public static Bgra32 NeutralColor { get; } = new(255, 255, 255, 255);
    private readonly SpriteResource _font;

    /// <summary>Binds a character-mapped sprite as the font. Throws if the sprite has no character map.</summary>
    public BitmapTextRenderer(SpriteResource font)
    {
        ArgumentNullException.ThrowIfNull(font);
        // Text needs a character map; rejecting this at construction keeps every draw call from
        // having to check.
        if (!font.IsFont)
            throw new ArgumentException($"Sprite '{font.Asset.Name}' has no character map and cannot render text.", nameof(font));
        _font = font;
    }

    /// <summary>
    /// Converts a retail colour, on which 128 is full intensity, as
    /// <c>colour * 255 / 128</c>, clamped.
    /// </summary>
    public static Bgra32 FromRetail(float r, float g, float b, float alpha = 1f)
        => Bgra32.FromRgba(
            Channel(r * 255f / 128f), Channel(g * 255f / 128f), Channel(b * 255f / 128f), Channel(alpha * 255f));

    /// <summary>
    /// The integer cast truncates before clamping, so 127.9 becomes 127 and negatives become 0.
    /// </summary>
    private static byte Channel(float value) => (byte)Math.Clamp((int)value, 0, 255);

    /// <summary>The font sprite.</summary>
    public SpriteResource Font => _font;

    /// <summary>Line height in pixels.</summary>
    public int LineHeight => _font.Asset.DefaultHeight;

    /// <summary>Measures the width and height of a string, honouring <c>\n</c> line breaks.</summary>
    public (float Width, float Height) Measure(ReadOnlySpan<char> text, float scaleX = 1f, float scaleY = 1f)
    {
        float lineWidth = 0f;
        float maxWidth = 0f;
        // Starts at one, so empty text still measures a single line high.
        int lines = 1;
        foreach (char c in text)
        {
            if (c == '\n')
            {
                // A line's width only counts toward the result once a break or the end of the text
                // closes it.
                maxWidth = Math.Max(maxWidth, lineWidth);
                lineWidth = 0f;
                lines++;
                continue;
            }

            lineWidth += AdvanceOf(c) * scaleX;
        }

        // The final line has no trailing break, so it is compared here; "ab\n" measures two lines
        // tall.
        return (Math.Max(maxWidth, lineWidth), lines * LineHeight * scaleY);
    }

    /// <summary>Draws a string with its top-left at (x, y), honouring <c>\n</c>. Returns the end pointer.</summary>
    public (float X, float Y) Draw(
        SpriteBatch batch,
        ReadOnlySpan<char> text,
        float x,
        float y,
        Bgra32 color,
        float scaleX = 1f,
        float scaleY = 1f,
        BlendMode blend = BlendMode.AlphaBlend)
    {
        ArgumentNullException.ThrowIfNull(batch);
        float pen = x;
        float lineY = y;
        foreach (char c in text)
        {
            if (c == '\n')
            {
                // A break returns the pen to the starting x, so every line is left-aligned on it.
                pen = x;
                lineY += LineHeight * scaleY;
                continue;
            }

            SpriteFrame glyph = _font.Asset.GetGlyph(c);
            // Glyphs are drawn at the line's top edge; lineY moves only on a line break.
            _font.DrawFrame(batch, glyph, pen, lineY, scaleX, scaleY, color, blend);
            // The pen moves by the advance, not the drawn frame width, which may differ.
            pen += AdvanceOf(c) * scaleX;
        }

        // The returned pointer is where the next character would go, on the last line drawn.
        return (pen, lineY);
    }

    /// <summary>Draws a string horizontally centred on <paramref name="centerX"/>, top at <paramref name="y"/>.</summary>
    public void DrawCentered(
        SpriteBatch batch,
        ReadOnlySpan<char> text,
        float centerX,
        float y,
        Bgra32 color,
        float scaleX = 1f,
        float scaleY = 1f,
        BlendMode blend = BlendMode.AlphaBlend)
    {
        (float width, _) = Measure(text, scaleX, scaleY);
        // Centres on the widest line; shorter lines in multi-line text begin at the same left edge
        // and are not centred individually.
        Draw(batch, text, centerX - (width / 2), y, color, scaleX, scaleY, blend);
    }

    private float AdvanceOf(char c)
    {
        SpriteFrame frame = _font.Asset.GetGlyph(c);
        // Prefers an explicit advance, then the frame width, then the font default, so a
        // zero-width glyph such as a space still moves the pen.
        if (frame.Advance > 0)
            return frame.Advance;
        return frame.Width > 0 ? frame.Width : _font.Asset.DefaultAdvance;
    }
}
