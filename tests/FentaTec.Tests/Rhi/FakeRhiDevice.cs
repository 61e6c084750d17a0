/*
 * Gives the push ring tests a device that can only create and write buffers. Each created buffer
 * is kept in Buffers in creation order, and each write is stored in Writes as a copy, so a test
 * can check sizes, offsets and bytes afterwards. Every other device call throws
 * NotSupportedException, so code that needs more than buffers fails at once. The fixed properties
 * report fake names, no features and the WebGPU default limits.
 */
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Tests.Rhi;

/// <summary>A device that only makes buffers and records what is written to them.</summary>
internal sealed class FakeRhiDevice : IRhiDevice
{
    /// <summary>
    /// The list follows creation order, so Buffers[1] is the second chunk a ring allocated.
    /// </summary>
    public List<FakeBuffer> Buffers { get; } = [];

    public List<(IRhiBuffer Buffer, ulong Offset, byte[] Data)> Writes { get; } = [];

    public IRhiBuffer CreateBuffer(in RhiBufferDescriptor descriptor)
    {
        // Takes the size, usage and label from the descriptor as given, with no rounding, so tests
        // see the exact size the ring asked for.
        var buffer = new FakeBuffer(descriptor.SizeInBytes, descriptor.Usage, descriptor.Label);
        Buffers.Add(buffer);
        return buffer;
    }

    public void WriteBuffer(IRhiBuffer buffer, ulong offset, ReadOnlySpan<byte> data) =>
        Writes.Add((buffer, offset, data.ToArray()));

    public string AdapterName => "fake";
    public string ApiName => "fake";
    public double TimestampPeriodNanoseconds => 1;
    public string StreamlineUnavailableReason => "fake";
    public RhiFeatures Features => RhiFeatures.None;
    public ShaderTarget ShaderTarget => default;
    public RhiLimits Limits => RhiLimits.WebGpuDefaults;
    public RhiTextureFormat SurfaceFormat => RhiTextureFormat.Bgra8Unorm;
    public IRhiAccelerationStructures AccelerationStructures => throw new NotSupportedException();
    public IRhiTexture CreateTexture(in RhiTextureDescriptor descriptor) => throw new NotSupportedException();
    public IRhiSampler CreateSampler(in RhiSamplerDescriptor descriptor) => throw new NotSupportedException();
    public IRhiShaderModule CreateShaderModule(in RhiShaderModuleDescriptor descriptor) => throw new NotSupportedException();
    public IRhiBindGroupLayout CreateBindGroupLayout(RhiBindGroupLayoutDescriptor descriptor) => throw new NotSupportedException();
    public IRhiBindGroup CreateBindGroup(RhiBindGroupDescriptor descriptor) => throw new NotSupportedException();
    public IRhiPipelineLayout CreatePipelineLayout(RhiPipelineLayoutDescriptor descriptor) => throw new NotSupportedException();
    public IRhiRenderPipeline CreateRenderPipeline(RhiRenderPipelineDescriptor descriptor) => throw new NotSupportedException();
    public IRhiComputePipeline CreateComputePipeline(RhiComputePipelineDescriptor descriptor) => throw new NotSupportedException();
    public IRhiQuerySet CreateQuerySet(in RhiQuerySetDescriptor descriptor) => throw new NotSupportedException();
    public IRhiCommandEncoder CreateCommandEncoder(string label = "") => throw new NotSupportedException();
    public void Submit(ReadOnlySpan<IRhiCommandBuffer> commands) => throw new NotSupportedException();
    public void Flush() => throw new NotSupportedException();
    public void WriteTexture<T>(in RhiTextureRegion destination, ReadOnlySpan<T> data, int bytesPerRow, in RhiExtent3D size)
        where T : unmanaged => throw new NotSupportedException();
    public IRhiReadback ReadBuffer(IRhiBuffer buffer, ulong offset = 0, ulong sizeInBytes = 0) => throw new NotSupportedException();
    public bool BeginFrame(out RhiFrame frame) => throw new NotSupportedException();
    public bool EndFrame(in RhiFrame frame) => throw new NotSupportedException();
    public void ConfigureSurface(int width, int height, bool vsync) => throw new NotSupportedException();
    public void WaitIdle() => throw new NotSupportedException();
    public IRhiWorkMarker MarkSubmittedWork() => throw new NotSupportedException();
    /// <summary>
    /// Releases nothing; each buffer made here records its own disposal.
    /// </summary>
    public void Dispose() { }
}

/// <summary>
/// Remembers its construction arguments and whether it was disposed.
/// </summary>
internal sealed class FakeBuffer(ulong size, RhiBufferUsage usage, string label) : IRhiBuffer
{
    public ulong SizeInBytes => size;
    public RhiBufferUsage Usage => usage;
    public string Label => label;
    public bool Disposed { get; private set; }
    /// <summary>
    /// Only sets the flag, which the dispose tests read.
    /// </summary>
    public void Dispose() => Disposed = true;
}

/// <summary>
/// Stands in for a bind group over one whole buffer; the ring tests compare group identity to tell
/// chunks apart.
/// </summary>
internal sealed class FakeBindGroup(IRhiBuffer buffer) : IRhiBindGroup
{
    public IRhiBuffer Buffer => buffer;
    /// <summary>
    /// A group has no label of its own and reports its buffer's label.
    /// </summary>
    public string Label => buffer.Label;
    public bool Disposed { get; private set; }
    public void Dispose() => Disposed = true;
}
