using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using FentaTec.Core.Graphics;
using FentaTec.UI.Drawing;

namespace FentaTec.UI.Layout;

/// <summary>
/// A generic container: lets authored child rects overlap and applies padding + an optional background fill.
/// Children are arranged over the whole padded content area.
/// </summary>
public class Panel : UiElement
{
    public Thickness Padding { get; set; }

    /// <summary>Solid background drawn behind the children, or null for transparent.</summary>
    public Bgra32? Background { get; set; }

    public UiBlend BackgroundBlend { get; set; } = UiBlend.AlphaBlend;

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        var pad = context.Px(Padding);
        // The space given to children excludes padding and never goes negative when padding
        // exceeds what is available.
        var inner = new UiVec2(MathF.Max(0f, available.X - pad.Horizontal), MathF.Max(0f, available.Y - pad.Vertical));
        float w = 0f, h = 0f;
        foreach (var child in Children)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            child.Measure(context, inner);
            // Children overlap, so the panel needs the largest child on each axis rather than the
            // sum.
            w = MathF.Max(w, child.DesiredSize.X);
            h = MathF.Max(h, child.DesiredSize.Y);
        }
        return new UiVec2(w + pad.Horizontal, h + pad.Vertical);
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        var inner = contentRect.Deflate(context.Px(Padding));
        foreach (var child in Children)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            // Every child receives the same padded rect, and child rects overlap by design.
            child.Arrange(inner);
        }
    }

    protected override void OnDraw(UiPainter painter)
    {
        // The fill covers Bounds, including the padding, not just the content area.
        if (Background is { } fill)
            painter.FillRect(Bounds, fill, BackgroundBlend);
    }
}
