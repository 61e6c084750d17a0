using System.Runtime.CompilerServices;

namespace FentaTec.UI.Layout;

/// <summary>How a popup/dropdown is positioned relative to its anchor.</summary>
public enum PopupPlacement
{
    /// <summary>Below the anchor, flipping above when there is no room.</summary>
    Below,
    /// <summary>Above the anchor.</summary>
    Above,
    /// <summary>To the right of the anchor.</summary>
    Right,
    /// <summary>At an absolute position (the anchor's top-left), clamped to the viewport.</summary>
    At,
}

/// <summary>
/// Positions popups/dropdowns and keeps them inside the viewport, flipping the placement when it would
/// otherwise overflow.
/// </summary>
public static class PopupLayout
{
    public static UiRect Place(UiRect anchor, PopupPlacement placement, UiVec2 size, UiVec2 viewport)
    {
        // Cap the popup to the viewport: it can never be any bigger than there's room for, so the
        // flip/clamp below then only has to slide a fixed box rather than patch an overflowing one.
        float width = MathF.Min(size.X, viewport.X);
        float height = MathF.Min(size.Y, viewport.Y);

        (float x, float y) = placement switch
        {
            PopupPlacement.Right => (anchor.Right, anchor.Y),
            PopupPlacement.At => (anchor.X, anchor.Y),
            PopupPlacement.Above => (anchor.X, anchor.Y - height),
            _ => (anchor.X, anchor.Bottom),
        };

        // Slide or flip when the preferred position overflows the viewport.
        if (x + width > viewport.X)
            x = placement == PopupPlacement.Below ? viewport.X - width : anchor.X - width;
        if (y + height > viewport.Y)
            y = placement == PopupPlacement.Right ? viewport.Y - height : anchor.Y - height;

        // Clamp into the viewport (covers anchors off-screen).
        x = MathF.Round(Math.Clamp(x, 0f, MathF.Max(0f, viewport.X - width)));
        y = MathF.Round(Math.Clamp(y, 0f, MathF.Max(0f, viewport.Y - height)));
        return new UiRect(x, y, width, height);
    }
}
