/*
 * Bundles a pipeline layout with one compute shader stage and an optional label.
 */
namespace FentaTec.Rendering.Rhi;

public sealed record RhiComputePipelineDescriptor(
    IRhiPipelineLayout Layout,
    RhiShaderStage Compute,
    string Label = ""
);
