/*
 * Draws one list row in one of two layouts, chosen on every draw by Theme.Large. OnUpdate pushes
 * Selected into a spring, and both draw paths read the spring's Value to scale the selection fill,
 * the accent rail and the colour blends, so Selected shows only after an update. Each path caches
 * the uppercase title by string reference, then places the badge, title, tag and mark from left
 * and right edges that move toward each other.
 */
using FentaTec.Core.Graphics;
using FentaTec.UI.Animation;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.UI.Widgets;

/// <summary>
/// A list row that spells its contents out: a badge, an uppercase title, and a tag and mark on
/// the right. Selection slides in with a spring; hover and focus lift the fill.
/// With <see cref="UiTheme.Large"/> the row uses the roomier layout with a fitted title;
/// otherwise it draws a compact row with a gradient selection fill and a diamond beside the tag.
/// </summary>
public class ListCard : Control
{
    /// <summary>
    /// Selection progress from 0 to 1, retargeted each update and read by both draw paths.
    /// </summary>
    private readonly Spring _slide = new(0f, 0.08f);
    /// <summary>
    /// Holds the Title instance that _titleUpper was built from; it starts null, so the first draw
    /// always builds the uppercase copy.
    /// </summary>
    private string _titleSource;
    private string _titleUpper = string.Empty;

    public ListCard(UiTheme theme, string badge, string title)
        : base(theme)
    {
        // Null arguments become empty strings so the draw paths can call AsSpan and
        // ToUpperInvariant on them.
        Badge = badge ?? string.Empty;
        Title = title ?? string.Empty;
    }

    public string Badge { get; set; }
    public string Title { get; set; }

    /// <summary>The right-aligned marker text; empty shows nothing.</summary>
    public string Tag { get; set; } = string.Empty;

    /// <summary>
    /// Colours the tag text and, in the large layout, the Open and fallback marks; a disabled row
    /// uses TextDisabled instead.
    /// </summary>
    public Bgra32 TagColor { get; set; } = Bgra32.FromRgb(0x96, 0xA2, 0xAC);

    /// <summary>The row's mark, drawn as a shape beside the tag in the large layout.</summary>
    public ListCardMark Mark { get; set; }

    /// <summary>
    /// Has a visible effect only after the next OnUpdate moves the spring toward 1 or 0.
    /// </summary>
    public bool Selected { get; set; }

    /// <summary>Design units; the height is laid out here regardless of available space.</summary>
    public float RowHeight { get; set; } = 84f;

    /// <summary>
    /// Design units, converted with Px in both layouts.
    /// </summary>
    public float TitleSize { get; set; } = 28f;

    /// <summary>
    /// Width fills what is offered and the height comes only from RowHeight; the available height
    /// is ignored.
    /// </summary>
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
        => new(available.X, context.Px(RowHeight));

    protected override void OnUpdate(float elapsedSeconds)
    {
        base.OnUpdate(elapsedSeconds);
        // The target is set before Update so the same frame already moves toward the new state.
        _slide.Target = Selected ? 1f : 0f;
        _slide.Update(elapsedSeconds);
    }

