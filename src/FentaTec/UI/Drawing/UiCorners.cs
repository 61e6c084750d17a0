namespace FentaTec.UI.Drawing;

/// <summary>Which corners of a rectangle a shape cuts or rounds; combine with <c>|</c>.</summary>
[Flags]
public enum UiCorners
{
    /// <summary>No corner.</summary>
    None = 0,

    /// <summary>The top-left corner.</summary>
    TopLeft = 1,

    /// <summary>The top-right corner.</summary>
    TopRight = 2,

    /// <summary>The bottom-right corner.</summary>
    BottomRight = 4,

    /// <summary>The bottom-left corner.</summary>
    BottomLeft = 8,

    /// <summary>All four corners.</summary>
    All = TopLeft | TopRight | BottomRight | BottomLeft,
}
