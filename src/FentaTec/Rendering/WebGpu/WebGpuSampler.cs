/*
 * Wraps a native sampler handle; its label, and its single release on disposal, come from the
 * shared resource base.
 */
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.WebGpu.Native;

namespace FentaTec.Rendering.WebGpu;

/// <summary>A sampler.</summary>
public sealed class WebGpuSampler : WebGpuResource<WGPUSampler>, IRhiSampler
{
    public WebGpuSampler(WGPUSampler handle, string label) : base(handle, label) { }

    protected override void Release(WGPUSampler handle) => Native.WebGpu.wgpuSamplerRelease(handle);
}
