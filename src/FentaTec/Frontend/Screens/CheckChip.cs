/*
 * Draws a labelled on/off chip: a 44 by 23 box at the left edge, then the uppercased label 10
 * units to its right. Checked moves the box's inner square from left to right and gives the box
 * the accent fill. Hover or focus brightens the outline and label, and keyboard focus alone adds
 * an outer ring.
 */
using FentaTec.Core.Graphics;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

/// <summary>
/// A toggle with its label beside it, the two together one press target. The box holds a square
/// that sits on the left when off and on the right, over the accent fill, when on.
/// </summary>
internal sealed class CheckChip : Control
{
    private const float TextSize = 17f;
    private const float Tracking = 0.12f;

    private readonly string _text;

    public CheckChip(UiTheme theme, string text) : base(theme)
    {
        // Uppercased once here, so measuring and drawing both use the same text.
        _text = text.ToUpperInvariant();
    }

    public bool Checked { get; set; }

    /// <summary>
    /// The width is the 44-wide box, plus a 10 gap, plus the label width. The height is fixed at
    /// 44, taller than the 23-high box.
    /// </summary>
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
        new(context.Px(54f) + UiPainter.MeasureLabel(Theme.Heading, _text, context.Px(TextSize), Tracking),
            context.Px(44f));

    protected override void OnDraw(UiPainter painter)
    {
        var context = painter.Context;
        var appear = Visual.Appear;
        // Hover counts as full focus for colouring, but the ring drawn further down uses only
        // Visual.Focus.
        var focus = Math.Max(Visual.Focus, IsPointerOver ? 1f : 0f);
        var box = new UiRect(Bounds.X, Bounds.Center.Y - context.Px(11.5f), context.Px(44f), context.Px(23f));
        painter.FillRect(box, UiPalette.Fade(Checked ? Theme.Accent : UiPalette.White(0.06f), appear),
            UiBlend.Over);
        painter.StrokeRect(box, context.Px(1f),
            UiPalette.Fade(Checked || focus > 0f ? Theme.Accent : UiPalette.White(0.28f), appear), UiBlend.Over);
        var mark = context.Px(15f);
        // The 15-square mark leaves 4 on each side of the 23-high box. Off, it sits at box.X + 4;
        // on, at box.X + 44 − 4 − 15 = box.X + 25.
        var markX = Checked ? box.Right - context.Px(4f) - mark : box.X + context.Px(4f);
        painter.FillRect(
            new UiRect(markX, box.Center.Y - mark / 2f, mark, mark),
            UiPalette.Fade(Checked ? Theme.OnAccent : Theme.TextSecondary, appear), UiBlend.Over);
        var size = context.Px(TextSize);
        painter.DrawLabel(Theme.Heading, _text,
            new UiVec2(box.Right + context.Px(10f), UiRowStyle.CapsCenterY(Theme.Heading, size, Bounds)), size,
            UiPalette.Fade(Checked || focus > 0f ? Theme.Text : Theme.TextSecondary, appear), Tracking);
        if (Visual.Focus > 0.001f)
        {
            painter.StrokeRect(Bounds.Inflate(new Thickness(context.Px(4f), 0f)), context.Px(2f),
                UiPalette.Fade(Theme.AccentHover, Visual.Focus * appear), UiBlend.Over);
        }
    }
}
