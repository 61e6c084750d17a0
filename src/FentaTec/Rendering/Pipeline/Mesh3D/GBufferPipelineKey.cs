using FentaTec.Rendering.Pipeline.Meshes;

namespace FentaTec.Rendering.Pipeline.Mesh3D;

using FentaTec.Rendering.Rhi;


/// <summary>
/// Identifies one compiled G-buffer pipeline by its fixed-function states: depth, culling,
/// blending and the alpha reference.
/// </summary>
public readonly record struct GBufferPipelineKey(
    DepthState Depth,
    CullMode Cull,
    BlendMode Blend,
    byte AlphaReference);
