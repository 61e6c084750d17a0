namespace FentaTec.UI.Drawing;

/// <summary>The way a drawn arrow or chevron points, on screen.</summary>
public enum UiDirection
{
    /// <summary>Towards the right edge.</summary>
    Right,

    /// <summary>Towards the left edge.</summary>
    Left,

    /// <summary>Towards the top edge.</summary>
    Up,

    /// <summary>Towards the bottom edge.</summary>
    Down,
}
