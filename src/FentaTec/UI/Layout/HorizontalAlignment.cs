namespace FentaTec.UI.Layout;

/// <summary>Where an element sits across the width of the rectangle its parent gives it.</summary>
public enum HorizontalAlignment
{
    /// <summary>Fills the width (an explicit width is kept).</summary>
    Stretch,

    /// <summary>At the left edge, at its desired width.</summary>
    Left,

    /// <summary>Centred, at its desired width.</summary>
    Center,

    /// <summary>At the right edge, at its desired width.</summary>
    Right,

    /// <summary>Same as <see cref="Left"/>.</summary>
    Start = Left,

    /// <summary>Same as <see cref="Center"/>.</summary>
    Centre = Center,

    /// <summary>Same as <see cref="Right"/>.</summary>
    End = Right,
}
