using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Rhi.Push;
using FentaTec.Rendering.WebGpu.Native;

namespace FentaTec.Rendering.WebGpu;

/// <summary>WebGPU pipeline layout. Owns its bind group layouts.</summary>
public sealed class WebGpuPipelineLayout : WebGpuResource<WGPUPipelineLayout>, IRhiPipelineLayout
{
    /// <summary>
    /// These layouts are disposed with this pipeline layout, so callers must not dispose them
    /// separately or share them with another owner.
    /// </summary>
    private readonly IReadOnlyList<WebGpuBindGroupLayout> _owned;

    /// <summary>Wraps <paramref name="handle"/> (already created).</summary>
    public WebGpuPipelineLayout(
        WGPUPipelineLayout handle,
        RhiPipelineLayoutDescriptor descriptor,
        IReadOnlyList<WebGpuBindGroupLayout>? owned = null) : base(handle, descriptor.Label)
    {
        PushDataBytes = descriptor.PushDataBytes;
        // The per-instance flag is forced off when no push data bytes are requested, so a
        // descriptor with zero bytes never reports per-instance push data.
        PushDataPerInstance = descriptor.PushDataBytes > 0 && descriptor.PushDataPerInstance;
        // The group count follows the descriptor, not the owned list, which may be empty when the
        // caller keeps ownership of its layouts.
        GroupCount = descriptor.BindGroupLayouts.Count;
        _owned = owned ?? Array.Empty<WebGpuBindGroupLayout>();
    }

    /// <summary>Bytes of push data used by this layout.</summary>
    public int PushDataBytes { get; }

    /// <inheritdoc />
    public bool PushDataPerInstance { get; }

    /// <summary>Backend instance-data ring bound by the device.</summary>
    internal RhiInstancePushRing? InstanceRing { get; set; }

    /// <inheritdoc />
    public int GroupCount { get; }

    /// <inheritdoc />
    protected override void Release(WGPUPipelineLayout handle)
    {
        // The pipeline layout is released first, and the owned bind group layouts are disposed
        // after it, so they stay alive for as long as the layout exists.
        Native.WebGpu.wgpuPipelineLayoutRelease(handle);
        foreach (var bgl in _owned)
            bgl.Dispose();
    }
}

/// <summary>WebGPU compute pipeline.</summary>
public sealed class WebGpuComputePipeline : WebGpuResource<WGPUComputePipeline>, IRhiComputePipeline
{
    /// <summary>Wraps <paramref name="handle"/> (already created).</summary>
    public WebGpuComputePipeline(WGPUComputePipeline handle, IRhiPipelineLayout layout, string label) : base(handle, label)
    {
        Layout = layout;
    }

    /// <inheritdoc />
    public IRhiPipelineLayout Layout { get; }

    /// <inheritdoc />
    protected override void Release(WGPUComputePipeline handle) => Native.WebGpu.wgpuComputePipelineRelease(handle);
}
