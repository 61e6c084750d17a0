using Silk.NET.OpenGL;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.OpenGL;

/// <summary>The pipeline half of a draw's state &#x2014; stored with the pipeline, compared by primitive on draw.</summary>
internal sealed record GlRasterState(
    GLEnum Topology,
    RhiCullMode Cull,
    RhiFrontFace FrontFace,
    bool PrimitiveRestart,
    bool DepthTest,
    bool DepthWrite,
    GLEnum DepthCompare,
    float DepthBiasConstant,
    float DepthBiasSlope,
    /// <remarks>The descriptor's own array &#x2014; a descriptor is immutable and its pipelines come from the backend's cache, so copying it per draw bought nothing.</remarks>
    RhiColorTargetState[] Targets,
    int SampleCount);
