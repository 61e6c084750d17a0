using FentaTec.Core.Graphics;
using FentaTec.UI;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

/// <summary>
/// One label over a server-list column, carrying its sort arrow once the list is ordered by it. The
/// label box is the row's own height so the text stays level with the cells it stands over.
/// </summary>
internal sealed class SortHeading(UiTheme theme, string text) : Control(theme)
{
  /// <summary>0 while the list is not ordered by this column; otherwise its sign points the arrow.</summary>
  public int Order { get; set; }

  /// <summary>Keeps the arrow off the right edge of a trailing column like the ping.</summary>
  public bool AlignRight { get; set; }

  private const float TextSize = 14f;

  private const float Tracking = 0.12f;

  private readonly string _text = text;

  protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
    new(UiPainter.MeasureLabel(Theme.Heading, _text, context.Px(TextSize), Tracking) + context.Px(16f), context.Px(44f));

  protected override void OnDraw(UiPainter painter)
  {
    LayoutContext context = painter.Context;
    // The label brightens with the pointer or focus, and stays bright on the sorted column.
    float lit = MathF.Max(Visual.Focus, IsPointerOver ? 1f : 0f);
    Bgra32 ink = UiPalette.Fade(Order != 0 || lit > 0.5f ? Theme.Text : Theme.TextSecondary, Visual.Appear);
    float size = context.Px(TextSize);

    // The arrow's room is counted in the width so a right-aligned heading keeps it inside.
    float width = UiPainter.MeasureLabel(Theme.Heading, _text, size, Tracking) + (Order != 0 ? context.Px(12f) : 0f);
    // A right-aligned heading measures its width including the arrow, so label and arrow together
    // end at the right bound.
    float left = AlignRight ? Bounds.Right - width : Bounds.X;
    UiVec2 end = painter.DrawLabel(Theme.Heading, _text,
      new UiVec2(left, UiRowStyle.CapsCenterY(Theme.Heading, size, Bounds)), size, ink, letterSpacing: Tracking);

    if (Order == 0)
    {
      return;
    }

    float halfBase = context.Px(4f);
    // Order's sign flips the triangle, so a negative order points the tip downward; its size also
    // scales with Order, so any value other than ±1 changes the arrow height.
    float height = context.Px(3f) * Order;
    // The arrow's base centre sits 2 px after the drawn label end plus half its base, so its left
    // corner starts 2 px after the text.
    float x = end.X + context.Px(2f) + halfBase;
    float y = Bounds.Y + Bounds.Height / 2f;
    painter.FillTriangle(new UiVec2(x - halfBase, y + height), new UiVec2(x + halfBase, y + height),
      new UiVec2(x, y - height), ink);
  }
}
