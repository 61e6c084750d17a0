/*
 * Draws a tile with an upper-cased caption, a content value (or a placeholder when empty) and an
 * optional detail line. Rendering takes one of two layouts. Under Theme.Large, DrawLarge draws
 * either a dashed frame with a centred plus icon for an empty slot, or a gradient card with a
 * caption tag for a filled one. Otherwise an outlined rectangle stacks its text up from the bottom
 * edge. Every colour fades with Visual.Appear, and a "hot" level, taken from focus or pointer
 * hover, blends unselected borders toward the accent colour.
 */
using FentaTec.Core.Graphics;
using FentaTec.UI.Animation;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit.Widgets;

public class SlotTile(UiTheme theme, string caption) : Control(theme)
{
    /// <summary>
    /// Upper-cased once at construction; a null caption becomes an empty string.
    /// </summary>
    public string Caption { get; } = (caption ?? string.Empty).ToUpperInvariant();

    /// <summary>
    /// Holds the placeholder whenever IsEmpty is true, so the drawing code can render this field
    /// without checking.
    /// </summary>
    private string _content = "EMPTY";

    /// <summary>
    /// The getter returns null rather than the placeholder. Setting null or "" marks the tile empty
    /// and restores the placeholder, while any other value is stored upper-cased, e.g. "rifle"
    /// reads back as "RIFLE".
    /// </summary>
    public string? Content
    {
        get => IsEmpty ? null : _content;
        set
        {
            IsEmpty = string.IsNullOrEmpty(value);
            _content = IsEmpty ? "EMPTY" : value!.ToUpperInvariant();
        }
    }

    public string Detail { get; set; } = string.Empty;
    /// <summary>
    /// Starts true to match the placeholder held in _content before Content is ever set.
    /// </summary>
    public bool IsEmpty { get; private set; } = true;
    public bool Selected { get; set; }

    /// <summary>
    /// Takes the full available width, and a height of at least 96 scaled pixels.
    /// </summary>
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
        new(available.X, MathF.Max(context.Px(96f), available.Y));

    protected override void OnDraw(UiPainter painter)
    {
        var layout = painter.Context;
        // Hovering gives full highlight even without focus, since hot is the greater of the focus
        // level and 1 for pointer-over.
        float appear = Visual.Appear, hot = MathF.Max(Visual.Focus, IsPointerOver ? 1f : 0f);
        if (Theme.Large)
        {
            DrawLarge(painter, appear, hot);
            return;
        }

        painter.FillRect(Bounds,
            UiPalette.Fade(Selected ? UiPalette.AccentAt(0.08f) : UiPalette.White(0.02f), appear),
            UiBlend.SourceOver);
        // A selected tile uses the plain accent; otherwise the theme border blends toward the
        // accent by hot.
        var border = Selected ? Theme.Accent : Interpolate.Lerp(Theme.Border, UiPalette.AccentAt(0.45f), hot);
        painter.StrokeRect(Bounds, layout.Px(1f), UiPalette.Fade(border, appear), UiBlend.SourceOver);
        // Under 110 scaled pixels the tile uses tighter padding and a smaller content size, so a
        // tile at the 96-pixel minimum height is always compact.
        bool compact = Bounds.Height < layout.Px(110f);
        var content = Bounds.Deflate(layout.Px(compact ? new Thickness(12f, 10f) : new Thickness(20f, 18f)));
        painter.DrawLabel(Theme.Mono, Caption, content.TopLeft, layout.Px(Theme.Large ? 13f : 12f),
            UiPalette.Fade(Selected ? Theme.Accent : Theme.Large ? Theme.TextSecondary : Theme.TextMuted, appear),
            Theme.Large ? 0.08f : 0.2f);
        float contentSize = layout.Px(compact ? 17f : 22f);
        float detailSize = layout.Px(Theme.Large ? 13f : 11f);
        // Text is laid out upward from the padded bottom edge: the detail goes lowest, then the
        // content above it.
        float bottom = content.Bottom;
        if (Detail.Length > 0)
        {
            painter.DrawLabel(Theme.Mono, Detail, new UiVec2(content.X, bottom - Theme.Mono.LineHeight(detailSize)), detailSize,
                UiPalette.Fade(Theme.Large ? Theme.TextSecondary : Theme.TextMuted, appear),
                Theme.Large ? 0.04f : 0.12f);
            // Raises the baseline for the content by the detail line height plus a 4-pixel gap.
            bottom -= Theme.Mono.LineHeight(detailSize) + layout.Px(4f);
        }

        var contentBounds = new UiRect(content.X, bottom - contentSize, content.Width, contentSize);
        var contentColor = IsEmpty ? Theme.Large ? Theme.TextMuted : Theme.TextDim : Theme.Text;
        // The clip keeps long content text from painting past the tile's edges.
        painter.PushClip(Bounds);
        painter.DrawLabel(Theme.Heading, _content,
            new UiVec2(content.X, UiRowStyle.CapsCenterY(Theme.Heading, contentSize, contentBounds)),
            contentSize, UiPalette.Fade(contentColor, appear), 0.14f);
        painter.PopClip();
    }

