using FentaTec.Core.Graphics;

namespace FentaTec.Rendering;

/// <summary>
/// One draw of pre-glyphed SDF quads: the caller owns glyph geometry (it has one rasterizer - the
/// same GdiTextBitmap the 8-bit path rasterizes, single channel and widened on the CPU), this
/// turns it into a single-channel distance field and reconstructs it in the fragment.
/// </summary>
/// <remarks>
/// Distance is linear coverage, so blending is unconditionally straight alpha - the one blend
/// mode no game recipe wants for coverage textures, and the point of the path. Shadow is one
/// extra fetch at a fixed texel offset in the same draw, never a second pass.
/// </remarks>
public interface ISdfTextDevice
{
    /// <summary>
    /// The atlas must hold the single-channel distance field; shadow is drawn in this same call.
    /// </summary>
    void DrawText2D(
        ReadOnlySpan<Vertex2D> vertices,
        ReadOnlySpan<ushort> indices,
        TextureHandle atlas,
        in SdfTextParams parameters,
        BlendMode blend);
}
