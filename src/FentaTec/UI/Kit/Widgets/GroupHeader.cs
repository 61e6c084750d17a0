using System;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit.Widgets;

/// <summary>
/// A mid-weight heading: a small amber mono caption and a hairline rule that stretches to the lane's
/// end. On a <see cref="UiTheme.Large"/> theme it draws the caption in the heading face instead, with a
/// gray rule trailing it.
/// </summary>
public class GroupHeader : UiElement
{
    /// <summary>
    /// The title is upper-cased on every path in and used as stored.
    /// </summary>
    private string _upper;

    /// <summary>Initializes a new instance of the <see cref="GroupHeader"/> class.</summary>
    public GroupHeader(UiTheme theme, string title)
    {
        ArgumentNullException.ThrowIfNull(theme);
        Theme = theme;
        _upper = (title ?? string.Empty).ToUpperInvariant();
    }

    /// <summary>Gets the theme the header draws with.</summary>
    public UiTheme Theme { get; }

    /// <summary>Gets or sets the heading text, upper-cased — mono at the caption size, the heading face on a large theme.</summary>
    public string Title { get => _upper; set => _upper = (value ?? string.Empty).ToUpperInvariant(); }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        // Both branches take the full available width so the rule can reach the lane's end.
        return Theme.Large
            ? new UiVec2(available.X, context.Px(24f))
            : new UiVec2(available.X, Theme.Mono.LineHeight(context.Px(11f)) + context.Px(10f));
    }

    protected override void OnDraw(UiPainter painter)
    {
        var context = painter.Context;

        if (Theme.Large)
        {
            // The caption steps from 14 to 16 px once the theme's body text reaches 18 px.
            float size = context.Px(Theme.BodyTextSize < 18f ? 14f : 16f);
            var at = painter.DrawLabel(Theme.Heading, _upper.AsSpan(),
                new UiVec2(Bounds.X, UiRowStyle.CapsCenterY(Theme.Heading, size, Bounds)),
                size, Theme.TextSecondary, 0.14f);

            // Deep gray — the rule steps back from the caption it trails.
            float trailStart = at.X + context.Px(14f);

            // A caption that fills the lane leaves no room, and a negative-width rule is never
            // drawn.
            if (trailStart < Bounds.Right)
            {
                painter.FillRect(
                    new UiRect(trailStart, Bounds.Center.Y, Bounds.Right - trailStart, context.Px(1f)),
                    UiPalette.White(0.12f));
            }

            return;
        }

        float eyebrowSize = context.Px(11f);
        float row = Theme.Mono.LineHeight(eyebrowSize);

        var label = painter.DrawLabel(Theme.Mono, _upper.AsSpan(),
            Bounds.TopLeft, eyebrowSize, Theme.Accent, 0.28f);

        // The rule begins 12 px after the caption's end and is skipped when that passes the right
        // edge.
        float ruleStart = label.X + context.Px(12f);

        if (ruleStart < Bounds.Right)
        {
            painter.FillRect(
                new UiRect(ruleStart, Bounds.Y + row * 0.5f, Bounds.Right - ruleStart, context.Px(1f)),
                Theme.Border);
        }
    }
}
