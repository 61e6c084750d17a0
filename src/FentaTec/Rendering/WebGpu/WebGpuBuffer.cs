/*
 * Wraps a native buffer handle with the size and usage recorded from its creation descriptor, so
 * callers can read them without querying the handle.
 */
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.WebGpu.Native;

namespace FentaTec.Rendering.WebGpu;

/// <summary>A GPU buffer.</summary>
public sealed class WebGpuBuffer : WebGpuResource<WGPUBuffer>, IRhiBuffer
{
    public WebGpuBuffer(WGPUBuffer handle, in RhiBufferDescriptor descriptor) : base(handle, descriptor.Label)
    {
        SizeInBytes = descriptor.SizeInBytes;
        Usage = descriptor.Usage;
    }

    public ulong SizeInBytes { get; }
    public RhiBufferUsage Usage { get; }

    /// <summary>
    /// Called by the base class's Dispose, at most once.
    /// </summary>
    protected override void Release(WGPUBuffer handle) => Native.WebGpu.wgpuBufferRelease(handle);
}
