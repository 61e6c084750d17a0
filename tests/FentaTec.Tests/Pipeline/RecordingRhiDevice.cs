/*
 * Implements IRhiDevice with texture and buffer objects that only keep their descriptors. It logs
 * into public lists each texture and buffer created, each render pass descriptor and
 * texture-to-texture copy begun on an encoder, and the bytes of each texture write. Every Encoder
 * writes back into the device that made it, so all encoders of one device share these lists. Calls
 * the tests don't use either do nothing or throw NotSupportedException. The shader target is the
 * one given to the constructor, Spirv by default.
 */
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Tests.Pipeline;

/// <summary>
/// An RHI device that makes textures and buffers and records the passes and copies encoded on it,
/// so a test can read what the render pipeline asked the GPU for.
/// </summary>
internal sealed class RecordingRhiDevice(ShaderTarget target = ShaderTarget.Spirv) : IRhiDevice
{
    /// <summary>
    /// Holds every texture from CreateTexture in creation order. Views from CreateView are not
    /// added.
    /// </summary>
    public List<RecordedTexture> Textures { get; } = [];

    public List<RecordedBuffer> Buffers { get; } = [];

    public List<RhiRenderPassDescriptor> RenderPasses { get; } = [];

    /// <summary>
    /// Keeps only which textures took part in each copy. Regions and extent are dropped.
    /// </summary>
    public List<(IRhiTexture Source, IRhiTexture Destination)> Copies { get; } = [];

    /// <summary>
    /// Holds one byte array per WriteTexture call, in call order.
    /// </summary>
    public List<byte[]> TextureWrites { get; } = [];

    public IRhiTexture CreateTexture(in RhiTextureDescriptor descriptor)
    {
        var texture = new RecordedTexture(descriptor);
        Textures.Add(texture);
        return texture;
    }

    public IRhiBuffer CreateBuffer(in RhiBufferDescriptor descriptor)
    {
        var buffer = new RecordedBuffer(descriptor);
        Buffers.Add(buffer);
        return buffer;
    }

    /// <summary>
    /// Each call makes a new encoder bound to this device. The label is kept but not recorded
    /// anywhere.
    /// </summary>
    public IRhiCommandEncoder CreateCommandEncoder(string label = "") => new Encoder(this, label);

    public string AdapterName => "recording";
    public string ApiName => "recording";
    public double TimestampPeriodNanoseconds => 1;
    public string StreamlineUnavailableReason => "recording";
    public RhiFeatures Features => RhiFeatures.None;
    /// <summary>
    /// Lets a test build devices for different targets, as the history-binding test does with Wgsl
    /// and Spirv.
    /// </summary>
    public ShaderTarget ShaderTarget => target;
    public RhiLimits Limits => RhiLimits.WebGpuDefaults;
    public RhiTextureFormat SurfaceFormat => RhiTextureFormat.Bgra8Unorm;
    /// <summary>
    /// Features are None, and resource kinds a test doesn't need throw. A pipeline path that asks
    /// for samplers, shaders, pipelines, readback or frames stops with an exception instead of
    /// running on.
    /// </summary>
    public IRhiAccelerationStructures AccelerationStructures => throw new NotSupportedException();
    public IRhiSampler CreateSampler(in RhiSamplerDescriptor descriptor) => throw new NotSupportedException();
    public IRhiShaderModule CreateShaderModule(in RhiShaderModuleDescriptor descriptor) => throw new NotSupportedException();
    public IRhiBindGroupLayout CreateBindGroupLayout(RhiBindGroupLayoutDescriptor descriptor) => throw new NotSupportedException();
    public IRhiBindGroup CreateBindGroup(RhiBindGroupDescriptor descriptor) => throw new NotSupportedException();
    public IRhiPipelineLayout CreatePipelineLayout(RhiPipelineLayoutDescriptor descriptor) => throw new NotSupportedException();
    public IRhiRenderPipeline CreateRenderPipeline(RhiRenderPipelineDescriptor descriptor) => throw new NotSupportedException();
    public IRhiComputePipeline CreateComputePipeline(RhiComputePipelineDescriptor descriptor) => throw new NotSupportedException();
    public IRhiQuerySet CreateQuerySet(in RhiQuerySetDescriptor descriptor) => throw new NotSupportedException();
    /// <summary>
    /// Submission, flushing, buffer uploads, surface setup and waiting are accepted and ignored.
    /// </summary>
    public void Submit(ReadOnlySpan<IRhiCommandBuffer> commands) { }
    public void Flush() { }
    public void WriteBuffer(IRhiBuffer buffer, ulong offset, ReadOnlySpan<byte> data) { }
    /// <summary>
    /// MemoryMarshal.AsBytes views the typed span as bytes, and ToArray copies them. A later change
    /// to the caller's data leaves the record as written. Region, row pitch and size are not kept.
    /// </summary>
    public void WriteTexture<T>(in RhiTextureRegion destination, ReadOnlySpan<T> data, int bytesPerRow, in RhiExtent3D size)
        where T : unmanaged => TextureWrites.Add(System.Runtime.InteropServices.MemoryMarshal.AsBytes(data).ToArray());
    public IRhiReadback ReadBuffer(IRhiBuffer buffer, ulong offset = 0, ulong sizeInBytes = 0) => throw new NotSupportedException();
    public bool BeginFrame(out RhiFrame frame) => throw new NotSupportedException();
    public bool EndFrame(in RhiFrame frame) => throw new NotSupportedException();
    public void ConfigureSurface(int width, int height, bool vsync) { }
    public void WaitIdle() { }
    public IRhiWorkMarker MarkSubmittedWork() => throw new NotSupportedException();
    public void Dispose() { }

