namespace FentaTec.UI.Layout;

/// <summary>How a <see cref="FlexPanel"/> with no growing child spreads its children along the main axis.</summary>
public enum FlexJustify
{
    /// <summary>Packed at the leading edge.</summary>
    Start,

    /// <summary>Packed in the middle.</summary>
    Center,

    /// <summary>Packed at the trailing edge.</summary>
    End,

    /// <summary>First and last at the edges, the free space shared between the gaps.</summary>
    SpaceBetween,

    /// <summary>Each child given equal space on both sides, so the ends get half a gap.</summary>
    SpaceAround,

    /// <summary>Equal space at both ends and between every pair.</summary>
    SpaceEvenly,
}
