/*
 * Draws an identity badge: a square emblem holding the name's first letter against the right edge,
 * and to its left a right-aligned stack of a small mono caption over the name. The name is stored
 * in uppercase, and its initial is derived each time the name is set. Appear fades every colour,
 * and focus, from the animated value or hover, only brightens the name.
 */
using GarnoVik.Core.Graphics;
using GarnoVik.UI.Animation;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;
namespace GarnoVik.UI.Kit.Widgets;
public class OperativeBadge : Control
{
    private string _name = string.Empty;
    private string _initial = string.Empty;
    public OperativeBadge(UiTheme theme, string name)
        : base(theme) {
        Name = name;
    }
    public string Name {
        get => _name;
        set {
            _name = (value ?? string.Empty).ToUpperInvariant();
            // An empty name shows "?" in the emblem.
            _initial = _name.Length > 0 ? _name[..1] : "?";
        }
    }
    public string Caption {
        get;
        set;
    } = "OPERATIVE";
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) {
        var caption = UiPainter.MeasureLabel(Theme.Mono, Caption.AsSpan(), context.Px(10f), 0.3f);
        var name = UiPainter.MeasureLabel(Theme.Heading, _name.AsSpan(), context.Px(21f), 0.16f);
        // The extra 50 units cover the 36-unit emblem plus the 14-unit gap before the text. The
        // height is fixed at 36 to match the emblem.
        return new UiVec2(MathF.Max(caption, name) + context.Px(50f), context.Px(36f));
    }
    protected override void OnDraw(UiPainter painter) {
        var context = painter.Context;
        var appear = Visual.Appear;
        var focus = MathF.Max(Visual.Focus, IsPointerOver ? 1f : 0f);
        var side = context.Px(36f);
        // The emblem is a 36-unit square, flush with the right edge and vertically centred.
        var emblem = new UiRect(Bounds.Right - side, Bounds.Center.Y - side * 0.5f, side, side);
        painter.FillRect(emblem, UiPalette.AccentAt(0.08f * appear));
        painter.StrokeRect(emblem, context.Px(1f), UiPalette.Fade(Theme.Accent, appear));
        var initialSize = context.Px(18f);
        var initialWidth = Theme.Display.MeasureWidth(_initial.AsSpan(), initialSize);
        painter.DrawText(Theme.Display, _initial.AsSpan(), new UiVec2(emblem.Center.X - initialWidth * 0.5f, UiRowStyle.CapsCenterY(Theme.Display, initialSize, emblem)),
            initialSize, UiPalette.Fade(Theme.Accent, appear));

        // Right-aligned: the caption reads as a label over the name.
        var textRight = emblem.X - context.Px(14f);
        var captionSize = context.Px(10f);
        var nameSize = context.Px(21f);
        var gap = context.Px(4f);
        // The stack is the mono line height at size 10, plus a 4-unit gap, plus the name size of
        // 21, and it is centred vertically in the bounds.
        var stackHeight = Theme.Mono.LineHeight(captionSize) + gap + nameSize;
        var stackTop = Bounds.Center.Y - stackHeight * 0.5f;
        var captionWidth = UiPainter.MeasureLabel(Theme.Mono, Caption.AsSpan(), captionSize, 0.3f);
        painter.DrawLabel(Theme.Mono, Caption.AsSpan(), new UiVec2(textRight - captionWidth, stackTop), captionSize,
            UiPalette.Fade(Theme.TextMuted, appear), 0.3f);
        var nameWidth = UiPainter.MeasureLabel(Theme.Heading, _name.AsSpan(), nameSize, 0.16f);
        // The name rectangle starts below the caption line and the gap, and is exactly as wide as
        // the measured name so that its right edge lines up with the caption's.
        var nameRect = new UiRect(textRight - nameWidth, stackTop + Theme.Mono.LineHeight(captionSize) + gap, nameWidth, nameSize);
        var nameColor = Theme.Text.Lerp(Theme.TextBright, focus);
        painter.DrawLabel(Theme.Heading, _name.AsSpan(), new UiVec2(nameRect.X, UiRowStyle.CapsCenterY(Theme.Heading, nameSize, nameRect)),
            nameSize, UiPalette.Fade(nameColor, appear), 0.16f);
    }
}
