using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.OpenGL;

/// <summary>
/// One pending buffer⇄texture copy, recorded by <see cref="GlCommandEncoder"/> and carried out in
/// <see cref="GlDevice"/>'s queue order.
/// </summary>
/// <param name="Buffer">The buffer side, or <c>null</c> when there is none.</param>
/// <param name="Source">The source texture region, or <c>null</c> when the source is not a texture.</param>
/// <param name="Destination">
/// The destination texture region, or <c>null</c> when the destination is not a texture.
/// </param>
/// <param name="Size">The extent of the copy.</param>
internal sealed record GlTextureCopy(
    RhiBufferTextureCopy? Buffer, RhiTextureRegion? Source, RhiTextureRegion? Destination,
    RhiExtent3D Size);
