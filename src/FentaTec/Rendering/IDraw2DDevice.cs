using FentaTec.Core.Graphics;

namespace FentaTec.Rendering;

/// <summary>
/// 2D screen-space drawing; Set2DProjection sets the pixel space vertices are given in.
/// </summary>
public interface IDraw2DDevice
{
    /// <param name="blend">
    /// How the primitive combines with the framebuffer. <see cref="BlendMode.Opaque"/> writes
    /// over, every other mode blends with depth writes off - the game's own blended-primitive
    /// contract, shared with <see cref="IMeshDrawDevice.DrawMesh"/>.
    /// </param>
    void DrawTriangles2D(ReadOnlySpan<Vertex2D> vertices, ReadOnlySpan<ushort> indices, TextureHandle texture, BlendMode blend);
    /// <summary>
    /// Maps 0..width by 0..height pixel coordinates into clip space for later 2D draws.
    /// </summary>
    void Set2DProjection(int width, int height);
}
