/*
 * Shows a single key cap drawn by KitDraw, as an element that takes no hit testing. MeasureContent
 * and OnDraw call MeasureKeyCap with the same Key and TextSize, so the laid-out size matches the
 * painted cap. The cap is left-aligned and vertically centred within the bounds.
 */
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;
namespace GarnoVik.UI.Kit.Widgets;
public class KeyCapLabel : UiElement
{
    public KeyCapLabel(UiTheme theme, string key, KeyCapStyle style = KeyCapStyle.Header) {
        ArgumentNullException.ThrowIfNull(theme);

        Theme = theme;
        Key = key ?? string.Empty;
        Style = style;
        IsHitTestVisible = false;
    }
    public UiTheme Theme {
        get;
    }
    public string Key {
        get;
        set;
    }
    public KeyCapStyle Style {
        get;
        set;
    }
    public float TextSize {
        get;
        set;
    } = 12f;
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) {
        return KitDraw.MeasureKeyCap(context, Theme, Key, TextSize);
    }
    protected override void OnDraw(UiPainter painter) {
        var capSize = KitDraw.MeasureKeyCap(painter.Context, Theme, Key, TextSize);
        KitDraw.KeyCap(painter, Theme, Key, new UiVec2(Bounds.X, Bounds.Center.Y - capSize.Y * 0.5f), Style, TextSize);
    }
}
