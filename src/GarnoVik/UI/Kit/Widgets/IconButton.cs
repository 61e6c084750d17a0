/*
 * Draws a KitIcon button, with an optional uppercase caption stacked under the icon, in one of
 * three looks chosen by Style. Hover and the animated focus combine into one focus value that
 * drives the background and the icon colour. The size is the fixed Size property, 46×36 by
 * default, scaled through Px, and it does not depend on the available space.
 */
using GarnoVik.Core.Graphics;
using GarnoVik.UI.Animation;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;
namespace GarnoVik.UI.Kit.Widgets;
public class IconButton : Control
{
    private string _caption = string.Empty;
    public IconButton(UiTheme theme, KitIcon icon, string caption = "")
        : base(theme) {
        Icon = icon;
        Caption = caption;
    }
    public KitIcon Icon {
        get;
        set;
    }
    public string Caption {
        get => _caption;
        set => _caption = (value ?? string.Empty).ToUpperInvariant();
    }
    public UiVec2 Size {
        get;
        set;
    } = new(46f, 36f);
    public IconButtonStyle Style {
        get;
        set;
    }
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
        new(context.Px(Size.X), context.Px(Size.Y));
    protected override void OnDraw(UiPainter painter) {
        var context = painter.Context;
        var appear = Visual.Appear;
        // The pointer being over the button forces full focus, and otherwise the animated
        // Visual.Focus applies.
        var focus = MathF.Max(Visual.Focus, IsPointerOver ? 1f : 0f);
        Bgra32 iconColor;
        switch (Style) {
            case IconButtonStyle.ChromeClose:
                // The close style fills the whole bounds with a fixed colour whose alpha is 255 ×
                // focus × appear. It is skipped when focus is near zero.
                if (focus > 0.001f) {
                    painter.FillRect(Bounds, Bgra32.FromRgba(196, 55, 42, (byte)(255f * focus * appear)));
                }
                iconColor = Theme.TextMuted.Lerp(Theme.TextBright, focus);
                break;
            case IconButtonStyle.Tile:
                // Tile draws a glass background whose border moves from faint white toward the
                // accent as focus rises.
                KitDraw.Glass(painter, Theme, Bounds, UiPalette.Ink.WithAlpha(140), 14f,
                    UiPalette.White(0.12f).Lerp(Theme.Accent, focus));
                iconColor = Theme.Text.Lerp(Theme.Accent, focus);
                break;
            default:
                if (focus > 0.001f) {
                    painter.FillRect(Bounds, UiPalette.White(0.06f * focus * appear));
                }
                iconColor = Theme.TextMuted.Lerp(Theme.TextBright, focus);
                break;
        }
        // Disabled buttons replace the style colour with TextDisabled, and the appear fade applies
        // in every case.
        iconColor = UiPalette.Fade(IsEnabled ? iconColor : Theme.TextDisabled, appear);
        if (Caption.Length == 0) {
            // A Tile icon without a caption is drawn at 20 units, and the other styles at 11.
            KitIcons.Draw(painter, Icon, Bounds.Center, context.Px(Style == IconButtonStyle.Tile ? 20f : 11f), iconColor);
            return;
        }
        var iconSize = context.Px(20f);
        var captionSize = context.Px(16f);
        var gap = context.Px(8f);
        // The caption takes a band of 0.7 × its size. With an icon of 20, a gap of 8 and a caption
        // of 16, the stack is 20 + 8 + 11.2 = 39.2, and its top sits 19.6 above the centre.
        var stackHeight = iconSize + gap + captionSize * 0.7f;
        var stackTop = Bounds.Center.Y - stackHeight * 0.5f;
        KitIcons.Draw(painter, Icon, new UiVec2(Bounds.Center.X, stackTop + iconSize * 0.5f), iconSize, iconColor);
        var captionWidth = UiPainter.MeasureLabel(Theme.Heading, Caption.AsSpan(), captionSize, 0.18f);
        var captionRect = new UiRect(Bounds.X, stackTop + iconSize + gap, Bounds.Width, captionSize * 0.7f);
        // The caption is centred horizontally using a width measured with the same face, size and
        // 0.18 tracking as the draw call.
        painter.DrawLabel(Theme.Heading, Caption.AsSpan(), new UiVec2(Bounds.Center.X - captionWidth * 0.5f, UiRowStyle.CapsCenterY(Theme.Heading, captionSize, captionRect)),
            captionSize, iconColor, 0.18f);
    }
}
