using FentaTec.Core.Graphics;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

// One seat in a party row. A seat with a mark holds an operator. A seat without one is open,
// drawn dashed with a plus in it.
internal sealed class PartySlot : Control
{
    public float Side { get; set; } = 40f;

    private readonly string _mark;

    public PartySlot(UiTheme theme, string? mark) : base(theme)
    {
        _mark = mark ?? "+";
        // Open is fixed at construction from whether a mark was given; the "+" stored for an open
        // seat is never drawn as text, since open seats return before the mark is laid out.
        Open = mark is null;
    }

    /// <summary>Whether the seat is empty, which is the case when no mark was given.</summary>
    public bool Open { get; }

    /// <summary>Whether this operator leads the section.</summary>
    public bool Leads { get; set; }

    public bool IsYou { get; set; }

    public bool Selected { get; set; }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
        new(context.Px(Side), context.Px(Side));

    protected override void OnDraw(UiPainter painter)
    {
        var context = painter.Context;
        var appear = Visual.Appear;
        // Pointer hover counts as full focus, so the seat lights up under the mouse even when
        // keyboard focus is elsewhere.
        var focus = Math.Max(Visual.Focus, IsPointerOver ? 1f : 0f);
        var box = Bounds;
        var px = context.Px(1f);
        if (Open)
        {
            Dashes(painter, box, px, context.Px(4f),
                UiPalette.Fade(focus > 0f ? UiPalette.AccentAt(0.7f) : UiPalette.White(0.30f), appear));
            KitIcons.Draw(painter, KitIcon.Plus, box.Center, context.Px(14f),
                UiPalette.Fade(focus > 0f ? Theme.Accent : Theme.TextMuted, appear));
            return;
        }
        // A leader, the local player or a selected seat all take the accent outline and accent
        // mark.
        var lit = Leads || IsYou || Selected;
        painter.FillRect(box, UiPalette.Fade(
            Selected ? UiPalette.AccentAt(0.16f) : Bgra32.FromRgba(10, 12, 13, 128), appear), UiBlend.Over);
        painter.StrokeRect(box, px,
            UiPalette.Fade(lit || focus > 0f ? Theme.Accent : UiPalette.White(0.30f), appear),
            UiBlend.Over);
        // The mark scales with the seat: at the default side of 40 it is 18 units tall.
        var size = context.Px(Side * 0.45f);
        var ink = lit ? Theme.Accent : Theme.Text;
        var width = Theme.Display.MeasureWidth(_mark, size);
        // A leader's mark is lifted into the upper part of the seat, leaving room for the bar
        // drawn beneath it.
        var traverse = Leads
            ? new UiRect(box.X, box.Y, box.Width, box.Height - context.Px(6f))
            : box;
        painter.DrawText(Theme.Display, _mark,
            new UiVec2(box.X + (box.Width - width) / 2f, UiRowStyle.CapsCenterY(Theme.Display, size, traverse)), size,
            UiPalette.Fade(ink, appear), UiBlend.Over);
        if (Leads)
        {
            var bar = context.Px(12f);
            // The leader's bar sits 8 units above the bottom, inside the 6 units taken off the
            // traverse, and is 2 units tall.
            painter.FillRect(new UiRect(box.X + (box.Width - bar) / 2f, box.Bottom - context.Px(8f), bar,
                context.Px(2f)), UiPalette.Fade(Theme.Accent, appear), UiBlend.Over);
        }
    }

    /// <summary>
    /// Draws the open seat's outline as dashes of length step with equal gaps, clipping the last
    /// dash to the box edge so it never overhangs.
    /// </summary>
    private static void Dashes(UiPainter painter, UiRect box, float thickness, float step, Bgra32 colour)
    {
        for (var x = box.X; x < box.Right; x += step * 2)
        {
            var run = Math.Min(step, box.Right - x);
            painter.FillRect(new UiRect(x, box.Y, run, thickness), colour, UiBlend.Over);
            painter.FillRect(new UiRect(x, box.Bottom - thickness, run, thickness), colour, UiBlend.Over);
        }
        for (var y = box.Y; y < box.Bottom; y += step * 2)
        {
            var run = Math.Min(step, box.Bottom - y);
            painter.FillRect(new UiRect(box.X, y, thickness, run), colour, UiBlend.Over);
            painter.FillRect(new UiRect(box.Right - thickness, y, thickness, run), colour, UiBlend.Over);
        }
    }
}
