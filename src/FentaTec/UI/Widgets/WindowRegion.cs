namespace FentaTec.UI.Widgets;

/// <summary>
/// The part of a <see cref="UiWindow"/> a point lies in. The edge flags combine for a corner
/// (<c>Left | Top</c>); a resize drag moves exactly the flagged edges.
/// </summary>
[Flags]
public enum WindowRegion
{
    /// <summary>Outside the window.</summary>
    None = 0,

    /// <summary>The left resize band.</summary>
    Left = 1,

    /// <summary>The right resize band.</summary>
    Right = 2,

    /// <summary>The top resize band.</summary>
    Top = 4,

    /// <summary>The bottom resize band.</summary>
    Bottom = 8,

    /// <summary>Any of the four resize bands.</summary>
    AnyEdge = Left | Right | Top | Bottom,

    /// <summary>The title bar, which moves the window.</summary>
    Title = 16,

    /// <summary>The content area below the title bar.</summary>
    Client = 32,
}
