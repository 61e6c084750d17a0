using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Mesh3D;

/// <summary>
/// The geometry pass's render pipelines.
///
/// Distinct from <see cref="Mesh3DPipelineCache"/> because the output targets differ: it writes four
/// render targets. Distinct, rather than branching one cache, because the *shader* differs — different entry
/// points over a different module.
///
/// <para>
/// Keyed on <see cref="GBufferPipelineKey"/>: depth state, cull mode, blend and alpha reference. The alpha
/// reference reaches the fragment shader as an override constant, so each reference compiles its own pipeline.
/// </para>
/// </summary>
public sealed class GBufferPipelineCache : IDisposable
{
    /// <summary>The targets declared in the shader's own <c>OutputStruct</c> order.</summary>
    public const int BaseColourTarget = 0;

    /// <summary>Where the baked component lives — the target a <see cref="BlendMode.Modulate"/> blend writes.</summary>
    public const int BakedTarget = 3;

    /// <summary>
    /// The constructor rejects any other number of target formats, and TargetsFor emits one colour
    /// target per format, so this must match the shader's output count.
    /// </summary>
    public const int TargetCount = 4;

    /// <summary>
    /// Covers both stages: the pipeline layout exposes these bytes to the vertex and fragment
    /// shaders alike.
    /// </summary>
    public const int PushDataBytes = 128;

    private readonly IRhiDevice _device;
    private readonly IReadOnlyList<RhiTextureFormat> _targetFormats;
    private readonly RhiTextureFormat _depthFormat;
    private readonly IRhiShaderModule _module;
    private readonly ShaderReflection _reflection;
    private readonly string _vertexEntryPoint;
    private readonly string _fragmentEntryPoint;
    private readonly Dictionary<GBufferPipelineKey, IRhiRenderPipeline> _pipelines = new();
    private bool _disposed;

    public GBufferPipelineCache(
        IRhiDevice device,
        IRhiBindGroupLayout materialLayout,
        IRhiBindGroupLayout surfaceLayout,
        IReadOnlyList<RhiTextureFormat> targetFormats,
        RhiTextureFormat depthFormat)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(materialLayout);
        ArgumentNullException.ThrowIfNull(surfaceLayout);
        ArgumentNullException.ThrowIfNull(targetFormats);
        // Checked up front because a wrong count would only surface later as a pipeline whose
        // targets disagree with the shader's outputs.
        if (targetFormats.Count != TargetCount)
        {
            throw new ArgumentException($"The geometry pass writes exactly {TargetCount} targets.", nameof(targetFormats));
        }

        _device = device;
        _targetFormats = targetFormats;
        _depthFormat = depthFormat;

        // Entry point names come from reflection rather than literals, so renaming them in the
        // shader needs no change here.
        _reflection = ShaderCatalog.GetReflection(ShaderModuleId.GBuffer);
        _vertexEntryPoint = _reflection.EntryPointFor(ShaderStage.Vertex).Name;
        _fragmentEntryPoint = _reflection.EntryPointFor(ShaderStage.Fragment).Name;
        _module = device.CreateShaderModule(new RhiShaderModuleDescriptor(ShaderModuleId.GBuffer, default, "GBuffer"));

