/*
 * A shader stage names a module, an entry point and optional constants keyed by int. A render
 * pipeline combines a layout, vertex and fragment stages, vertex buffer layouts and color targets.
 */
using System.Collections.Generic;

namespace FentaTec.Rendering.Rhi;

public sealed record RhiShaderStage(
    IRhiShaderModule Module,
    string EntryPoint,
    IReadOnlyDictionary<int, RhiConstant>? Constants = null
);

public sealed record RhiRenderPipelineDescriptor(
    IRhiPipelineLayout Layout,
    RhiShaderStage Vertex,
    RhiShaderStage Fragment,
    IReadOnlyList<RhiVertexBufferLayout> VertexBuffers,
    IReadOnlyList<RhiColorTargetState> ColorTargets,
    RhiDepthStencilState? DepthStencil = null,
    RhiPrimitiveState Primitive = default,
    int SampleCount = 1,
    string Label = ""
);