    /// <summary>
    /// Every property forwards to the descriptor it was made from. Disposed lets a test see when
    /// its owner released it, for example through a retire queue.
    /// </summary>
    internal sealed class RecordedTexture : IRhiTexture
    {
        public RecordedTexture(RhiTextureDescriptor descriptor)
        {
            Descriptor = descriptor;
            // The default view is made once, so View returns the same object every time and tests
            // can compare it with Assert.Same.
            View = new RecordedView(this);
        }

        public RhiTextureDescriptor Descriptor { get; }
        public bool Disposed { get; private set; }
        public int Width => Descriptor.Width;
        public int Height => Descriptor.Height;
        public int DepthOrArrayLayers => Descriptor.DepthOrArrayLayers;
        public int MipLevelCount => Descriptor.MipLevelCount;
        public int SampleCount => Descriptor.SampleCount;
        public RhiTextureFormat Format => Descriptor.Format;
        public RhiTextureUsage Usage => Descriptor.Usage;
        public string Label => Descriptor.Label;
        public IRhiTextureView View { get; }
        /// <summary>
        /// Ignores the descriptor and returns a new view on each call, unlike the shared View.
        /// </summary>
        public IRhiTextureView CreateView(in RhiTextureViewDescriptor descriptor) => new RecordedView(this);
        public void Dispose() => Disposed = true;
    }

    /// <summary>
    /// Takes its format and label from its texture and keeps no state of its own.
    /// </summary>
    internal sealed class RecordedView(RecordedTexture texture) : IRhiTextureView
    {
        public IRhiTexture Texture => texture;
        public RhiTextureFormat Format => texture.Format;
        public string Label => texture.Label;
        public void Dispose() { }
    }

    /// <summary>
    /// Reports size, usage and label from its descriptor. Disposed records release, as on textures.
    /// </summary>
    internal sealed class RecordedBuffer(RhiBufferDescriptor descriptor) : IRhiBuffer
    {
        public ulong SizeInBytes => descriptor.SizeInBytes;
        public RhiBufferUsage Usage => descriptor.Usage;
        public string Label => descriptor.Label;
        public bool Disposed { get; private set; }
        public void Dispose() => Disposed = true;
    }

    /// <summary>
    /// Records only render passes and texture-to-texture copies into the owning device. Every other
    /// command is dropped or throws.
    /// </summary>
    private sealed class Encoder(RecordingRhiDevice device, string label) : IRhiCommandEncoder
    {
        public string Label => label;

        public IRhiRenderPassEncoder BeginRenderPass(RhiRenderPassDescriptor descriptor)
        {
            // The descriptor is stored as given, so tests can read its load operations. The
            // returned Pass ignores every draw and state call.
            device.RenderPasses.Add(descriptor);
            return new Pass();
        }

        public void CopyTextureToTexture(in RhiTextureRegion source, in RhiTextureRegion destination, in RhiExtent3D size) =>
            device.Copies.Add((source.Texture, destination.Texture));

        public IRhiComputePassEncoder BeginComputePass(in RhiComputePassDescriptor descriptor = default) =>
            throw new NotSupportedException();
        public void CopyBufferToBuffer(IRhiBuffer source, ulong sourceOffset, IRhiBuffer destination,
            ulong destinationOffset, ulong sizeInBytes) { }
        public void CopyBufferToTexture(in RhiBufferTextureCopy source, in RhiTextureRegion destination, in RhiExtent3D size) { }
        public void CopyTextureToBuffer(in RhiTextureRegion source, in RhiBufferTextureCopy destination, in RhiExtent3D size) { }
        public void ClearBuffer(IRhiBuffer buffer, ulong offset = 0, ulong sizeInBytes = 0) { }
        public void ResolveQuerySet(IRhiQuerySet querySet, int firstQuery, int queryCount, IRhiBuffer destination,
            ulong destinationOffset) { }
        /// <summary>
        /// Finish throws, so work encoded here is recorded but never becomes a command buffer.
        /// </summary>
        public IRhiCommandBuffer Finish(string label = "") => throw new NotSupportedException();
        public void Dispose() { }
    }

    /// <summary>
    /// Each method ignores its arguments, so drawing inside a pass leaves no trace.
    /// </summary>
    private sealed class Pass : IRhiRenderPassEncoder
    {
        public void SetPipeline(IRhiRenderPipeline pipeline) { }
        public void SetVertexBuffer(int slot, IRhiBuffer buffer, ulong offset = 0) { }
        public void SetIndexBuffer(IRhiBuffer buffer, RhiIndexFormat format, ulong offset = 0) { }
        public void SetViewport(float x, float y, float width, float height, float minDepth = 0, float maxDepth = 1) { }
        public void SetScissor(int x, int y, int width, int height) { }
        public void SetBlendConstant(in RhiClearColor color) { }
        public void Draw(int vertexCount, int instanceCount = 1, int firstVertex = 0, int firstInstance = 0) { }
        public void DrawIndexed(int indexCount, int instanceCount = 1, int firstIndex = 0, int baseVertex = 0,
            int firstInstance = 0) { }
        public void DrawIndirect(IRhiBuffer arguments, ulong offset) { }
        public void DrawIndexedIndirect(IRhiBuffer arguments, ulong offset) { }
        public void BeginOcclusionQuery(int queryIndex) { }
        public void EndOcclusionQuery() { }
        public void SetBindGroup(int index, IRhiBindGroup group, ReadOnlySpan<uint> dynamicOffsets = default) { }
        public void SetPushData(ReadOnlySpan<byte> data, int offset = 0) { }
        public void PushDebugGroup(string label) { }
        public void PopDebugGroup() { }
        public void EndPass() { }
        public void Dispose() { }
    }
}
