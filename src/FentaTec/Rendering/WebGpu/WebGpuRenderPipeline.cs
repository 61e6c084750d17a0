/*
 * Wraps a native render pipeline handle with the layout it was built against; when the pipeline is
 * bound, the render pass encoder reads that layout to decide where push data comes from.
 */
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.WebGpu.Native;

namespace FentaTec.Rendering.WebGpu;

/// <summary>A compiled graphics pipeline.</summary>
public sealed class WebGpuRenderPipeline : WebGpuResource<WGPURenderPipeline>, IRhiRenderPipeline
{
    public WebGpuRenderPipeline(WGPURenderPipeline handle, IRhiPipelineLayout layout, string label)
        : base(handle, label)
    {
        Layout = layout;
    }

    public IRhiPipelineLayout Layout { get; }

    protected override void Release(WGPURenderPipeline handle) => Native.WebGpu.wgpuRenderPipelineRelease(handle);
}
