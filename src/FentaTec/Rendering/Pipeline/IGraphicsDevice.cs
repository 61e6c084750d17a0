using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Mesh3D;
using FentaTec.Rendering.Pipeline.Targets;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Sky;

namespace FentaTec.Rendering.Pipeline;

/// <summary>
/// A graphics device the game draws through. <see cref="GraphicsDevice"/> implements it.
/// </summary>
public interface IGraphicsDevice : IDisposable
{
    /// <summary>
    /// Creates a texture from BGRA pixels and keeps a handle to it.
    /// </summary>
    TextureHandle CreateTexture(in TextureDescription description, ReadOnlySpan<Bgra32> pixels);

    /// <summary>
    /// Creates a block-compressed texture from an already compressed chain. When the texture holds no data, a
    /// top-level proxy of the given size is observed in its place.
    /// </summary>
    /// <exception cref="NotSupportedException">The device cannot sample compressed formats.</exception>
    TextureHandle CreateCompressedTexture(in TextureDescription description, BlockFormat format,
        ReadOnlySpan<byte> chain, ReadOnlySpan<Bgra32> proxy, int proxyWidth, int proxyHeight);

    /// <summary>Replaces one mip level of a texture.</summary>
    void UpdateTexture(TextureHandle texture, int mipLevel, ReadOnlySpan<Bgra32> pixels);

    /// <summary>
    /// Releases a texture. A second destroy or a stale handle does nothing.
    /// </summary>
    void DestroyTexture(TextureHandle texture);

    /// <summary>Sets the coordinate space two-dimensional draws are laid out in. Zero uses the display mode's size.</summary>
    void Set2DProjection(int width, int height);

    /// <summary>Writes indexed triangles in that projection's pixel coordinates, sampling an already-created texture.</summary>
    void DrawTriangles2D(ReadOnlySpan<Vertex2D> vertices, ReadOnlySpan<ushort> indices, TextureHandle texture, BlendMode blend);

    /// <summary>Draws sharp text from a signed-distance atlas under the current projection.</summary>
    void DrawText2D(ReadOnlySpan<Vertex2D> vertices, ReadOnlySpan<ushort> indices, TextureHandle atlas, in SdfTextParams parameters, BlendMode blend);

    /// <summary>Paints the loading backdrop.</summary>
    void DrawLoadingBackdrop(TextureHandle texture, in LoadingBackdropSettings settings);

    /// <summary>Uploads indexed triangles and keeps a handle to them.</summary>
    MeshHandle CreateMesh(ReadOnlySpan<Vertex3D> vertices, ReadOnlySpan<ushort> indices);

    /// <summary>Uploads triangles whose vertices will be replaced as a whole, each frame if need be.</summary>
    MeshHandle CreateAnimatedMesh(ReadOnlySpan<Vertex3D> vertices, ReadOnlySpan<ushort> indices);

    /// <summary>Reserves a fixed capacity for a mesh whose vertices and indices are filled in separately.</summary>
    MeshHandle CreateMeshStorage(int vertexCapacity, int indexCapacity);

    /// <summary>Replaces an animated mesh's vertices.</summary>
    void UpdateAnimatedMesh(MeshHandle mesh, ReadOnlySpan<Vertex3D> vertices);

    /// <summary>Fills part of a stored mesh's preallocated capacity.</summary>
    void UploadMeshRange(MeshHandle mesh, int vertexOffset, ReadOnlySpan<Vertex3D> vertices, int indexOffset, ReadOnlySpan<ushort> indices);

    /// <summary>Releases a mesh. A stale handle or a second release does nothing.</summary>
    void DestroyMesh(MeshHandle mesh);

    /// <summary>Sets the view's projection.</summary>
    void SetProjection(in Matrix4f projection);

    /// <summary>The depth state the next meshes are drawn with.</summary>
    void SetDepthState(DepthState state);

    /// <summary>The cull mode the next meshes are drawn with.</summary>
    void SetCullMode(CullMode mode);

    /// <summary>The distance fog everything three-dimensional is blended into.</summary>
    SceneFog Fog { get; }

    /// <summary>
    /// The ambient every lit mesh draws with.
    /// </summary>
    Vector3f ModelAmbient { get; }

    /// <summary>Sets the view's distance fog.</summary>
    void SetFog(in SceneFog fog);

    /// <summary>Sets which target carries the depth fog.</summary>
    void SetFogTarget(FogTarget target);

    /// <summary>
    /// Sets the ambient every lit mesh draws with.
    /// </summary>
    void SetModelAmbient(Vector3f ambient);
}
