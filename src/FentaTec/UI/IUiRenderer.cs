using FentaTec.Core.Graphics;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.UI;

/// <summary>
/// The device side of <see cref="UiPainter"/>: everything the painter draws arrives here as
/// device-space quads, glyphs and blurred backdrops, already transformed, faded and clipped.
/// </summary>
public interface IUiRenderer
{
    /// <summary>
    /// Draws one quad, corners in order around it. A triangle repeats its last corner. With
    /// <see cref="UiImage.None"/> the quad is filled with the vertex colours alone.
    /// </summary>
    void DrawQuad(UiImage image, in UiVertex topLeft, in UiVertex topRight, in UiVertex bottomRight, in UiVertex bottomLeft, UiBlend blend = UiBlend.AlphaBlend);

    /// <summary>Draws one glyph of <paramref name="font"/>, with text effects when given.</summary>
    void DrawGlyph(UiFont font, in UiGlyph glyph, Bgra32 color, in UiTextEffects? effects, UiBlend blend);

    /// <summary>
    /// Draws the frame behind a convex device-space polygon blurred by <paramref name="sigmaPx"/>,
    /// scaled about the screen centre by <paramref name="zoom"/>, at <paramref name="opacity"/>,
    /// then <paramref name="tint"/> over it.
    /// </summary>
    void DrawBackdrop(ReadOnlySpan<UiVec2> polygon, float sigmaPx, Bgra32 tint, float opacity, float zoom);
}
