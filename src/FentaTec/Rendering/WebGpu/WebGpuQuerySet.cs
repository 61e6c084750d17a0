using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.WebGpu.Native;

namespace FentaTec.Rendering.WebGpu;

/// <summary>WebGPU query set (timestamp or occlusion).</summary>
public sealed class WebGpuQuerySet : WebGpuResource<WGPUQuerySet>, IRhiQuerySet
{
    /// <summary>Wraps <paramref name="handle"/> (already created).</summary>
    public WebGpuQuerySet(WGPUQuerySet handle, in RhiQuerySetDescriptor descriptor) : base(handle, descriptor.Label)
    {
        // Type and count are copied out of the descriptor, which is passed by reference, so they
        // do not depend on the caller's copy after construction.
        Type = descriptor.Type;
        Count = descriptor.Count;
    }

    /// <inheritdoc />
    public RhiQueryType Type { get; }

    /// <inheritdoc />
    public int Count { get; }

    /// <inheritdoc />
    protected override void Release(WGPUQuerySet handle) => Native.WebGpu.wgpuQuerySetRelease(handle);
}
