/*
 * Builds outline pipelines on demand and caches them per colour format, depth format and pass. All
 * of them share one shader module and one layout, both created in the constructor; the layout has
 * no bind groups and 112 bytes of push data. For looks up the triple and calls Create on a miss.
 * The mask pass writes only depth, and the shell passes test against that depth and blend into
 * colour. Dispose releases every cached pipeline, then the layout and the module, and For throws
 * after that.
 */
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Mesh3D;

/// <summary>
/// Pipelines for the outline passes: a depth-only mask pass and the shell
/// passes, which cull back or front faces and blend over the colour target.
/// One pipeline is built per colour format, depth format and pass.
/// </summary>
public sealed class OutlinePipelineCache : IDisposable
{
    public const int PushDataBytes = 112;

    private readonly IRhiDevice _device;
    private readonly IRhiShaderModule _module;
    private readonly IRhiPipelineLayout _layout;
    private readonly ShaderReflection _reflection;
    /// <summary>
    /// Because the key is the full triple, the same pass with a new colour or depth format gets its
    /// own pipeline; entries remain until Dispose.
    /// </summary>
    private readonly Dictionary<(RhiTextureFormat Colour, RhiTextureFormat Depth, OutlinePass Pass), IRhiRenderPipeline> _pipelines = [];
    private bool _disposed;

    public OutlinePipelineCache(IRhiDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);

        _device = device;
        _reflection = ShaderCatalog.GetReflection(ShaderModuleId.Outline);

        _module = device.CreateShaderModule(new RhiShaderModuleDescriptor(
            ShaderModuleId.Outline,
            Label: "Outline"));

        _layout = device.CreatePipelineLayout(new RhiPipelineLayoutDescriptor(
            BindGroupLayouts: Array.Empty<IRhiBindGroupLayout>(),
            PushDataBytes: PushDataBytes,
            PushDataVisibility: RhiShaderStages.Vertex | RhiShaderStages.Fragment,
            Label: "Outline"));
    }

    public IRhiRenderPipeline For(
        RhiTextureFormat colour,
        RhiTextureFormat depth,
        OutlinePass pass)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // On a miss the new pipeline is stored, so later calls with the same triple return that
        // same instance.
        if (!_pipelines.TryGetValue((colour, depth, pass), out IRhiRenderPipeline? pipeline))
        {
            pipeline = Create(colour, depth, pass);
            _pipelines[(colour, depth, pass)] = pipeline;
        }

        return pipeline;
    }

    /// <summary>
    /// Defines two vertex buffers with a 48-byte stride, each reading two Float32x3 attributes at
    /// offsets 0 and 12. Only the first 24 bytes of each vertex are read, so vertex 3 is read at
    /// bytes 144 and 156. A new list is built on every call.
    /// </summary>
    public static IReadOnlyList<RhiVertexBufferLayout> VertexLayouts()
    {
        return
        [
            new RhiVertexBufferLayout(
                Stride: 48,
                StepMode: RhiVertexStepMode.Vertex,
                Attributes:
                [
                    new RhiVertexElement(0, RhiVertexFormat.Float32x3, 0),
                    new RhiVertexElement(1, RhiVertexFormat.Float32x3, 12),
                ]),
            new RhiVertexBufferLayout(
                Stride: 48,
                StepMode: RhiVertexStepMode.Vertex,
                Attributes:
                [
                    new RhiVertexElement(5, RhiVertexFormat.Float32x3, 0),
                    new RhiVertexElement(6, RhiVertexFormat.Float32x3, 12),
                ]),
        ];
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        foreach (IRhiRenderPipeline pipeline in _pipelines.Values)
        {
            pipeline.Dispose();
        }

        _pipelines.Clear();
        _layout.Dispose();
        _module.Dispose();
    }

    private IRhiRenderPipeline Create(
        RhiTextureFormat colour,
        RhiTextureFormat depth,
        OutlinePass pass)
    {
        bool mask = pass == OutlinePass.Mask;

        // Colour uses RhiBlendComponent.AlphaBlend, while the alpha component multiplies both
        // source and destination by zero, so shell passes write 0 to the target's alpha.
        var blend = new RhiBlendState(
            RhiBlendComponent.AlphaBlend,
            new RhiBlendComponent(RhiBlendFactor.Zero, RhiBlendFactor.Zero, RhiBlendOperation.Add));

        // The mask pipeline has no blend, writes no colour, compares depth with Always and writes
        // depth, so every mask fragment replaces the stored depth. Shell pipelines write colour,
        // test depth with LessEqual and leave depth unchanged. The two shell passes cull Back and
        // Front, and any other pass, including Mask, culls nothing. The label names the pass and
        // colour format but not the depth format.
        return _device.CreateRenderPipeline(new RhiRenderPipelineDescriptor(
            Layout: _layout,
            Vertex: new RhiShaderStage(
                _module,
                _reflection.EntryPointFor(ShaderStage.Vertex).Name,
                ShaderConstants.Declared(_reflection, Mesh3DConstants.TargetConstants)),
            Fragment: new RhiShaderStage(
                _module,
                _reflection.EntryPointFor(ShaderStage.Fragment).Name,
                null),
            VertexBuffers: VertexLayouts(),
            ColorTargets:
            [
                new RhiColorTargetState(
                    colour,
                    mask ? null : blend,
                    mask ? RhiColorWrite.None : RhiColorWrite.All),
            ],
            DepthStencil: new RhiDepthStencilState(
                depth,
                DepthWrite: mask,
                DepthCompare: mask ? RhiCompare.Always : RhiCompare.LessEqual),
            Primitive: new RhiPrimitiveState(
                RhiPrimitiveTopology.TriangleList,
                CullMode: pass switch
                {
                    OutlinePass.ShellCullBack => RhiCullMode.Back,
                    OutlinePass.ShellCullFront => RhiCullMode.Front,
                    _ => RhiCullMode.None,
                }),
            Label: $"Outline-{pass}-{colour}"));
    }
}
