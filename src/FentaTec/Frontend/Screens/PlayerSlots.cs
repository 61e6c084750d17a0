using FentaTec.Core.Graphics;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

/// <summary>
/// A grid of squares drawn one per seat: filled for a player who is in it, hollow for a free one.
/// </summary>
internal sealed class PlayerSlots : UiElement
{
    private const float Size = 20f;
    private const float Gap = 5f;

    /// <summary>The most rows the squares may fall into.</summary>
    private const int MostRows = 2;

    public Bgra32 Colour { get; set; } = UiPalette.Accent;

    public int Players { get; set; }

    public int MaxPlayers { get; set; }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        var rows = Grid(context, available.X).rows;
        // Height covers the rows plus a gap between each pair: two rows are 45 units.
        return new UiVec2(available.X, rows * context.Px(Size) + Math.Max(0, rows - 1) * context.Px(Gap));
    }

    protected override void OnDraw(UiPainter painter)
    {
        var context = painter.Context;
        var (perRow, rows) = Grid(context, Bounds.Width);
        // Only as many seats as fit are drawn; when there are more, the filled squares are scaled
        // in proportion to the seats shown.
        var shown = Math.Min(Math.Max(MaxPlayers, 0), perRow * rows);
        var players = MaxPlayers <= shown
            ? Math.Min(Players, shown)
            : (int)MathF.Ceiling((float)(Players * shown) / MaxPlayers);
        var size = context.Px(Size);
        var step = size + context.Px(Gap);
        for (var seat = 0; seat < shown; seat++)
        {
            var box = new UiRect(
                Bounds.X + seat % perRow * step, Bounds.Y + seat / perRow * step, size, size);
            if (seat < players)
            {
                painter.FillRect(box, Colour, UiBlend.Over);
            }
            else
            {
                painter.StrokeRect(box, context.Px(1f), UiPalette.White(0.16f), UiBlend.Over);
            }
        }
    }

    private (int perRow, int rows) Grid(LayoutContext context, float width)
    {
        var per = context.Px(Size + Gap);
        // The extra gap accounts for the last square needing none after it; at least one square
        // per row is always allowed.
        var fits = Math.Max(1, (int)((width + context.Px(Gap)) / per));
        // Rows are capped at MostRows, so seats beyond two rows are not drawn and the fill is
        // scaled instead.
        var rows = Math.Clamp((Math.Max(MaxPlayers, 1) + fits - 1) / fits, 1, MostRows);
        return (fits, rows);
    }
}