    private void DrawLarge(UiPainter painter)
    {
        LayoutContext context = painter.Context;
        float appear = Visual.Appear;
        float selected = _slide.Value;
        // The hover lift is the larger of focus and pointer-over, faded out as selection grows:
        // with the pointer over and selected at 0.25, hover is 0.75, and a fully selected row
        // draws no hover fill.
        float hover = MathF.Max(Visual.Focus, IsPointerOver ? 1f : 0f) * (1f - selected);

        UiRect b = Bounds;
        // Rows under 60 design units use the smaller inset, badge advance and mark size, and leave
        // the tag out.
        bool compact = RowHeight < 60f;
        // Skips the selection layers while the spring is within a hair of zero.
        if (selected > 0.001f)
        {
            painter.FillRect(b, UiPalette.AccentAt(0.13f * selected * appear), UiBlend.AlphaBlend);
            painter.StrokeRect(b, context.Px(1f), UiPalette.AccentAt(0.45f * selected * appear), UiBlend.AlphaBlend);
            painter.FillRect(new UiRect(b.X, b.Y, context.Px(4f), b.Height), UiPalette.Fade(Theme.Accent, selected * appear), UiBlend.AlphaBlend);
        }
        if (hover > 0.001f)
        {
            painter.FillRect(b, UiPalette.White(0.07f * hover * appear), UiBlend.AlphaBlend);
        }
        // A one-pixel divider along the bottom edge, drawn whatever the state.
        painter.FillRect(new UiRect(b.X, b.Bottom - context.Px(1f), b.Width, context.Px(1f)), UiPalette.White(0.07f * appear), UiBlend.AlphaBlend);

        float inset = context.Px(compact ? 12f : 20f);
        float markSize = context.Px(compact ? 14f : 15f);
        float titleSize = context.Px(TitleSize);
        float left = b.X + inset;
        Bgra32 headerColor = IsEnabled ? Interpolate.Lerp(Theme.TextMuted, Theme.Accent, selected) : Theme.TextDisabled;

        painter.DrawText(Theme.Mono, Badge.AsSpan(), new UiVec2(left, UiRowStyle.CenterY(Theme.Mono, markSize, b)), markSize, UiPalette.Fade(headerColor, appear));
        // The title starts a fixed distance after the badge, whatever the badge's measured width.
        left += context.Px(compact ? 32f : 48f);

        // The right edge moves left as the tag and mark are placed, so the title gets whatever
        // width remains.
        float right = b.Right - inset;
        Bgra32 accent = UiPalette.Fade(IsEnabled ? TagColor : Theme.TextDisabled, appear);
        if (Tag.Length > 0 && !compact)
        {
            float tagSize = context.Px(14f);
            float width = UiPainter.MeasureLabel(Theme.Heading, Tag.AsSpan(), tagSize, 0.08f);
            painter.DrawLabel(Theme.Heading, Tag.AsSpan(), new UiVec2(right - width, UiRowStyle.CapsCenterY(Theme.Heading, tagSize, b)), tagSize, accent, 0.08f);
            // Leaves a 6-unit gap between the tag and whatever is placed to its left.
            right -= width + context.Px(6f);
        }
        if (Mark != ListCardMark.None)
        {
            float size = context.Px(compact ? 16f : 14f);
            // Centres the mark half its size left of the current right edge, at the row's vertical
            // middle.
            var mark = new UiVec2(right - size * 0.5f, b.Center.Y);
            // The stroke is at least one pixel; a 14-pixel mark gives 14 × 0.13 = 1.82.
            float stroke = MathF.Max(1f, size * 0.13f);
            float half = size * 0.5f;
            // Done draws a two-segment check in the Success colour, Open draws a right-pointing
            // filled triangle, and any other mark draws a rectangle with a three-line bracket
            // above it.
            switch (Mark)
            {
                case ListCardMark.Done:
                {
                    Bgra32 done = UiPalette.Fade(IsEnabled ? Theme.Success : Theme.TextDisabled, appear);
                    painter.StrokeLine(new UiVec2(mark.X - half, mark.Y), new UiVec2(mark.X - half * 0.3f, mark.Y + half * 0.65f), stroke, done);
                    painter.StrokeLine(new UiVec2(mark.X - half * 0.3f, mark.Y + half * 0.65f), new UiVec2(mark.X + half, mark.Y - half * 0.65f), stroke, done);
                    break;
                }
                case ListCardMark.Open:
                    painter.FillTriangle(
                        new UiVec2(mark.X - half * 0.6f, mark.Y - half * 0.75f),
                        new UiVec2(mark.X + half * 0.7f, mark.Y),
                        new UiVec2(mark.X - half * 0.6f, mark.Y + half * 0.75f),
                        accent);
                    break;
                default:
                    painter.StrokeRect(new UiRect(mark.X - half * 0.75f, mark.Y - half * 0.1f, half * 1.5f, half * 1.05f), stroke, accent, UiBlend.AlphaBlend);
                    painter.StrokeLine(new UiVec2(mark.X - half * 0.45f, mark.Y - half * 0.1f), new UiVec2(mark.X - half * 0.45f, mark.Y - half * 0.7f), stroke, accent);
                    painter.StrokeLine(new UiVec2(mark.X + half * 0.45f, mark.Y - half * 0.1f), new UiVec2(mark.X + half * 0.45f, mark.Y - half * 0.7f), stroke, accent);
                    painter.StrokeLine(new UiVec2(mark.X - half * 0.45f, mark.Y - half * 0.7f), new UiVec2(mark.X + half * 0.45f, mark.Y - half * 0.7f), stroke, accent);
                    break;
            }
            // Reserves the mark's width plus a 10-unit gap before the title's limit is taken.
            right -= size + context.Px(10f);
        }

        // Compares by reference, so the uppercase copy is rebuilt only when Title is assigned a
        // different string instance.
        if (!ReferenceEquals(_titleSource, Title))
        {
            _titleSource = Title;
            _titleUpper = Title.ToUpperInvariant();
        }
        Bgra32 titleColor = IsEnabled ? Theme.Text : Theme.TextDisabled;
        // Fits the title to the width left between the badge and the tag or mark.
        string title = TextFit.ToWidth(Theme.Heading, _titleUpper, titleSize, right - left);
        painter.DrawLabel(Theme.Heading, title.AsSpan(), new UiVec2(left, UiRowStyle.CapsCenterY(Theme.Heading, titleSize, b)), titleSize, UiPalette.Fade(titleColor, appear), 0.06f);
    }

