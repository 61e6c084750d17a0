namespace FentaTec.UI.Drawing;

/// <summary>The axis a linear gradient runs along: its first stop at one edge, its last at the other.</summary>
public enum UiGradientDirection
{
    /// <summary>Top (offset 0) to bottom (offset 1).</summary>
    Vertical,

    /// <summary>Left (offset 0) to right (offset 1).</summary>
    Horizontal,

    /// <summary>Same as <see cref="Vertical"/>.</summary>
    Down = Vertical,

    /// <summary>Same as <see cref="Horizontal"/>.</summary>
    Right = Horizontal,

    /// <summary>Same as <see cref="Horizontal"/>.</summary>
    ToRight = Horizontal,
}
