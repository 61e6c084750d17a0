using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Mesh3D;

/// <summary>
/// The glass pass's render pipelines.
///
/// Glass writes the forward HDR target rather than the geometry pass's MRT, so it cannot reuse
/// <see cref="GBufferPipelineCache"/> — and it has no uniform-future slot, so it cannot reuse
/// <see cref="Mesh3DPipelineCache"/> either.
///
/// Keyed on cull mode alone: depth state and blend follow the layer, which is fixed per cache, so they are baked
/// into the pipeline descriptor rather than into its cache key.
/// </summary>
public sealed class GlassPipelineCache : IDisposable
{
    public const int PushDataBytes = 128;

    /// <summary>
    /// Four floats, 16 bytes, of glass parameters.
    /// </summary>
    public const int ParameterFloats = 4;

    private readonly IRhiDevice _device;
    private readonly bool _frontLayer;
    private readonly RhiTextureFormat _targetFormat;
    private readonly RhiTextureFormat _depthFormat;
    private readonly IRhiShaderModule _module;
    private readonly ShaderReflection _reflection;
    private readonly Dictionary<CullMode, IRhiRenderPipeline> _pipelines = new();
    private bool _disposed;

    /// <summary>
    /// The front layer writes depth and does not blend. The other layer blends premultiplied over what lies behind
    /// it and leaves depth untouched.
    /// </summary>
    public GlassPipelineCache(
        IRhiDevice device,
        IRhiBindGroupLayout materialLayout,
        IRhiBindGroupLayout glassLayout,
        RhiTextureFormat targetFormat,
        RhiTextureFormat depthFormat,
        bool frontLayer = false)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(materialLayout);
        ArgumentNullException.ThrowIfNull(glassLayout);

        // The front layer compiles a different shader module from the other layer, not just a
        // different state over the same one.
        var moduleId = frontLayer ? ShaderModuleId.GlassLayer : ShaderModuleId.Glass;

        _device = device;
        _frontLayer = frontLayer;
        _targetFormat = targetFormat;
        _depthFormat = depthFormat;

        _reflection = ShaderCatalog.GetReflection(moduleId);
        _module = device.CreateShaderModule(new RhiShaderModuleDescriptor(moduleId, default, moduleId.ToString()));

        Layout = device.CreatePipelineLayout(new RhiPipelineLayoutDescriptor(
            [materialLayout, glassLayout],
            PushDataBytes,
            RhiShaderStages.Vertex | RhiShaderStages.Fragment,
            moduleId.ToString()));
    }

    public IRhiPipelineLayout Layout { get; }

    /// <summary>The shader's own signature — callers check the declared bind groups against it.</summary>
    public ShaderReflection Reflection => _reflection;

    /// <summary>
    /// At most one pipeline is compiled per cull mode, reused for the life of the cache.
    /// </summary>
    public IRhiRenderPipeline ForCull(CullMode cull)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!_pipelines.TryGetValue(cull, out var pipeline))
        {
            pipeline = Create(cull);
            _pipelines[cull] = pipeline;
        }
        return pipeline;
    }

    /// <summary>The static geometry stream followed by the second per-vertex stream.</summary>
    public static IReadOnlyList<RhiVertexBufferLayout> VertexLayouts() => [
        new RhiVertexBufferLayout(48, RhiVertexStepMode.Vertex, [
            new RhiVertexElement(0, RhiVertexFormat.Float32x3, 0),
            new RhiVertexElement(1, RhiVertexFormat.Float32x3, 12),
            new RhiVertexElement(2, RhiVertexFormat.Float32x2, 24),
            new RhiVertexElement(3, RhiVertexFormat.Float32x2, 32),
            new RhiVertexElement(4, RhiVertexFormat.Unorm8x4, 40),
        ]),
        new RhiVertexBufferLayout(48, RhiVertexStepMode.Vertex, [
            new RhiVertexElement(5, RhiVertexFormat.Float32x3, 0),
            new RhiVertexElement(6, RhiVertexFormat.Float32x3, 12),
        ]),
    ];

    public void Dispose()
    {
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
        Layout.Dispose();
        _module.Dispose();
    }

    private IRhiRenderPipeline Create(CullMode cull)
    {
        // The shader constants are rebuilt on each create, but create runs only once per cull
        // mode.
        var vertexConstants = ShaderConstants.Declared(_reflection, Mesh3DConstants.TargetConstants);
        var fragmentConstants = ShaderConstants.Declared(_reflection, new Dictionary<int, RhiConstant>
        {
            [64] = RhiConstant.Of(0),
            [66] = RhiConstant.Of(1),
        });

        // Premultiplied over: colour is src + dst*(1-srcAlpha); for example src (0.2, alpha 0.4)
        // over dst 1.0 gives 0.2 + 0.6 = 0.8. Destination alpha is kept.
        RhiBlendState? blend = _frontLayer
            ? null
            : new RhiBlendState(
                new RhiBlendComponent(RhiBlendFactor.One, RhiBlendFactor.OneMinusSourceAlpha, RhiBlendOperation.Add),
                new RhiBlendComponent(RhiBlendFactor.Zero, RhiBlendFactor.One, RhiBlendOperation.Add));

        // The front layer tests Greater and writes depth, so it keeps only the nearest glass
        // surface; the other layer tests GreaterEqual without writing, so surfaces at equal depth
        // still blend.
        var depth = _frontLayer
            ? new RhiDepthStencilState(_depthFormat, true, RhiCompare.Greater, 0f, 0f)
            : new RhiDepthStencilState(_depthFormat, false, RhiCompare.GreaterEqual, 0f, 0f);

        return _device.CreateRenderPipeline(new RhiRenderPipelineDescriptor(
            Layout,
            new RhiShaderStage(_module, _reflection.EntryPointFor(ShaderStage.Vertex).Name, vertexConstants),
            new RhiShaderStage(_module, _reflection.EntryPointFor(ShaderStage.Fragment).Name, fragmentConstants),
            VertexLayouts(),
            [new RhiColorTargetState(_targetFormat, blend, RhiColorWrite.All)],
            depth,
            new RhiPrimitiveState(
                RhiPrimitiveTopology.TriangleList, Mesh3DPipelineCache.CullFor(cull), RhiFrontFace.CounterClockwise, null),
            1,
            $"{(_frontLayer ? "GlassLayer" : "Glass")}-{cull}"));
    }
}