    private void DrawLarge(UiPainter painter, float appear, float hot)
    {
        var layout = painter.Context;
        var bounds = Bounds;
        float stroke = layout.Px(1f), pad = layout.Px(12f), labelSize = layout.Px(13f);
        // An empty slot gets a dim fill, a dashed outline, the caption at top-left, and a centred
        // plus icon beside the placeholder.
        if (IsEmpty)
        {
            painter.FillRect(bounds,
                UiPalette.Fade(Selected ? UiPalette.AccentAt(0.08f) : UiPalette.InkAt(0.25f), appear),
                UiBlend.SourceOver);
            var dash = UiPalette.Fade(Selected ? Theme.Accent
                : Interpolate.Lerp(UiPalette.White(0.22f), UiPalette.AccentAt(0.6f), hot), appear);
            float dashLength = layout.Px(4f);
            // Each step draws one dash and skips an equal gap, and the last dash is clamped at the
            // edge. For example, with a width of 26 and a dash of 4, the final cursor at 24 draws
            // a dash only 2 long.
            for (float cursor = bounds.X; cursor < bounds.Right; cursor += dashLength * 2f)
            {
                float segment = MathF.Min(dashLength, bounds.Right - cursor);
                painter.FillRect(new UiRect(cursor, bounds.Y, segment, stroke), dash, UiBlend.SourceOver);
                painter.FillRect(new UiRect(cursor, bounds.Bottom - stroke, segment, stroke), dash, UiBlend.SourceOver);
            }

            // Repeats the same dash pattern down the left and right edges.
            for (float cursor = bounds.Y; cursor < bounds.Bottom; cursor += dashLength * 2f)
            {
                float segment = MathF.Min(dashLength, bounds.Bottom - cursor);
                painter.FillRect(new UiRect(bounds.X, cursor, stroke, segment), dash, UiBlend.SourceOver);
                painter.FillRect(new UiRect(bounds.Right - stroke, cursor, stroke, segment), dash, UiBlend.SourceOver);
            }

            painter.DrawLabel(Theme.Mono, Caption, new UiVec2(bounds.X + pad, bounds.Y + pad), labelSize,
                UiPalette.Fade(Selected ? Theme.Accent : Theme.TextSecondary, appear), 0.04f);
            float plusSize = layout.Px(15f);
            float emptyTextWidth = UiPainter.MeasureLabel(Theme.Heading, _content, plusSize, 0.12f);
            float gap = layout.Px(8f), iconSize = layout.Px(12f);
            // The icon, the gap and the placeholder are measured as one group so the whole group
            // is centred horizontally.
            float cornerWidth = iconSize + gap + emptyTextWidth;
            float cornerX = bounds.Center.X - cornerWidth * 0.5f;
            var muted = UiPalette.Fade(Theme.TextMuted, appear);
            KitIcons.Draw(painter, KitIcon.Plus, new UiVec2(cornerX + iconSize * 0.5f, bounds.Center.Y), iconSize, muted);
            painter.DrawLabel(Theme.Heading, _content,
                new UiVec2(cornerX + iconSize + layout.Px(8f), UiRowStyle.CapsCenterY(Theme.Heading, plusSize, bounds)),
                plusSize, muted, 0.12f);
            return;
        }

        // A filled slot gets a vertical gradient whose alpha bytes scale with the appear level.
        var fill = new UiGradientStop[]
        {
            new(0f, Bgra32.FromRgba(34, 36, 36, (byte)(235 * appear))),
            new(1f, Bgra32.FromRgba(12, 14, 15, (byte)(245 * appear))),
        };
        painter.FillGradient(bounds, fill, UiGradientDirection.Vertical, UiBlend.SourceOver);
        // Selection thickens the border to 2 pixels and uses the plain accent.
        painter.StrokeRect(bounds, layout.Px(Selected ? 2f : 1f), UiPalette.Fade(Selected ? Theme.Accent
            : Interpolate.Lerp(UiPalette.White(0.16f), UiPalette.AccentAt(0.6f), hot), appear), UiBlend.SourceOver);
        // The tag width is the caption width plus 12 pixels, leaving 6 on each side, because the
        // caption is drawn at the tag's X plus 6.
        float tag = UiPainter.MeasureLabel(Theme.Mono, Caption, labelSize, 0.04f) + layout.Px(12f);
        var label = new UiRect(bounds.X + layout.Px(8f), bounds.Y + layout.Px(8f), tag, layout.Px(22f));
        painter.FillRect(label, UiPalette.InkAt(0.7f * appear), UiBlend.SourceOver);
        painter.DrawLabel(Theme.Mono, Caption,
            new UiVec2(label.X + layout.Px(6f), UiRowStyle.CenterY(Theme.Mono, labelSize, label)), labelSize,
            UiPalette.Fade(Selected ? Theme.Accent : Theme.Text, appear), 0.04f);

        float detailSize = layout.Px(13f);
        float bottom = bounds.Bottom - pad;
        if (Detail.Length > 0)
        {
            // The detail text is passed through TextFit.ToWidth with the inner width, meaning the
            // tile width minus the padding on both sides.
            painter.DrawLabel(Theme.Mono, TextFit.ToWidth(Theme.Mono, Detail, detailSize, bounds.Width - pad * 2f, 0f), new UiVec2(bounds.X + pad,
                bottom - Theme.Mono.LineHeight(detailSize)), detailSize, UiPalette.Fade(Theme.TextSecondary, appear),
                0.02f);
            bottom -= Theme.Mono.LineHeight(detailSize) + layout.Px(4f);
        }

        float contentSize = layout.Px(18f);
        // The content row is 0.74 of the font size tall and sits directly above the detail line or
        // the bottom padding; capitals are centred within it.
        var content = new UiRect(bounds.X + pad, bottom - contentSize * 0.74f, bounds.Width - pad * 2f,
            contentSize * 0.74f);
        painter.DrawLabel(Theme.Display, TextFit.ToWidth(Theme.Display, _content, contentSize, content.Width, 0.04f),
            new UiVec2(content.X, UiRowStyle.CapsCenterY(Theme.Display, contentSize, content)), contentSize,
            UiPalette.Fade(Theme.Text, appear), 0.04f);
    }
}
