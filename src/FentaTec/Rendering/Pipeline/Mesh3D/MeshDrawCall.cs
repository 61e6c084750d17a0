using FentaTec.Rendering.Pipeline.Meshes;

namespace FentaTec.Rendering.Pipeline.Mesh3D;

/// <summary>
/// One indexed draw against a shared <see cref="RhiMesh"/>: a single index
/// range plus its own textures and render state, so many small submissions
/// can be recorded against one buffer pair.
/// </summary>
public readonly record struct MeshDrawCall(
    RhiMesh Mesh,
    int IndexOffset,
    int IndexCount,
    TextureHandle Diffuse,
    TextureHandle Lightmap,
    TextureHandle Detail,
    BlendMode Blend = BlendMode.Opaque,
    DepthState Depth = DepthState.TestAndWrite,
    CullMode Cull = CullMode.Clockwise,
    byte AlphaReference = 0x80,
    bool Reflective = false);
