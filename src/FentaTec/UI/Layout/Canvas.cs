namespace FentaTec.UI.Layout;

/// <summary>
/// Places children by an <see cref="Anchor"/> recorded per child — edge and centre anchoring
/// like Qt Quick and XAML, no raw <c>RectFill</c> math. Margins are in logical pixels,
/// scaled by the layout context.
/// </summary>
public class Canvas : UiElement
{
    private readonly Dictionary<UiElement, Anchor> _anchors = new();

    public UiElement Add(UiElement child, Anchor? anchor = null)
    {
        AddChild(child);
        // Re-adding a child overwrites its anchor; no anchor means fill.
        _anchors[child] = anchor ?? Anchor.Fill;
        return child;
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        foreach (UiElement child in Children)
        {
            if (child.Visibility != Visibility.Collapsed)
            {
                child.Measure(context, available);
            }
        }
        // A canvas takes the whole space offered, whatever its children measured.
        return available;
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        foreach (UiElement child in Children)
        {
            if (child.Visibility == Visibility.Collapsed)
            {
                continue;
            }

            Anchor anchor = _anchors.TryGetValue(child, out Anchor recorded) ? recorded : Anchor.Fill;
            Thickness margin = context.Px(anchor.Margin);

            float left = contentRect.X + anchor.Min.X * contentRect.Width + margin.Left;
            // Max edges subtract their margin, so margins inset from both anchored sides.
            float right = contentRect.X + anchor.Max.X * contentRect.Width - margin.Right;
            float top = contentRect.Y + anchor.Min.Y * contentRect.Height + margin.Top;
            float bottom = contentRect.Y + anchor.Max.Y * contentRect.Height - margin.Bottom;
            // A point anchor spans nothing, so the child takes its desired size, placed so the same
            // fraction of it sits on the point: centred on the middle, flush in a corner.
            if (anchor.Min == anchor.Max)
            {
                left -= anchor.Min.X * child.DesiredSize.X;
                right += (1f - anchor.Max.X) * child.DesiredSize.X;
                top -= anchor.Min.Y * child.DesiredSize.Y;
                bottom += (1f - anchor.Max.Y) * child.DesiredSize.Y;
            }

            // Clamped so margins larger than the span give an empty rect, never a negative size.
            child.Arrange(UiRect.FromEdges(left, top, MathF.Max(left, right), MathF.Max(top, bottom)));
        }
    }
}
