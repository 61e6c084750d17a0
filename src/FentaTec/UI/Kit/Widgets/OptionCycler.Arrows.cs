using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit.Widgets;

public partial class OptionCycler
{
    /// <summary>
    /// Draws one compact-form arrowhead, a filled chevron pointing <paramref name="direction"/> in
    /// <paramref name="box"/>: accent while the pointer is over that box, dim otherwise.
    /// </summary>
    private void DrawArrow(UiPainter painter, UiRect box, UiDirection direction, float appear)
    {
        var ink = IsPointerOver && box.Contains(_pointer) ? Theme.Accent : Theme.TextDim;
        var arm = painter.Context.Px(9f);
        // Chevron angles run clockwise from +X on screen, so down is +π/2 and up −π/2.
        var angle = direction switch
        {
            UiDirection.Up => -MathF.PI * 0.5f,
            UiDirection.Down => MathF.PI * 0.5f,
            UiDirection.Left => MathF.PI,
            _ => 0f,
        };
        Span<UiVec2> chevron = stackalloc UiVec2[3];
        UiPath.Chevron(box.Center, arm, angle, chevron);
        painter.FillPolygon(chevron, UiPalette.Fade(ink, appear));
    }
}
