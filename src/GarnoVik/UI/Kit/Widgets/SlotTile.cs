/*
 * Draws a selectable tile with a small caption at the top and a large content label near the
 * bottom, with an optional detail line beneath it. The Content setter upper-cases its value and
 * treats null or empty as empty. While empty, the tile draws the placeholder "EMPTY" in a dimmer
 * colour. Every colour is faded by the appear value, and the border blends toward the accent as
 * hover or focus rises unless the tile is selected.
 */
using System;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Input;
using GarnoVik.UI.Animation;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Text;
using GarnoVik.UI.Widgets;

namespace GarnoVik.UI.Kit.Widgets;

public class SlotTile(UiTheme theme, string caption) : Control(theme)
{
    private string _content = "EMPTY";

    public string Caption { get; } = (caption ?? string.Empty).ToUpperInvariant();

    public string Content
    {
        // Returns null while empty, so callers never read back the placeholder text.
        get => IsEmpty ? null : _content;
        set
        {
            IsEmpty = string.IsNullOrEmpty(value);
            _content = IsEmpty ? "EMPTY" : value.ToUpperInvariant();
        }
    }

    public string Detail { get; set; } = string.Empty;
    public bool IsEmpty { get; private set; } = true;
    public bool Selected { get; set; }

    protected override UiVec2 MeasureContent(
        GarnoVik.UI.Layout.LayoutContext context, UiVec2 available)
    {
        // Takes the full available width and at least Px(96) of height.
        return new UiVec2(available.X, MathF.Max(context.Px(96.0f), available.Y));
    }

    protected override void OnDraw(UiPainter painter)
    {
        var context = painter.Context;
        float appear = Visual.Appear;
        float hover = MathF.Max(Visual.Focus, IsPointerOver ? 1.0f : 0.0f);
        painter.FillRect(Bounds, UiPalette.Fade(
            Selected ? UiPalette.AccentAt(0.08f) : UiPalette.White(0.02f), appear), UiBlend.Alpha);
        var border = Selected ? Theme.Accent : Interpolate.Lerp(
            Theme.Border, UiPalette.AccentAt(0.45f), hover);
        painter.StrokeRect(Bounds, context.Px(1.0f), UiPalette.Fade(border, appear), UiBlend.Alpha);
        var inner = Bounds.Deflate(context.Px(
            new Thickness(20.0f, 18.0f)));
        painter.DrawLabel(Theme.Mono, Caption.AsSpan(), inner.TopLeft,
            context.Px(12.0f), UiPalette.Fade(
            Selected ? Theme.Accent : Theme.TextMuted, appear), 0.2f);
        float captionHeight = context.Px(22.0f);
        float detailSize = context.Px(11.0f);
        float bottom = inner.Bottom;
        // With a detail line, the content label moves up by one detail line height plus Px(4) so
        // the two do not overlap.
        if (Detail.Length > 0)
        {
            painter.DrawLabel(Theme.Mono, Detail.AsSpan(), new UiVec2(
                inner.X, bottom - Theme.Mono.LineHeight(detailSize)),
                detailSize, UiPalette.Fade(Theme.TextMuted, appear), 0.12f);
            bottom -= Theme.Mono.LineHeight(detailSize) + context.Px(4.0f);
        }
        var captionBounds = new UiRect(
            inner.X, bottom - captionHeight, inner.Width, captionHeight);
        var content = IsEmpty ? Theme.TextDim : Theme.Text;
        // Clipping to the tile keeps long content text from drawing past its border.
        painter.PushClip(Bounds);
        painter.DrawLabel(Theme.Heading, _content.AsSpan(), new UiVec2(
            inner.X, UiRowStyle.CapsCenterY(Theme.Heading, captionHeight,
            captionBounds)), captionHeight, UiPalette.Fade(content, appear), 0.14f);
        painter.PopClip();
    }
}
