/*
 * Builds and caches alpha-blended rain render pipelines, one per cull mode, all sharing one shader
 * module and pipeline layout created in the constructor. ForCull builds a pipeline through Create
 * the first time a cull mode is requested and returns that same instance afterwards. Dispose
 * releases every cached pipeline, then the layout and module, after which ForCull throws.
 */
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Mesh3D;

/// <summary>
/// Cached rain render pipelines for cull modes: alpha blending without depth
/// writes, <c>(materialLayout, rainLayout)</c>. Shares its vertex layout with <see cref="GlassPipelineCache"/>.
/// </summary>
public sealed class RainPipelineCache : IDisposable
{
    /// <summary>
    /// Size in bytes of the push-data range the layout declares for both the vertex and fragment
    /// stages; any push made with this layout must fit within it.
    /// </summary>
    public const int PushDataBytes = 64;

    /// <summary>Number of floats in the rain parameter upload.</summary>
    public const int ParameterFloats = 12;

    private readonly IRhiDevice _device;
    /// <summary>
    /// The formats are stored so that Create can build pipelines lazily, long after the constructor
    /// has returned.
    /// </summary>
    private readonly RhiTextureFormat _targetFormat;
    private readonly RhiTextureFormat _depthFormat;
    private readonly IRhiShaderModule _module;
    /// <summary>
    /// Keyed by cull mode; nothing locks this dictionary, so ForCull and Dispose must not run at
    /// the same time.
    /// </summary>
    private readonly Dictionary<CullMode, IRhiRenderPipeline> _pipelines = [];
    private bool _disposed;

    public RainPipelineCache(
        IRhiDevice device,
        IRhiBindGroupLayout materialLayout,
        IRhiBindGroupLayout rainLayout,
        RhiTextureFormat targetFormat,
        RhiTextureFormat depthFormat)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(materialLayout);
        ArgumentNullException.ThrowIfNull(rainLayout);

        _device = device;
        _targetFormat = targetFormat;
        _depthFormat = depthFormat;

        Reflection = ShaderCatalog.GetReflection(ShaderModuleId.WorldRain);
        _module = device.CreateShaderModule(new RhiShaderModuleDescriptor(ShaderModuleId.WorldRain, default, "Rain"));
        // The material layout is listed first and the rain layout second, so draws with these
        // pipelines must set their bind groups at those two indices.
        Layout = device.CreatePipelineLayout(new RhiPipelineLayoutDescriptor(
            [materialLayout, rainLayout],
            PushDataBytes,
            RhiShaderStages.Vertex | RhiShaderStages.Fragment,
            Label: "Rain"));
    }

    public IRhiPipelineLayout Layout { get; }
    public ShaderReflection Reflection { get; }

    public IRhiRenderPipeline ForCull(CullMode cull)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // On a miss the pipeline is built and stored, so a later call with the same cull mode
        // returns the identical object without touching the device.
        if (!_pipelines.TryGetValue(cull, out var cached))
        {
            cached = Create(cull);
            _pipelines[cull] = cached;
        }

        return cached;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first so a repeated Dispose returns at once; the pipelines are released
        // before the layout and module they were built from.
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
        var vertexConstants = ShaderConstants.Declared(Reflection, Mesh3DConstants.TargetConstants);
        var fragmentConstants = ShaderConstants.Declared(
            Reflection,
            new Dictionary<int, RhiConstant>
            {
                [64] = RhiConstant.Of(0),
                [66] = RhiConstant.Of(1)
            });

        // Alpha blending, depth write disabled.
        var blend = new RhiBlendState(
            new RhiBlendComponent(RhiBlendFactor.One, RhiBlendFactor.OneMinusSourceAlpha, RhiBlendOperation.Add),
            new RhiBlendComponent(RhiBlendFactor.One, RhiBlendFactor.One, RhiBlendOperation.Add));
        // Colour uses One and OneMinusSourceAlpha, which expects premultiplied colour from the
        // fragment shader, while alpha adds source and destination. Depth is tested with
        // GreaterEqual but never written, so overlapping rain surfaces do not depth-reject one
        // another.
        var depthStencil = new RhiDepthStencilState(
            Format: _depthFormat,
            DepthWrite: false,
            DepthCompare: RhiCompare.GreaterEqual);

        // The vertex layouts come from GlassPipelineCache, so mesh buffers laid out for glass bind
        // here unchanged. The label carries the cull mode, which tells the cached variants apart
        // in debugging tools.
        return _device.CreateRenderPipeline(new RhiRenderPipelineDescriptor(
            Layout,
            new RhiShaderStage(_module, Reflection.EntryPointFor(ShaderStage.Vertex).Name, vertexConstants),
            new RhiShaderStage(_module, Reflection.EntryPointFor(ShaderStage.Fragment).Name, fragmentConstants),
            GlassPipelineCache.VertexLayouts(),
            [new RhiColorTargetState(_targetFormat, blend)],
            depthStencil,
            new RhiPrimitiveState(RhiPrimitiveTopology.TriangleList, Mesh3DPipelineCache.CullFor(cull)),
            Label: $"Rain-{cull}"));
    }
}
