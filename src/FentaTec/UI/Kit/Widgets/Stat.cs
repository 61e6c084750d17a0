using System;
using FentaTec.Core.Graphics;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit.Widgets;

/// <summary>
/// A small mono caption over a larger value. On a <see cref="UiTheme.Large"/> theme both draw in the
/// heading face — caption stacked over a value of <see cref="ValueSize"/>.
/// </summary>
public class Stat : UiElement
{
    /// <summary>
    /// The caption is fixed at construction; only the value can change.
    /// </summary>
    private readonly string _caption;
    private string _value = string.Empty;

    /// <summary>Gets or sets the value size in pixels on a large theme.</summary>
    public float ValueSize { get; set; } = 24f;

    /// <summary>Initializes a new instance of the <see cref="Stat"/> class.</summary>
    public Stat(UiTheme theme, string caption)
    {
        ArgumentNullException.ThrowIfNull(theme);
        Theme = theme;
        _caption = (caption ?? string.Empty).ToUpperInvariant();
    }

    /// <summary>Gets the theme the stat draws with.</summary>
    public UiTheme Theme { get; }

    /// <summary>Gets or sets the value, upper-cased.</summary>
    public string Value { get => _value; set => _value = (value ?? string.Empty).ToUpperInvariant(); }

    /// <summary>
    /// Gets or sets the value's color. <see langword="null"/> draws the theme's text color (<see cref="UiTheme.Text"/>).
    /// </summary>
    public Bgra32? ValueColor { get; set; }

    /// <summary>
    /// Large: 13 px caption at 1.2 line height, 6 px gap, then ValueSize. Standard: an 11 px mono
    /// line, 6 px gap, then a fixed 24 px value. Standard ignores ValueSize.
    /// </summary>
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        if (Theme.Large)
        {
            float width = MathF.Max(
                UiPainter.MeasureLabel(Theme.Heading, _caption.AsSpan(), context.Px(13f), 0.14f),
                UiPainter.MeasureLabel(Theme.Heading, _value.AsSpan(), context.Px(ValueSize), 0.1f));
            // At the default 24 px value this is 13 × 1.2 + 6 + 24 = 45.6 px before scaling.
            return new UiVec2(width, context.Px(13f * 1.2f + 6f + ValueSize));
        }

        float tileWidth = MathF.Max(
            UiPainter.MeasureLabel(Theme.Mono, _caption.AsSpan(), context.Px(11f), 0.24f),
            UiPainter.MeasureLabel(Theme.Heading, _value.AsSpan(), context.Px(24f), 0.1f));
        float tileHeight = Theme.Mono.LineHeight(context.Px(11f)) + context.Px(6f + 24f);
        return new UiVec2(tileWidth, tileHeight);
    }

    protected override void OnDraw(UiPainter painter)
    {
        var context = painter.Context;

        if (Theme.Large)
        {
            float captionSize = context.Px(13f);
            // The caption band is 1.2 times its size, the same figure MeasureContent reserves.
            var captionBounds = new UiRect(Bounds.X, Bounds.Y, Bounds.Width, captionSize * 1.2f);

            painter.DrawLabel(Theme.Heading, _caption.AsSpan(),
                new UiVec2(Bounds.X, UiRowStyle.CapsCenterY(Theme.Heading, captionSize, captionBounds)),
                captionSize, Theme.TextSecondary, 0.14f);

            float valueSize = context.Px(ValueSize);
            var valueBounds = new UiRect(Bounds.X, captionBounds.Bottom + context.Px(6f), Bounds.Width, valueSize);

            painter.DrawLabel(Theme.Heading, _value.AsSpan(),
                new UiVec2(Bounds.X, UiRowStyle.CapsCenterY(Theme.Heading, valueSize, valueBounds)),
                valueSize, ValueColor ?? Theme.Text, 0.1f);
            return;
        }

        painter.DrawLabel(Theme.Mono, _caption.AsSpan(), Bounds.TopLeft, context.Px(11f), Theme.TextMuted, 0.24f);

        float height = context.Px(24f);
        // The value band starts below the mono caption line plus 6 px, mirroring the measured
        // height.
        var bounds = new UiRect(Bounds.X, Bounds.Y + Theme.Mono.LineHeight(context.Px(11f)) + context.Px(6f), Bounds.Width, height);

        painter.DrawLabel(Theme.Heading, _value.AsSpan(),
            new UiVec2(Bounds.X, UiRowStyle.CapsCenterY(Theme.Heading, height, bounds)),
            height, ValueColor ?? Theme.Text, 0.1f);
    }
}
