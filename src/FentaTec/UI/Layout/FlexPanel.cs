/*
 * Lays out visible children in one row or column, giving each its measured main-axis size plus a
 * weighted share of any leftover space. Measuring sums the children's main sizes and gaps and
 * keeps the largest cross size. Arranging reads the DesiredSize values left by that pass, so
 * Measure must run before Arrange. When no child has a positive weight, the leftover space instead
 * becomes a start offset and extra gaps chosen by Justify.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using FentaTec.UI.Drawing;

namespace FentaTec.UI.Layout;

/// <summary>
/// Single-axis layout that grows children to share leftover space by weight and positions them by
/// <see cref="FlexJustify"/>. Use <see cref="Add(UiElement, float)"/> to supply a grow weight.
/// </summary>
public class FlexPanel : UiElement
{
    public Orientation Orientation { get; set; }

    public float Gap { get; set; }

    public Thickness Padding { get; set; }

    public FlexJustify Justify { get; set; }

    /// <summary>
    /// Grow weights keyed by child. A child missing from this map reads as 0 through
    /// GetValueOrDefault, so it keeps its intrinsic size.
    /// </summary>
    private readonly Dictionary<UiElement, float> _grow = new();

    /// <summary>Adds a child with a flex-grow weight (0 = intrinsic size).</summary>
    public UiElement Add(UiElement child, float grow = 0f)
    {
        AddChild(child);
        _grow[child] = MathF.Max(0f, grow);
        return child;
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        var pad = context.Px(Padding);
        float gap = context.Px(Gap);
        var inner = new UiVec2(MathF.Max(0f, available.X - pad.Horizontal), MathF.Max(0f, available.Y - pad.Vertical));
        bool horizontal = Orientation == Orientation.Horizontal;

        float total = 0f, cross = 0f;
        int n = 0;
        foreach (var child in Children)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            child.Measure(context, inner);
            // A gap is counted only before the second and later children, so n children add n - 1
            // gaps.
            total += (horizontal ? child.DesiredSize.X : child.DesiredSize.Y) + (n > 0 ? gap : 0f);
            cross = MathF.Max(cross, horizontal ? child.DesiredSize.Y : child.DesiredSize.X);
            n++;
        }

        var content = horizontal ? new UiVec2(total, cross) : new UiVec2(cross, total);
        return new UiVec2(content.X + pad.Horizontal, content.Y + pad.Vertical);
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        var inner = contentRect.Deflate(context.Px(Padding));
        float gap = context.Px(Gap);
        bool horizontal = Orientation == Orientation.Horizontal;

        var active = new List<UiElement>();
        float wantedMain = 0f;
        float totalGrow = 0f;
        foreach (var child in Children)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            active.Add(child);
            wantedMain += horizontal ? child.DesiredSize.X : child.DesiredSize.Y;
            totalGrow += _grow.GetValueOrDefault(child);
        }
        if (active.Count == 0) return;

        // This is the main-axis space left after intrinsic sizes and gaps, and it is negative when
        // the children overflow. For example, an inner width of 500 with two children of 100 and a
        // gap of 10 leaves 290.
        float available = (horizontal ? inner.Width : inner.Height) - wantedMain - gap * (active.Count - 1);
        float start = horizontal ? inner.X : inner.Y;
        float extraGap = 0f;
        // Justify applies only when nothing grows, and the leftover is clamped to 0 here so an
        // overflowing row is never shifted backwards.
        if (totalGrow <= 0f)
            (start, extraGap) = Distribute(start, MathF.Max(0f, available), active.Count, Justify);

        foreach (var child in active)
        {
            float grow = _grow.GetValueOrDefault(child);
            float intrinsic = horizontal ? child.DesiredSize.X : child.DesiredSize.Y;
            // With weights 1 and 3, the 290 above splits into 72.5 and 217.5, giving sizes 172.5
            // and 317.5 that fill the 500 exactly. A negative leftover shrinks the growing
            // children instead, and the next line keeps a size from going below 0.
            float size = totalGrow > 0f && grow > 0f ? intrinsic + available * (grow / totalGrow) : intrinsic;
            size = MathF.Max(0f, size);
            child.Arrange(horizontal
                ? new UiRect(start, inner.Y, size, inner.Height)
                : new UiRect(inner.X, start, inner.Width, size));
            start += size + gap + extraGap;
        }
    }

    private static (float Start, float Gap) Distribute(float start, float free, int count, FlexJustify justify)
    {
        switch (justify)
        {
            case FlexJustify.Center:
                return (start + free * 0.5f, 0f);
            case FlexJustify.End:
                return (start + free, 0f);
            case FlexJustify.SpaceBetween:
                return (start, count > 1 ? free / (count - 1) : 0f);
            // Half a share sits at each end, so a free space of 90 over 3 children starts 15 in
            // and adds 30 between children; SpaceEvenly with 90 over 2 children starts 30 in and
            // adds 30.
            case FlexJustify.SpaceAround:
                return (start + free / (count * 2f), free / count);
            case FlexJustify.SpaceEvenly:
                return (start + free / (count + 1f), free / (count + 1f));
            default:
                return (start, 0f);
        }
    }
}
