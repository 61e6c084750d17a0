using FentaTec.Core.Graphics;

namespace FentaTec.UI.Drawing;

/// <summary>
/// One corner of a quad or polygon handed to an <see cref="IUiRenderer"/>: a device-space position,
/// a texture coordinate and a colour.
/// </summary>
/// <param name="X">Horizontal position in device pixels.</param>
/// <param name="Y">Vertical position in device pixels.</param>
/// <param name="U">Horizontal texture coordinate, 0..1 across the image.</param>
/// <param name="V">Vertical texture coordinate, 0..1 down the image.</param>
/// <param name="Color">Colour the texel (or white, with no image) is multiplied by.</param>
public readonly record struct UiVertex(float X, float Y, float U, float V, Bgra32 Color);
