/*
 * Renders a section title in uppercase in the theme's mono face and accent colour, followed by a
 * thin horizontal rule across the remaining width. The title is uppercased once when stored, and
 * null becomes empty. Measuring claims all available width and a height of the label's line height
 * plus 10 units.
 */
using GarnoVik.Core.Graphics;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Text;
using GarnoVik.UI.Widgets;
namespace GarnoVik.UI.Kit.Widgets;
public class GroupHeader : UiElement
{
    private string _upper;
    public GroupHeader(UiTheme theme, string title) {
        ArgumentNullException.ThrowIfNull(theme);

        Theme = theme;
        _upper = (title ?? string.Empty).ToUpperInvariant();
    }
    public UiTheme Theme {
        get;
    }
    public string Title {
        get => _upper;
        set => _upper = (value ?? string.Empty).ToUpperInvariant();
    }
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) {
        return new UiVec2(available.X, Theme.Mono.LineHeight(context.Px(11f)) + context.Px(10f));
    }
    protected override void OnDraw(UiPainter painter) {
        var context = painter.Context;
        var labelSize = context.Px(11f);
        var lineHeight = Theme.Mono.LineHeight(labelSize);
        var end = painter.DrawLabel(Theme.Mono, _upper.AsSpan(), Bounds.TopLeft, labelSize, Theme.Accent, 0.28f);
        var underlineStart = end.X + context.Px(12f);
        // The rule starts 12 units after the label's end and sits at half the line height. If the
        // label already reaches the right edge, no rule is drawn.
        if (underlineStart < Bounds.Right) {
            painter.FillRect(new UiRect(underlineStart, Bounds.Y + lineHeight * 0.5f, Bounds.Right - underlineStart, context.Px(1f)), Theme.Border);
        }
    }
}
