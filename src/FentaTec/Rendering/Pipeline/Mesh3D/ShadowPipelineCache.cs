/*
 * Builds and caches depth-only shadow pipelines keyed by an 8-bit alpha-test reference, all
 * sharing one shader module and pipeline layout created in the constructor. ForAlphaReference
 * builds a pipeline through Create the first time a reference is requested and reuses it
 * afterwards, so at most 256 pipelines can exist. VertexLayouts describes the two vertex buffers
 * that every pipeline reads. Dispose releases the pipelines, then the layout and module, after
 * which ForAlphaReference throws.
 */
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Mesh3D;

/// <summary>
/// Cached depth-only shadow pipelines (one per alpha-test reference) for the 3D directional-shadow
/// depth pass. Depth-only: no colour targets, <c>LessEqual</c> depth test, no face culling, and a
/// constant + slope depth-bias pair (see <see cref="DepthBiasConstant"/> and
/// <see cref="DepthBiasSlopeScale"/>).
/// </summary>
public sealed class ShadowPipelineCache : IDisposable
{
    public const int PushDataBytes = 96;

    /// <summary>Constant depth bias applied by the shadow pipelines.</summary>
    public const float DepthBiasConstant = 1.25f;

    /// <summary>Slope-scaled depth bias applied by the shadow pipelines.</summary>
    public const float DepthBiasSlopeScale = 2.75f;

    private readonly IRhiDevice _device;
    private readonly RhiTextureFormat _depthFormat;
    private readonly IRhiShaderModule _module;
    private readonly ShaderReflection _reflection;
    /// <summary>
    /// The entry-point names are looked up once here rather than on every Create call.
    /// </summary>
    private readonly string _vertexEntryPoint;
    private readonly string _fragmentEntryPoint;
    private readonly Dictionary<byte, IRhiRenderPipeline> _pipelines = [];
    private bool _disposed;

    public ShadowPipelineCache(
        IRhiDevice device,
        IRhiBindGroupLayout materialLayout,
        RhiTextureFormat depthFormat)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(materialLayout);

        _device = device;
        _depthFormat = depthFormat;

        _reflection = ShaderCatalog.GetReflection(ShaderModuleId.ShadowDepth);
        _vertexEntryPoint = _reflection.EntryPointFor(ShaderStage.Vertex).Name;
        _fragmentEntryPoint = _reflection.EntryPointFor(ShaderStage.Fragment).Name;

        _module = device.CreateShaderModule(new RhiShaderModuleDescriptor(ShaderModuleId.ShadowDepth, default, "Shadow"));
        Layout = device.CreatePipelineLayout(new RhiPipelineLayoutDescriptor(
            [materialLayout],
            PushDataBytes,
            RhiShaderStages.Vertex | RhiShaderStages.Fragment,
            Label: "Shadow"));
    }

    public IRhiPipelineLayout Layout { get; }

    /// <summary>Number of cached pipelines.</summary>
    public int Count => _pipelines.Count;

    /// <summary>
    /// The default of 128 becomes a cutoff of 128 / 255 ≈ 0.502 in Create. Each distinct byte value
    /// gets its own cached pipeline.
    /// </summary>
    public IRhiRenderPipeline ForAlphaReference(byte alphaReference = 128)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_pipelines.TryGetValue(alphaReference, out var pipeline))
        {
            return pipeline;
        }

        var created = Create(alphaReference);
        _pipelines[alphaReference] = created;
        return created;
    }

    /// <summary>Vertex buffer layouts used by the shadow pipelines.</summary>
    public static IReadOnlyList<RhiVertexBufferLayout> VertexLayouts() =>
    [
        new RhiVertexBufferLayout(
            48,
            RhiVertexStepMode.Vertex,
            [
                new RhiVertexElement(0, RhiVertexFormat.Float32x3, 0),
                new RhiVertexElement(1, RhiVertexFormat.Float32x3, 12),
                new RhiVertexElement(2, RhiVertexFormat.Float32x2, 24),
                new RhiVertexElement(3, RhiVertexFormat.Float32x2, 32),
                new RhiVertexElement(4, RhiVertexFormat.Unorm8x4, 40)
            ]),
        new RhiVertexBufferLayout(
            48,
            RhiVertexStepMode.Vertex,
            [new RhiVertexElement(5, RhiVertexFormat.Float32x3, 0)])
    ];

    /// <summary>
    /// Repeated calls return early. The cached pipelines are released before the layout and module
    /// they depend on.
    /// </summary>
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

    private IRhiRenderPipeline Create(byte alphaReference)
    {
        // The vertex stage gets the same target constants as the rain pipelines. The fragment
        // stage also gets the alpha reference scaled from 0–255 into 0–1 under constant id 0; for
        // example, 64 becomes about 0.251.
        var vertexConstants = ShaderConstants.Declared(_reflection, Mesh3DConstants.TargetConstants);
        var fragmentConstants = ShaderConstants.Declared(
            _reflection,
            new Dictionary<int, RhiConstant>
            {
                [64] = RhiConstant.Of(0),
                [0] = RhiConstant.Of(alphaReference / 255f)
            });

        var vertex = new RhiShaderStage(_module, _vertexEntryPoint, vertexConstants);
        var fragment = new RhiShaderStage(_module, _fragmentEntryPoint, fragmentConstants);
        // Depth is both written and tested with LessEqual. The constant and slope-scaled bias
        // values from the public constants are applied to every fragment the pipeline rasterizes.
        var depthStencil = new RhiDepthStencilState(
            _depthFormat,
            DepthWrite: true,
            DepthCompare: RhiCompare.LessEqual,
            DepthBiasConstant: DepthBiasConstant,
            DepthBiasSlopeScale: DepthBiasSlopeScale);
        // Culling is off, so both faces of every triangle write depth, including single-sided
        // geometry.
        var primitive = new RhiPrimitiveState(RhiPrimitiveTopology.TriangleList, RhiCullMode.None);

        // VertexLayouts builds a new list on each call. The first 48-byte buffer packs a float3 at
        // 0 and at 12, a float2 at 24 and at 32, and four unorm bytes at 40; these end at 44,
        // leaving 4 bytes of padding. The second buffer also has a 48-byte stride and supplies
        // location 5 as a float3 at offset 0. The empty colour-target array makes the pass
        // depth-only.
        return _device.CreateRenderPipeline(new RhiRenderPipelineDescriptor(
            Layout,
            vertex,
            fragment,
            VertexLayouts(),
            [],
            depthStencil,
            primitive,
            Label: $"Shadow-{alphaReference}"));
    }
}
