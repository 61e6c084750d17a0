/*
 * Paints a filled, outlined box over the panel's bounds, then calls the base panel draw afterwards
 * so that child content lands on top of the fill.
 */
using GarnoVik.Core.Graphics;
using GarnoVik.UI;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;

namespace GarnoVik.Frontend.Screens;

public class IgiBorderedBox : Panel
{
    public Bgra32 BorderColor { get; set; } = Bgra32.FromRgb(60, 220, 95);
    public Bgra32 BackgroundColor { get; set; } = Bgra32.FromRgba(6, 14, 8, 200);
    public float StrokeWidth { get; set; } = 1.5f;

    protected override void OnDraw(UiPainter painter)
    {
        var b = Bounds;
        if (!b.IsEmpty)
        {
            painter.FillRect(b, BackgroundColor, UiBlend.Alpha);
            // The fill and the outline are both skipped while the bounds are empty, and the stroke
            // width is scaled through Px.
            painter.StrokeRect(b, painter.Context.Px(StrokeWidth), BorderColor, UiBlend.Alpha);
        }
        base.OnDraw(painter);
    }
}
