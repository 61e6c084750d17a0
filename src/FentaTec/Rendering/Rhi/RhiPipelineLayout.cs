using System.Collections.Generic;

namespace FentaTec.Rendering.Rhi;

/// <summary>
/// The combined binding interface for a pipeline — the set of bind group layouts and the push data
/// region used by all pipelines that share this layout. Create once per pipeline family and pass to
/// every <see cref="RhiGraphicsPipelineDescriptor"/> and <see cref="RhiComputePipelineDescriptor"/>
/// that should be binding-compatible (i.e., can be interleaved within one render pass without
/// re-binding resource groups between them).
/// 
/// <para>In WebGPU this maps to <c>WGPUPipelineLayout</c>.</para>
/// </summary>
public interface IRhiPipelineLayout : IRhiResource
{
}

/// <summary>Specification for <see cref="IRhiDevice.CreatePipelineLayout"/>.</summary>
public sealed record RhiPipelineLayoutDescriptor(
    IReadOnlyList<IRhiBindGroupLayout> BindGroupLayouts,
    int PushDataBytes = 0,
    RhiShaderStages PushDataVisibility = RhiShaderStages.All,
    string Label = "",
    bool PushDataPerInstance = false);
