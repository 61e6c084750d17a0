namespace FentaTec.UI.Text;

/// <summary>Whether an atlas stores glyph coverage or signed distance to the outline.</summary>
public enum FontAtlasKind
{
    /// <summary>8-bit anti-aliased coverage.</summary>
    Coverage,

    /// <summary>
    /// Signed distance field: the stored byte equals the on-edge value on the outline and ramps
    /// up/down a few pixels inside/outside.
    /// </summary>
    SignedDistanceField,

    /// <summary>Same as <see cref="SignedDistanceField"/>.</summary>
    Sdf = SignedDistanceField,

    /// <summary>Same as <see cref="Coverage"/>: plain coverage rectangles, drawn as they are.</summary>
    Rectangle = Coverage,

    /// <summary>Same as <see cref="Coverage"/>: the body and mono UI faces.</summary>
    Ui = Coverage,

    /// <summary>Same as <see cref="SignedDistanceField"/>: the large heading faces, which take outlines and glow.</summary>
    EditorialHeading = SignedDistanceField,

    /// <summary>Same as <see cref="SignedDistanceField"/>: a distance field drawn with its stems thickened.</summary>
    StemDarkened = SignedDistanceField,
}