        Layout = device.CreatePipelineLayout(new RhiPipelineLayoutDescriptor(
            [materialLayout, surfaceLayout],
            PushDataBytes: PushDataBytes,
            PushDataVisibility: RhiShaderStages.Vertex | RhiShaderStages.Fragment,
            Label: "GBuffer"));
    }

    public IRhiPipelineLayout Layout { get; }

    /// <summary>Pipelines compiled so far — the whole point of the cache is that this stops growing.</summary>
    public int Count => _pipelines.Count;

    /// <summary>
    /// Each distinct combination of the four arguments compiles one pipeline on first use and
    /// returns the same instance afterwards; the cache never evicts.
    /// </summary>
    public IRhiRenderPipeline ForState(
        DepthState depth, CullMode cull, BlendMode blend = BlendMode.Opaque, byte alphaReference = 128)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The alpha reference is part of the key, so callers passing many different references
        // grow the cache by one pipeline each.
        var key = new GBufferPipelineKey(depth, cull, blend, alphaReference);
        if (_pipelines.TryGetValue(key, out var cached))
        {
            return cached;
        }

        var created = Create(key);
        _pipelines[key] = created;
        return created;
    }

    /// <summary>The static geometry stream followed by the second per-vertex stream.</summary>
    public static IReadOnlyList<RhiVertexBufferLayout> VertexLayouts() => [
        new RhiVertexBufferLayout(48, RhiVertexStepMode.Vertex, [
            new RhiVertexElement(0, RhiVertexFormat.Float32x3, 0),
            new RhiVertexElement(1, RhiVertexFormat.Float32x3, 12),
            new RhiVertexElement(2, RhiVertexFormat.Float32x2, 24),
            new RhiVertexElement(3, RhiVertexFormat.Float32x2, 32),
            new RhiVertexElement(4, RhiVertexFormat.Unorm8x4, 40),
            new RhiVertexElement(5, RhiVertexFormat.Unorm8x4, 44),
        ]),
        new RhiVertexBufferLayout(48, RhiVertexStepMode.Vertex, [
            new RhiVertexElement(6, RhiVertexFormat.Float32x3, 0),
            new RhiVertexElement(7, RhiVertexFormat.Float32x3, 12),
        ]),
    ];

    /// <summary>
    /// Opaque draws write every channel of every target. A blended draw writes the colour channels of one target
    /// only — additive into the base colour, modulate into the baked target — and leaves the others untouched.
    /// </summary>
    public static IReadOnlyList<RhiColorTargetState> TargetsFor(BlendMode blend, IReadOnlyList<RhiTextureFormat> formats)
    {
        ArgumentNullException.ThrowIfNull(formats);

        // Any blend other than additive or modulate is treated as opaque: no blending and all
        // channels written on every target.
        if (blend is not (BlendMode.Additive or BlendMode.Modulate))
        {
            return [.. formats.Select(format => new RhiColorTargetState(format, null, RhiColorWrite.All))];
        }

        // Modulate computes dst*src + src*dst, which is 2*src*dst; for example src 0.5 over dst
        // 0.8 gives 0.8. Additive computes src + dst.
        var modulate = blend == BlendMode.Modulate;
        var blendedTarget = modulate ? BakedTarget : BaseColourTarget;
        // The alpha component keeps the destination alpha (zero times source plus one times
        // destination), and alpha is also masked off the write.
        var blendState = new RhiBlendState(
            new RhiBlendComponent(
                modulate ? RhiBlendFactor.Destination : RhiBlendFactor.One,
                modulate ? RhiBlendFactor.Source : RhiBlendFactor.One,
                RhiBlendOperation.Add),
            new RhiBlendComponent(RhiBlendFactor.Zero, RhiBlendFactor.One, RhiBlendOperation.Add));

        var targets = new List<RhiColorTargetState>();
        // Every target other than the blended one gets a write mask of None, so a blended draw
        // cannot disturb the others.
        for (var i = 0; i < formats.Count; i++)
        {
            targets.Add(i == blendedTarget
                ? new RhiColorTargetState(formats[i], blendState, RhiColorWrite.Red | RhiColorWrite.Green | RhiColorWrite.Blue)
                : new RhiColorTargetState(formats[i], null, RhiColorWrite.None));
        }
        return targets;
    }

    public void Dispose()
    {
        // Repeated calls are harmless; only the first releases anything.
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        // Pipelines are released before the layout and module they were built from.
        foreach (var pipeline in _pipelines.Values)
        {
            pipeline.Dispose();
        }
        _pipelines.Clear();
        Layout.Dispose();
        _module.Dispose();
    }

    private IReadOnlyDictionary<int, RhiConstant> TargetConstants() =>
        ShaderConstants.Declared(_reflection, Mesh3DConstants.TargetConstants);

    private IRhiRenderPipeline Create(GBufferPipelineKey key)
    {
        // The alpha reference is scaled from 0..255 to 0..1, so the default 128 becomes about
        // 0.502.
        var fragmentConstants = ShaderConstants.Declared(_reflection, new Dictionary<int, RhiConstant>
        {
            [64] = RhiConstant.Of(0),
            [0] = RhiConstant.Of(key.AlphaReference / 255f),
            [66] = RhiConstant.Of(1),
        });

        return _device.CreateRenderPipeline(new RhiRenderPipelineDescriptor(
            Layout,
            new RhiShaderStage(_module, _vertexEntryPoint, TargetConstants()),
            new RhiShaderStage(_module, _fragmentEntryPoint, fragmentConstants),
            VertexLayouts(),
            TargetsFor(key.Blend, _targetFormats),
            Mesh3DPipelineCache.DepthStateFor(key.Depth, _depthFormat),
            new RhiPrimitiveState(
                RhiPrimitiveTopology.TriangleList, Mesh3DPipelineCache.CullFor(key.Cull), RhiFrontFace.CounterClockwise, null),
            1,
            $"GBuffer-{key.Depth}-{key.Cull}-{key.Blend}-{key.AlphaReference}"));
    }
}
