/*
 * Wraps native WebGPU bind group layout and bind group handles in the shared resource base, and
 * each type frees its handle through the matching native release call. The layout also keeps its
 * descriptor's entry list for later reads.
 */
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.WebGpu.Native;

namespace FentaTec.Rendering.WebGpu;

/// <summary>WebGPU bind group layout.</summary>
public sealed class WebGpuBindGroupLayout : WebGpuResource<WGPUBindGroupLayout>, IRhiBindGroupLayout
{
    /// <summary>Wraps <paramref name="handle"/> (already created).</summary>
    public WebGpuBindGroupLayout(WGPUBindGroupLayout handle, RhiBindGroupLayoutDescriptor descriptor) : base(handle, descriptor.Label)
    {
        // Only the list reference is kept, so the caller's later changes to that list still show
        // through Entries.
        Entries = descriptor.Entries;
    }

    /// <inheritdoc />
    public IReadOnlyList<RhiBindGroupLayoutEntry> Entries { get; }

    /// <inheritdoc />
    protected override void Release(WGPUBindGroupLayout handle) => Native.WebGpu.wgpuBindGroupLayoutRelease(handle);
}

/// <summary>WebGPU bind group.</summary>
public sealed class WebGpuBindGroup : WebGpuResource<WGPUBindGroup>, IRhiBindGroup
{
    /// <summary>Wraps <paramref name="handle"/> (already created).</summary>
    public WebGpuBindGroup(WGPUBindGroup handle, string label) : base(handle, label)
    {
    }

    /// <inheritdoc />
    protected override void Release(WGPUBindGroup handle) => Native.WebGpu.wgpuBindGroupRelease(handle);
}
