using System;
using FentaTec.Core.Graphics;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit.Widgets;

/// <summary>
/// A small upper-cased mono label, drawn at 12 px with 0.3 em tracking. On a <see cref="UiTheme.Large"/>
/// theme it draws in the heading face two pixels larger, for the view heads above a column.
/// </summary>
public class Eyebrow : UiElement
{
    private string _text;

    /// <summary>Gets or sets the label size in pixels; a <see cref="UiTheme.Large"/> theme draws two pixels larger.</summary>
    public float TextSize { get; set; } = 12f;

    /// <summary>Initializes a new instance of the <see cref="Eyebrow"/> class.</summary>
    public Eyebrow(UiTheme theme, string text)
    {
        ArgumentNullException.ThrowIfNull(theme);
        Theme = theme;
        // Text is upper-cased on every path in, so drawing never cases it.
        _text = (text ?? string.Empty).ToUpperInvariant();
    }

    /// <summary>Gets the theme the label draws with.</summary>
    public UiTheme Theme { get; }

    /// <summary>Gets or sets the label text, upper-cased — mono at the standard size, the heading face on a large theme.</summary>
    public string Text { get => _text; set => _text = (value ?? string.Empty).ToUpperInvariant(); }

    /// <summary>
    /// Gets or sets the text color. <see langword="null"/> draws the default eyebrow color
    /// (<see cref="UiTheme.TextSecondary"/> on a <see cref="UiTheme.Large"/> theme).
    /// </summary>
    public Bgra32? Color { get; set; }

    /// <summary>
    /// The large theme sizes height at 1.2 times the heading size; the standard theme uses the mono
    /// face's own line height. The two branches must stay in step with OnDraw.
    /// </summary>
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        return Theme.Large
            ? new UiVec2(
                UiPainter.MeasureLabel(Theme.Heading, Text.AsSpan(), context.Px(LargeSize), 0.14f),
                context.Px(LargeSize * 1.2f))
            : new UiVec2(
                UiPainter.MeasureLabel(Theme.Mono, Text.AsSpan(), context.Px(TextSize), 0.3f),
                Theme.Mono.LineHeight(context.Px(TextSize)));
    }

    // Two pixels past the standard label, on a large theme.
    private float LargeSize => TextSize + 2f;

    protected override void OnDraw(UiPainter painter)
    {
        // The large theme draws directly in the heading face and defaults to TextSecondary; the
        // standard path defers to the shared eyebrow draw, which picks its own default when Color
        // is null.
        if (Theme.Large)
        {
            float size = painter.Context.Px(LargeSize);
            painter.DrawLabel(Theme.Heading, Text.AsSpan(),
                new UiVec2(Bounds.X, UiRowStyle.CapsCenterY(Theme.Heading, size, Bounds)), size, Color ?? Theme.TextSecondary, 0.14f);
            return;
        }

        KitDraw.Eyebrow(painter, Theme, Text,
            new UiVec2(Bounds.X, UiRowStyle.CenterY(Theme.Mono, painter.Context.Px(TextSize), Bounds)),
            TextSize, Color, 0.3f);
    }
}
