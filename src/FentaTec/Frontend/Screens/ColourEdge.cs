using FentaTec.Core.Graphics;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

/// <summary>
/// A thin bar of solid colour, as wide as the space it is given.
/// </summary>
internal sealed class ColourEdge : UiElement
{
    public Bgra32 Colour { get; set; } = UiPalette.Accent;

    public float Thickness { get; set; } = 2f;

    /// <summary>
    /// Takes all the width offered, so the bar spans whatever its parent gives it.
    /// </summary>
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
        new(available.X, context.Px(Thickness));

    protected override void OnDraw(UiPainter painter)
    {
        painter.FillRect(Bounds, Colour, UiBlend.Over);
    }
}
