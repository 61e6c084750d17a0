/*
 * Declares the device interface that backends implement, together with the value records it uses
 * for frames and acceleration-structure builds. Resources, pipelines, query sets and command
 * encoders all come from the device. Recorded work reaches the GPU when the buffers that encoders
 * finish are passed to Submit, while WriteBuffer, WriteTexture and ReadBuffer move data without an
 * encoder. Per-frame rendering is bracketed by BeginFrame and EndFrame, which hand the same
 * RhiFrame back and forth. Streamline, DescribeMemory and TrimMemory have default bodies, so a
 * backend may leave them out.
 */
using System.Runtime.CompilerServices;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Rhi;

public interface IRhiDevice : IDisposable
{
    string AdapterName { get; }
    string ApiName { get; }
    double TimestampPeriodNanoseconds { get; }
    string StreamlineUnavailableReason { get; }
    RhiFeatures Features { get; }
    ShaderTarget ShaderTarget { get; }
    RhiLimits Limits { get; }
    RhiTextureFormat SurfaceFormat { get; }
    IRhiAccelerationStructures AccelerationStructures { get; }

    IRhiBuffer CreateBuffer(in RhiBufferDescriptor descriptor);
    IRhiTexture CreateTexture(in RhiTextureDescriptor descriptor);
    IRhiSampler CreateSampler(in RhiSamplerDescriptor descriptor);
    IRhiShaderModule CreateShaderModule(in RhiShaderModuleDescriptor descriptor);
    IRhiBindGroupLayout CreateBindGroupLayout(RhiBindGroupLayoutDescriptor descriptor);
    IRhiBindGroup CreateBindGroup(RhiBindGroupDescriptor descriptor);
    IRhiPipelineLayout CreatePipelineLayout(RhiPipelineLayoutDescriptor descriptor);
    IRhiRenderPipeline CreateRenderPipeline(RhiRenderPipelineDescriptor descriptor);
    IRhiComputePipeline CreateComputePipeline(RhiComputePipelineDescriptor descriptor);
    IRhiQuerySet CreateQuerySet(in RhiQuerySetDescriptor descriptor);
    IRhiCommandEncoder CreateCommandEncoder(string label = "");

    /// <summary>
    /// Takes the command buffers produced by IRhiCommandEncoder.Finish.
    /// </summary>
    void Submit(ReadOnlySpan<IRhiCommandBuffer> commands);
    void Flush();
    void WriteBuffer(IRhiBuffer buffer, ulong offset, ReadOnlySpan<byte> data);
    /// <summary>
    /// The unmanaged constraint lets any plain element type serve as raw texel bytes; bytesPerRow
    /// is counted in bytes, not elements of T.
    /// </summary>
    void WriteTexture<T>(in RhiTextureRegion destination, ReadOnlySpan<T> data, int bytesPerRow,
        in RhiExtent3D size) where T : unmanaged;
    IRhiReadback ReadBuffer(IRhiBuffer buffer, ulong offset = 0, ulong sizeInBytes = 0);

    bool BeginFrame(out RhiFrame frame);
    /// <summary>
    /// Pass back the frame that BeginFrame wrote out.
    /// </summary>
    bool EndFrame(in RhiFrame frame);
    void ConfigureSurface(int width, int height, bool vsync);
    void WaitIdle();
    IRhiWorkMarker MarkSubmittedWork();

    /// <summary>
    /// Defaults to null, so callers must check for it before use.
    /// </summary>
    IRhiStreamline Streamline => null;

    string DescribeMemory() => string.Empty;

    void TrimMemory()
    {
    }
}

/// <summary>
/// Presentation state for the frame being recorded. Owned by the device; lifetime ends at
/// <see cref="IRhiDevice.EndFrame"/>. <see cref="Target"/> is a borrowed view — never dispose it.
/// </summary>
public readonly record struct RhiFrame(IRhiTextureView Target, int Index, int FrameInFlight);

/// <summary>One acceleration geometry: triangle list over vertex/index buffers.
/// Strides are bytes; <see cref="Indices"/> are u16.</summary>
public readonly record struct RhiTriangleGeometry(
    IRhiBuffer Vertices, uint VertexStride, uint VertexCount,
    IRhiBuffer Indices, uint FirstIndex, uint PrimitiveCount, bool Opaque = true)
{
    /// <summary>
    /// Two bytes per u16 index, so 300 indices occupy 600 bytes of the index buffer.
    /// </summary>
    public const uint IndexStride = 2;
}

/// <summary>Build-memory needs; size scratch/result buffers from these.</summary>
public readonly record struct RhiAccelerationStructureSizes(
    ulong StructureSize, ulong BuildScratchSize, ulong UpdateScratchSize);

public readonly record struct RhiAccelerationStructureDescriptor(
    RhiAccelerationStructureKind Kind, ulong Size, string Label = "");

/// <summary>One BLAS build. <see cref="Geometries"/> must stay alive through the command list's
/// execution.</summary>
public readonly record struct RhiBottomLevelBuild(
    IRhiAccelerationStructure Destination, ReadOnlyMemory<RhiTriangleGeometry> Geometries,
    RhiAccelerationBuildOptions Flags, bool Update,
    IRhiBuffer Scratch, ulong ScratchOffset);
