/*
 * Draws a one-line status strip: a chrome fill with a hairline border along its top, text segments
 * placed from the right edge leftward in small muted text, and the message label in whatever width
 * the segments leave on the left. Measuring takes the full available width, or zero when it is
 * unbounded, and the theme's fixed status bar height.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Graphics;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Editor.Widgets;

/// <summary>The strip at the foot of a document. <see cref="Segments"/> are right-aligned;
/// <see cref="Message"/> fills the rest.</summary>
public sealed class StatusBar : EditorElement
{
    public StatusBar(EditorTheme theme) : base(theme) { }

    public string Message { get; set; } = string.Empty;

    /// <summary>The message's color, or null for the ambient `TextMuted`.</summary>
    public Bgra32? MessageColor { get; set; }

    public List<string> Segments { get; } = [];

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
        new(float.IsFinite(available.X) ? available.X : 0, Theme.StatusBarHeight);

    protected override void OnDraw(UiPainter painter)
    {
        painter.FillRect(Bounds, Theme.Chrome);
        painter.FillRect(new UiRect(Bounds.X, Bounds.Y, Bounds.Width, Theme.Hairline), Theme.Border);
        float right = Bounds.Right - Theme.Padding;
        foreach (string segment in Segments)
        {
            float width = Theme.SmallFont.MeasureWidth(segment, Theme.SmallTextSize);
            float y = MathF.Round(Bounds.Y + (Bounds.Height - Theme.SmallFont.LineHeight(Theme.SmallTextSize)) * 0.5f);
            painter.DrawText(Theme.SmallFont, segment, new UiVec2(right - width, y), Theme.SmallTextSize, Theme.TextMuted);
            // Each segment pushes the next one left by its own width plus an 18 DIP gap, so after
            // the loop right marks where the message area ends.
            right -= width + Theme.Px(18);
        }
        float left = Bounds.X + Theme.Padding;
        // The width is clamped at zero, so segments wider than the bar leave the message an empty
        // rect.
        EditorDraw.Label(painter, Theme, Message, new UiRect(left, Bounds.Y, MathF.Max(0, right - left), Bounds.Height), MessageColor ?? Theme.TextMuted);
    }
}
