/*
 * Provides a text-only tab button that can carry a numeric badge pill beside its caption. With
 * Badge at zero or below, both measuring and drawing defer entirely to Button. With a positive
 * badge, the measured width grows by an 8-unit gap plus BadgeWidth, and OnDraw paints the
 * underline, the caption, the pill and the number itself. ShowsUnderline controls both Button's
 * own underline, through DrawsSelectedUnderline, and the underline in the badge path.
 */
using System.Globalization;
using GarnoVik.Core.Graphics;
using GarnoVik.UI.Animation;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;
namespace GarnoVik.UI.Kit.Widgets;
public class HeaderTab : Button
{
    public HeaderTab(UiTheme theme, string text) : base(theme, text) {
        Accent = ButtonAccent.TextOnly;
        Padding = new Thickness(22f, 0f);
        TextSize = 21f;
    }
    public int Badge {
        get;
        set;
    }
    public Bgra32? BadgeColor {
        get;
        set;
    }
    public bool ShowsUnderline {
        get;
        set;
    } = true;
    protected override bool DrawsSelectedUnderline => ShowsUnderline;
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) {
        var caption = base.MeasureContent(context, available);
        if (Badge <= 0) {
            return caption;
        }
        return new UiVec2(caption.X + context.Px(8f) + BadgeWidth(context), caption.Y);
    }
    protected override void OnDraw(UiPainter painter) {
        if (Badge <= 0) {
            base.OnDraw(painter);
            return;
        }
        var context = painter.Context;
        var appear = Visual.Appear;
        // A selected tab always counts as fully focused, so its caption is drawn at TextBright
        // whatever Highlight is.
        var focus = MathF.Max(Highlight, Selected ? 1f : 0f);
        if (Selected && ShowsUnderline) {
            var barLeft = context.Px(Padding.Left);
            var barHeight = context.Px(2f);
            // The bar is inset by the left padding on both sides, and its width is clamped at zero
            // for tabs narrower than twice that padding.
            painter.FillRect(new UiRect(Bounds.X + barLeft, Bounds.Bottom - barHeight, MathF.Max(0f, Bounds.Width - barLeft * 2f), barHeight),
                UiPalette.Fade(Theme.Accent, appear));
        }
        // Shift the caption left by half of the gap plus badge so that
        // caption and badge are centred together as a pair.
        var badgeWidth = BadgeWidth(context);
        var gap = context.Px(8f);
        var pairShift = (gap + badgeWidth) * 0.5f;
        painter.PushTransform(UiTransform.Translate(-pairShift, 0f));
        DrawCaption(painter, IsEnabled ? Theme.TextMuted.Lerp(Theme.TextBright, focus) : Theme.TextDisabled, appear);
        painter.PopTransform();

        var captionWidth = UiPainter.MeasureLabel(Face, ShownText.AsSpan(), context.Px(CaptionSize), CaptionTracking);
        // The value is used as the pill's left edge: the caption centre is moved to Center.X −
        // pairShift, half the caption width reaches its right end, and then the gap follows. For
        // example, with a centre of 100, a gap of 8, a badge of 20 (shift 14) and a caption of 60,
        // the caption spans 56–116 and the pill spans 124–144, so the pair stays centred on 100.
        var pillCenterX = Bounds.Center.X - pairShift + captionWidth * 0.5f + gap;
        var pillHeight = context.Px(18f);
        var pillRect = new UiRect(pillCenterX, Bounds.Center.Y - pillHeight * 0.5f, badgeWidth, pillHeight);
        painter.FillRect(pillRect, UiPalette.Fade(BadgeColor ?? Theme.Accent, Visual.Appear));

        var badgeText = Badge.ToString(CultureInfo.InvariantCulture);
        var numberSize = context.Px(13f);
        var numberWidth = Theme.Mono.MeasureWidth(badgeText.AsSpan(), numberSize);
        // The number is centred horizontally in the pill by its measured width and vertically
        // through UiRowStyle.CenterY.
        painter.DrawText(Theme.Mono, badgeText.AsSpan(),
            new UiVec2(pillRect.Center.X - numberWidth * 0.5f, UiRowStyle.CenterY(Theme.Mono, numberSize, pillRect)),
            numberSize, Theme.OnAccent);
    }
    /// <summary>
    /// The result is at least 20 units, or the mono width of the number at size 13 plus 10 units of
    /// padding when that is larger. Both MeasureContent and OnDraw call it, so the laid-out width
    /// and the painted pill agree.
    /// </summary>
    private float BadgeWidth(LayoutContext context)
    {
        var text = Badge.ToString(CultureInfo.InvariantCulture);
        return MathF.Max(context.Px(20f), Theme.Mono.MeasureWidth(text.AsSpan(), context.Px(13f)) + context.Px(10f));
    }
}
