using FentaTec.UI.Layout;

namespace FentaTec.UI.Drawing;

/// <summary>
/// A glyph quad the renderer draws for one text run. Geometry is carried in logical
/// units; the renderer owns rasterisation and filtering.
/// </summary>
/// <param name="Destination">The run's own rect that placement is measured against.</param>
/// <param name="Source">
/// Normalised source-atlas rect: X = u0, Y = v0, Width = u1 − u0, Height = v1 − v0.
/// </param>
/// <param name="Character">The character to rasterise.</param>
/// <param name="PenX">Absolute pen position the glyph's origin sits at.</param>
/// <param name="BaselineY">Absolute baseline the glyph sits on.</param>
/// <param name="SizePx">Logical layout size of the glyph.</param>
/// <param name="Clip">Absolute scissor this glyph is clipped against.</param>
/// <param name="Trimmed">True once a trim has cut this glyph short.</param>
public readonly record struct UiGlyph(
    UiRect Destination,
    UiRect Source,
    char Character,
    float PenX,
    float BaselineY,
    float SizePx,
    UiRect Clip,
    bool Trimmed);
