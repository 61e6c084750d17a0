/*
 * Draws a thin straight line, vertical by default. Its length comes from Length, or from the
 * available space when Length is zero or negative. Measuring fixes the size, and drawing centres a
 * one-unit stroke across the laid-out bounds.
 */
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Graphics.Fonts;
using GarnoVik.Core.Input;
using GarnoVik.UI.Animation;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Text;
using GarnoVik.UI.Widgets;

namespace GarnoVik.UI.Kit.Widgets;

public class Rule : UiElement
{
    public GarnoVik.UI.Layout.Orientation Orientation { get; set; } = GarnoVik.UI.Layout.Orientation.Vertical;
    public float Length { get; set; } = 32.0f;
    public GarnoVik.Core.Graphics.Bgra32 Color { get; set; } = UiPalette.White(0.12f);

    protected override UiVec2 MeasureContent(
        GarnoVik.UI.Layout.LayoutContext context, UiVec2 available)
    {
        // Example: a vertical rule with Length 32 measures Px(32) tall, while Length 0 takes
        // available.Y instead.
        float main = Length > 0.0f ? context.Px(Length) : (Orientation
                                                           == GarnoVik.UI.Layout.Orientation.Vertical
            ? available.Y
            : available.X);
        return Orientation == GarnoVik.UI.Layout.Orientation.Vertical
            ? new UiVec2(context.Px(1.0f), main)
            : new UiVec2(main, context.Px(1.0f));
    }

    protected override void OnDraw(UiPainter painter)
    {
        float px = painter.Context.Px(1.0f);
        // The stroke is centred on the cross axis, so a wider box handed out by layout still shows
        // a single thin line down its middle.
        var bounds = Orientation == GarnoVik.UI.Layout.Orientation.Vertical
            ? new UiRect(Bounds.Center.X - px * 0.5f, Bounds.Y, px, Bounds.Height)
            : new UiRect(Bounds.X, Bounds.Center.Y - px * 0.5f,
                Bounds.Width, px);
        painter.FillRect(bounds, Color, UiBlend.Alpha);
    }
}
