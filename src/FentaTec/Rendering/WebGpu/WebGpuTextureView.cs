/*
 * Wraps a native texture view handle with its source texture and the format it reads as, which is
 * the view descriptor's format when one was given; the owning texture disposes it on release.
 */
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.WebGpu.Native;

namespace FentaTec.Rendering.WebGpu;

/// <summary>A view of a texture, kept alive by it.</summary>
public sealed class WebGpuTextureView : WebGpuResource<WGPUTextureView>, IRhiTextureView
{
    public WebGpuTextureView(WGPUTextureView handle, IRhiTexture texture, RhiTextureFormat format, string label)
        : base(handle, label)
    {
        Texture = texture;
        Format = format;
    }

    public IRhiTexture Texture { get; }
    public RhiTextureFormat Format { get; }

    protected override void Release(WGPUTextureView handle) => Native.WebGpu.wgpuTextureViewRelease(handle);
}
