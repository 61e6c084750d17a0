/*
 * Draws a hairline, vertical or horizontal, Px(1f) thick; its length comes from Length in design
 * pixels, or from the whole available space along its orientation when Length is zero or less.
 */
using FentaTec.Core.Graphics;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit.Widgets;

/// <summary>A hairline keyline.</summary>
public class Rule : UiElement {
    public Orientation Orientation { get; set; } = Orientation.Vertical;
    public float Length { get; set; } = 32f;
    public Bgra32 Color { get; set; } = UiPalette.White(0.12f);

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) {
        var along = Length > 0f ? context.Px(Length)
            : Orientation == Orientation.Vertical ? available.Y : available.X;
        return Orientation == Orientation.Vertical
            ? new UiVec2(context.Px(1f), along) : new UiVec2(along, context.Px(1f));
    }

    protected override void OnDraw(UiPainter painter) {
        var line = painter.Context.Px(1f);
        // The line is centred across the arranged box, so a wider box still shows a thin line in
        // its middle: where Px(1f) is 1, a 10-wide box at X 0 fills X 4.5 to 5.5.
        var rect = Orientation == Orientation.Vertical
            ? new UiRect(Bounds.Center.X - line * 0.5f, Bounds.Y, line, Bounds.Height)
            : new UiRect(Bounds.X, Bounds.Center.Y - line * 0.5f, Bounds.Width, line);
        painter.FillRect(rect, Color);
    }
}
