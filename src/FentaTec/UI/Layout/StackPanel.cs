/*
 * Lays visible children one after another along a single axis at their measured main-axis size,
 * stretching each across the full cross size. Arranging reads DesiredSize from the measure pass,
 * so Measure must run first.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using FentaTec.UI.Drawing;

namespace FentaTec.UI.Layout;

/// <summary>Lays children out along one axis at their desired size, separated by <see cref="Spacing"/>.</summary>
public class StackPanel : UiElement
{
    public Orientation Orientation { get; set; } = Orientation.Vertical;

    public float Spacing { get; set; }

    public Thickness Padding { get; set; }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        var pad = context.Px(Padding);
        float spacing = context.Px(Spacing);
        var inner = new UiVec2(MathF.Max(0f, available.X - pad.Horizontal), MathF.Max(0f, available.Y - pad.Vertical));
        bool horizontal = Orientation == Orientation.Horizontal;

        float total = 0f, cross = 0f;
        int n = 0;
        foreach (var child in Children)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            // Each child is offered only the space left after earlier children and the spacing
            // before it, clamped at 0. For example, an inner height of 100 with spacing 10 and a
            // first child of 60 leaves 30 for the second.
            float mainAvail = horizontal ? MathF.Max(0f, inner.X - total - (n > 0 ? spacing : 0f)) : MathF.Max(0f, inner.Y - total - (n > 0 ? spacing : 0f));
            child.Measure(context, horizontal ? new UiVec2(mainAvail, inner.Y) : new UiVec2(inner.X, mainAvail));
            float mainDesired = horizontal ? child.DesiredSize.X : child.DesiredSize.Y;
            float crossDesired = horizontal ? child.DesiredSize.Y : child.DesiredSize.X;
            // Spacing is added only before the second and later children, so n children add n - 1
            // spacings.
            total += mainDesired + (n > 0 ? spacing : 0f);
            cross = MathF.Max(cross, crossDesired);
            n++;
        }

        var content = horizontal ? new UiVec2(total, cross) : new UiVec2(cross, total);
        return new UiVec2(content.X + pad.Horizontal, content.Y + pad.Vertical);
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        var inner = contentRect.Deflate(context.Px(Padding));
        float spacing = context.Px(Spacing);
        bool horizontal = Orientation == Orientation.Horizontal;
        float cursor = horizontal ? inner.X : inner.Y;

        foreach (var child in Children)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            if (horizontal)
            {
                float w = child.DesiredSize.X;
                // Positions are not limited to the inner rectangle, so children that desire more
                // than fits keep going past its end.
                child.Arrange(new UiRect(cursor, inner.Y, w, inner.Height));
                cursor += w + spacing;
            }
            else
            {
                float h = child.DesiredSize.Y;
                child.Arrange(new UiRect(inner.X, cursor, inner.Width, h));
                cursor += h + spacing;
            }
        }
    }
}
