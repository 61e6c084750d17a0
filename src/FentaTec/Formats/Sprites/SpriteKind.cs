namespace FentaTec.Formats.Sprites;

/// <summary>
/// The 2D sprite tables a GLEXT_XFG.GSL element can hold, keyed by its 32-bit type id -
/// <c>Font</c>, <c>Loop1</c>, <c>Loop7</c> and <c>Loop9</c>.
/// </summary>
public enum SpriteKind
{
    /// <summary>A bitmap font, one table per character.</summary>
    Font,

    /// <summary>A single sprite sequence.</summary>
    Loop1,

    /// <summary>
    /// A facing-direction set of seven looping sprite sequences: sprite <c>r*64+j</c> belongs to
    /// direction <c>r</c>, frame <c>j</c>, and the seven <c>r</c> values denote the directions.
    /// </summary>
    Loop7,

    /// <summary>
    /// A nine-way compass of looping sprite sequences.
    /// </summary>
    Loop9
}
