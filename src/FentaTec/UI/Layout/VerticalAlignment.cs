namespace FentaTec.UI.Layout;

/// <summary>Where an element sits down the height of the rectangle its parent gives it.</summary>
public enum VerticalAlignment
{
    /// <summary>Fills the height (an explicit height is kept).</summary>
    Stretch,

    /// <summary>At the top edge, at its desired height.</summary>
    Top,

    /// <summary>Centred, at its desired height.</summary>
    Center,

    /// <summary>At the bottom edge, at its desired height.</summary>
    Bottom,

    /// <summary>Same as <see cref="Top"/>.</summary>
    Start = Top,

    /// <summary>Same as <see cref="Center"/>.</summary>
    Middle = Center,

    /// <summary>Same as <see cref="Center"/>.</summary>
    Centre = Center,

    /// <summary>Same as <see cref="Bottom"/>.</summary>
    End = Bottom,
}
