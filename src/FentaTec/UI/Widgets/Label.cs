using FentaTec.Core.Graphics;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.UI.Widgets;

/// <summary>
/// A text line. Size and colour are held here and applied per frame. An optional
/// <see cref="Shadow"/> draws an offset copy behind the text; a plain label costs one blend.
/// </summary>
public class Label : UiElement
{
    private readonly UiFont _font;
    private string _wrapped;
    private string _wrappedFrom;
    private float _wrapWidth;

    public Label(UiFont font, string text, float sizeInDesignUnits, Bgra32 color)
    {
        ArgumentNullException.ThrowIfNull(font);
        _font = font;
        Text = text ?? string.Empty;
        SizeInDesignUnits = sizeInDesignUnits;
        Color = color;
    }

    public string Text { get; set; }
    public float SizeInDesignUnits { get; set; }
    public Bgra32 Color { get; set; }

    /// <summary>Horizontal placement within the arranged rectangle.</summary>
    public HorizontalAlignment TextAlignment { get; set; } = HorizontalAlignment.Left;

    /// <summary>A drop-shadow colour, or <see langword="null"/> for none.</summary>
    public Bgra32? Shadow { get; set; }

    /// <summary>Centre the text vertically in the arranged rectangle rather than sitting at the top.</summary>
    public bool CenterTextVertically { get; set; }

    /// <summary>
    /// Wrap the text onto additional lines at the width the layout allocates it; the measured
    /// width is then the full available width. Off by default.
    /// </summary>
    public bool Wrap { get; set; }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        // Size is resolved through the layout context each pass, so the label follows the current
        // UI scale without caching pixels.
        float size = context.Px(SizeInDesignUnits);
        string text = Resolve(size, available.X);
        UiVec2 measured = _font.Measure(text.AsSpan(), size);
        // When wrapped, the label claims the whole available width rather than its longest line,
        // so alignment inside the bounds works against a stable rectangle.
        return _wrapped == null ? measured : new UiVec2(available.X, measured.Y);
    }

    protected override void OnDraw(UiPainter painter)
    {
        float size = painter.Context.Px(SizeInDesignUnits);
        // Draw reuses whatever Resolve chose during the last measure; with wrapping off or
        // unconstrained width, _wrapped is null and the raw text is drawn.
        string text = _wrapped ?? Text;

        float y = Bounds.Y;
        if (CenterTextVertically)
        {
            float height = _font.Measure(text.AsSpan(), size).Y;
            // Clamped at zero, so text taller than the bounds starts at the top instead of rising
            // above it.
            y = Bounds.Y + MathF.Max(0f, (Bounds.Height - height) * 0.5f);
        }

        float lineHeight = _font.LineHeight(size);
        foreach (ReadOnlyMemory<char> line in Lines(text))
        {
            float width = _font.MeasureWidth(line.Span, size);
            float x = TextAlignment switch
            {
                HorizontalAlignment.Center => Bounds.X + (Bounds.Width - width) * 0.5f,
                HorizontalAlignment.Right => Bounds.Right - width,
                _ => Bounds.X,
            };

            var origin = new UiVec2(x, y);
            if (Shadow is { } shadow)
            {
                // At least one pixel, so the shadow never collapses onto the text at small scales.
                float offset = MathF.Max(1f, painter.Context.Px(1.5f));
                painter.DrawTextShadowed(_font, line.Span, origin, size, Color, shadow, new UiVec2(offset, offset));
            }
            else
            {
                painter.DrawText(_font, line.Span, origin, size, Color);
            }
            y += lineHeight;
        }
    }

    /// <summary>The text to draw, wrapped to <paramref name="availableWidth"/> when wrapping is on.</summary>
    private string Resolve(float sizePx, float availableWidth)
    {
        // Infinite or non-positive width gives nothing to wrap against; clearing the cache here
        // also makes the measured width the text's own.
        if (!Wrap || float.IsPositiveInfinity(availableWidth) || availableWidth <= 0f)
        {
            _wrapped = null;
            _wrappedFrom = null;
            return Text;
        }
        // Re-wraps only when the text or the width changes; width jitter of half a pixel or less
        // keeps the cached result.
        if (_wrapped == null || _wrappedFrom != Text || MathF.Abs(_wrapWidth - availableWidth) > 0.5f)
        {
            _wrapped = _font.WrapText(Text, sizePx, availableWidth);
            _wrappedFrom = Text;
            _wrapWidth = availableWidth;
        }
        return _wrapped;
    }

    /// <summary>The text split on <c>'\n'</c>, including the empty segments either side of one.</summary>
    private static IEnumerable<ReadOnlyMemory<char>> Lines(string text)
    {
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '\n')
            {
                continue;
            }
            yield return text.AsMemory(start, i - start);
            start = i + 1;
        }
        // Always yields the tail, so "a\n" gives two lines and an empty string gives one empty
        // line.
        yield return text.AsMemory(start);
    }
}
