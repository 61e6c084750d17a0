/*
 * Draws opaque geometry a second time, writing per-vertex motion into the scene's velocity target
 * and testing against the scene's existing depth without changing it. The constructor builds the
 * shader module and push-data layout once. Pipelines are built on first use for each velocity
 * texture format and then cached. Record then binds the pipeline, packs each draw's poses into
 * push data and issues one indexed draw per entry. Dispose releases the cached pipelines, then the
 * layout and module, and makes later Record calls throw.
 */
using System.Runtime.InteropServices;
using FentaTec.Rendering.Pipeline.Mesh3D;
using FentaTec.Rendering.Pipeline.Targets;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Deferred;

/// <summary>
/// One opaque draw with current and previous poses. Current and previous vertices are bound on
/// vertex buffers 0 and 1.
/// </summary>
internal readonly record struct ObjectVelocityDraw(
    IRhiBuffer Vertices,
    IRhiBuffer PreviousVertices,
    IRhiBuffer Indices,
    int IndexOffset,
    int IndexCount,
    FentaTec.Core.Numerics.Matrix4f Current,
    FentaTec.Core.Numerics.Matrix4f Previous,
    bool FirstPerson,
    float PoseBlend,
    float PreviousPoseBlend);

/// <summary>
/// Object velocity. Each vertex is transformed with the current and the previous pose and the
/// motion is written to the red and green channels of the velocity target. Opaque depth is reused
/// read-only.
/// </summary>
internal sealed class ObjectVelocityPass : IDisposable
{
    /// <summary>
    /// Must equal the 32 floats that Record packs per draw (32 × 4 bytes).
    /// </summary>
    public const int PushDataBytes = 128;
    private const float DepthBias = 4f;

    private readonly IRhiDevice _device;
    private readonly ShaderReflection _reflection;
    private readonly IRhiShaderModule _module;
    private readonly IRhiPipelineLayout _layout;
    /// <summary>
    /// Keyed by velocity texture format, so a target with a different format gets its own pipeline
    /// instead of a mismatched one.
    /// </summary>
    private readonly Dictionary<RhiTextureFormat, IRhiRenderPipeline> _pipelines = [];
    private bool _disposed;

    public ObjectVelocityPass(IRhiDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
        _reflection = ShaderCatalog.GetReflection(ShaderModuleId.ObjectVelocity);
        var moduleDescriptor = new RhiShaderModuleDescriptor(ShaderModuleId.ObjectVelocity, new ShaderVariant(), "ObjectVelocity");
        _module = device.CreateShaderModule(ref moduleDescriptor);
        _layout = device.CreatePipelineLayout(new RhiPipelineLayoutDescriptor([], PushDataBytes, RhiShaderStages.Vertex | RhiShaderStages.Fragment, "ObjectVelocity"));
    }

    /// <summary>
    /// Looks up the cache first, so the pipeline is built only once per format. Each vertex buffer
    /// has a 48-byte stride, and only a three-float position at offset 0 is read from it. Depth
    /// writes are off and the test is LessEqual with a bias of 4, so surfaces already in depth
    /// pass. The color mask writes red and green only, leaving the target's other channels
    /// unchanged.
    /// </summary>
    private IRhiRenderPipeline PipelineFor(RhiTextureFormat velocity)
    {
        if (_pipelines.TryGetValue(velocity, out var cached))
        {
            return cached;
        }

        var pipeline = _device.CreateRenderPipeline(new RhiRenderPipelineDescriptor(
            _layout,
            new RhiShaderStage(_module, _reflection.EntryPointFor(ShaderStage.Vertex).Name, ShaderConstants.Declared(_reflection, Mesh3DConstants.TargetConstants)),
            new RhiShaderStage(_module, _reflection.EntryPointFor(ShaderStage.Fragment).Name),
            [
                new RhiVertexBufferLayout(48, RhiVertexStepMode.Vertex, [new RhiVertexElement(0, RhiVertexFormat.Float32x3, 0)]),
                new RhiVertexBufferLayout(48, RhiVertexStepMode.Vertex, [new RhiVertexElement(1, RhiVertexFormat.Float32x3, 0)]),
            ],
            [new RhiColorTargetState(velocity, null, RhiColorWrite.Red | RhiColorWrite.Green)],
            new RhiDepthStencilState(SceneTargetSet.FormatOf(SceneTargetId.Depth), false, RhiCompare.LessEqual, DepthBias, 0f),
            new RhiPrimitiveState(RhiPrimitiveTopology.TriangleList, RhiCullMode.Back, RhiFrontFace.CounterClockwise),
            Label: $"ObjectVelocity-{velocity}"));
        _pipelines[velocity] = pipeline;
        return pipeline;
    }

