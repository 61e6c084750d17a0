namespace FentaTec.Rendering.Pipeline.Mesh3D;

/// <summary>
/// The render state that distinguishes one <see cref="IRhiRenderPipeline"/>
/// from another for the same material — everything the fixed-function
/// pipeline bakes in. Colour target and depth format are part of the
/// cache key too, but held separately since they come off the
/// <see cref="IRenderPass"/> rather than the material.
/// </summary>
public readonly record struct Mesh3DPipelineKey(
    DepthState Depth,
    CullMode Cull,
    BlendMode Blend,
    byte AlphaReference,
    bool Reflective);