    protected override void OnDraw(UiPainter painter)
    {
        // Checked on every draw, so a theme change switches layouts without rebuilding the row.
        if (Theme.Large)
        {
            DrawLarge(painter);
            return;
        }

        LayoutContext context = painter.Context;
        float appear = Visual.Appear;
        float selected = _slide.Value;
        float hover = MathF.Max(Visual.Focus, IsPointerOver ? 1f : 0f) * (1f - selected);

        UiRect b = Bounds;
        if (selected > 0.001f)
        {
            // A horizontal accent gradient, strongest on the left, with both stops scaled by
            // selection and appearance.
            painter.FillGradient(b,
            [
                new UiGradientStop(0f, UiPalette.AccentAt(0.16f * selected * appear)),
                new UiGradientStop(1f, UiPalette.AccentAt(0.02f * selected * appear)),
            ], UiGradientDirection.Horizontal, UiBlend.AlphaBlend);
            painter.FillRect(new UiRect(b.X, b.Y, context.Px(3f), b.Height), UiPalette.Fade(Theme.Accent, selected * appear), UiBlend.AlphaBlend);
        }
        if (hover > 0.001f)
        {
            painter.FillRect(b, UiPalette.White(0.05f * hover * appear), UiBlend.AlphaBlend);
        }
        painter.FillRect(new UiRect(b.X, b.Bottom - context.Px(1f), b.Width, context.Px(1f)), UiPalette.White(0.06f * appear), UiBlend.AlphaBlend);

        float headerSize = context.Px(14f);
        float titleSize = context.Px(TitleSize);
        float tagSize = context.Px(11f);
        float left = b.X + context.Px(28f);
        // The badge colour moves from TextDim to Accent as the row becomes selected.
        Bgra32 headerColor = IsEnabled ? Interpolate.Lerp(Theme.TextDim, Theme.Accent, selected) : Theme.TextDisabled;
        // The title brightens with hover first and then with selection, reaching TextBright at
        // full selection.
        Bgra32 titleColor = IsEnabled
            ? Interpolate.Lerp(Interpolate.Lerp(Theme.TextSecondary, Theme.TextBright, hover), Theme.TextBright, selected)
            : Theme.TextDisabled;

        painter.DrawText(Theme.Mono, Badge.AsSpan(), new UiVec2(left, UiRowStyle.CenterY(Theme.Mono, headerSize, b)), headerSize, UiPalette.Fade(headerColor, appear));
        left += context.Px(48f);

        if (!ReferenceEquals(_titleSource, Title))
        {
            _titleSource = Title;
            _titleUpper = Title.ToUpperInvariant();
        }
        // The compact title is drawn at full length, without the width fitting used by the large
        // layout.
        painter.DrawLabel(Theme.Heading, _titleUpper.AsSpan(), new UiVec2(left, UiRowStyle.CapsCenterY(Theme.Heading, titleSize, b)), titleSize, UiPalette.Fade(titleColor, appear), 0.06f);

        if (Tag.Length > 0)
        {
            float right = b.Right - context.Px(24f);
            float width = UiPainter.MeasureLabel(Theme.Mono, Tag.AsSpan(), tagSize, 0.18f);
            Bgra32 tag = UiPalette.Fade(IsEnabled ? TagColor : Theme.TextDisabled, appear);
            painter.DrawLabel(Theme.Mono, Tag.AsSpan(), new UiVec2(right - width, UiRowStyle.CenterY(Theme.Mono, tagSize, b)), tagSize, tag, 0.18f);
            // A diamond sits 11 units left of the tag text, in the tag's colour.
            painter.FillDiamond(new UiVec2(right - width - context.Px(11f), b.Center.Y), context.Px(6f), tag);
        }
    }
}