    public void Record(IRhiCommandEncoder encoder, SceneTargetSet scene, IReadOnlyList<ObjectVelocityDraw> draws, RhiTimestampWrites? timestamps)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(draws);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Both attachments load, so earlier velocity and depth contents are kept. The depth view
        // is read-only, so the clear value has no effect.
        using var pass = encoder.BeginRenderPass(new RhiRenderPassDescriptor(
            [new RhiColorAttachment(scene.View(SceneTargetId.Velocity), RhiLoadOp.Load, RhiStoreOp.Store)],
            new RhiDepthAttachment(scene.View(SceneTargetId.Depth), RhiLoadOp.Load, RhiStoreOp.Store, DepthClearValue: 0f, DepthReadOnly: true),
            timestamps,
            Label: "object-velocity"));
        pass.SetPipeline(PipelineFor(scene.View(SceneTargetId.Velocity).Texture.Format));
        pass.SetScissor(0, 0, scene.Width, scene.Height);
        Span<float> push = stackalloc float[32];
        // Null forces the first draw to set the viewport. After that, it changes only when
        // FirstPerson flips: draws F, F, T set it twice.
        bool? firstPerson = null;
        foreach (var draw in draws)
        {
            if (firstPerson != draw.FirstPerson)
            {
                // First-person geometry uses the 0.9..1 depth range.
                pass.SetViewport(0f, 0f, scene.Width, scene.Height, draw.FirstPerson ? 0.9f : 0f, 1f);
                firstPerson = draw.FirstPerson;
            }

            // Slots 0..15 take the full current matrix in column-major order. Slots 16..27 take
            // the previous matrix's first, second and fourth rows, written row by row.
            draw.Current.CopyColumnMajorTo(push[..16]);
            var p = draw.Previous;
            push[16] = p.M11; push[17] = p.M12; push[18] = p.M13; push[19] = p.M14;
            push[20] = p.M21; push[21] = p.M22; push[22] = p.M23; push[23] = p.M24;
            push[24] = p.M41; push[25] = p.M42; push[26] = p.M43; push[27] = p.M44;
            push[28] = draw.PoseBlend;
            push[29] = draw.PreviousPoseBlend;
            // Zeros pad the block to exactly 32 floats, matching PushDataBytes.
            push[30] = 0f;
            push[31] = 0f;
            pass.SetPushData(MemoryMarshal.AsBytes(push));
            pass.SetVertexBuffer(0, draw.Vertices);
            pass.SetVertexBuffer(1, draw.PreviousVertices);
            // Indices are read as 32-bit values. IndexOffset is passed as the first index, and one
            // instance is drawn.
            pass.SetIndexBuffer(draw.Indices, RhiIndexFormat.Uint32);
            pass.DrawIndexed(draw.IndexCount, 1, draw.IndexOffset);
        }

        pass.EndPass();
    }

    public void Dispose()
    {
        // Repeated calls return early, so pipelines, layout and module are each disposed once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        foreach (var pipeline in _pipelines.Values)
        {
            pipeline.Dispose();
        }

        _pipelines.Clear();
        _layout.Dispose();
        _module.Dispose();
    }
}
