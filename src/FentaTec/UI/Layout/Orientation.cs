namespace FentaTec.UI.Layout;

/// <summary>The axis a one-dimensional panel lays its children along.</summary>
public enum Orientation
{
    /// <summary>Left to right.</summary>
    Horizontal,

    /// <summary>Top to bottom.</summary>
    Vertical,
}
