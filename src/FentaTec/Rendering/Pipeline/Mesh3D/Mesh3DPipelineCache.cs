using FentaTec.Core.Numerics;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Mesh3D;

/// <summary>Every world pipeline one world family uses, built once and selected by state.</summary>
/// <remarks>
///     <para>
///         The set is specialised by what the shader bakes in as constants — fog and sun — so a change
///         between passes selects a prebuilt pipeline set instead of rebuilding one inside a pass that is
///         already recording.
///     </para>
///     <para>
///         Fog only becomes part of the selected state when the shader declares the fog constant; a shader
///         that does not bake fog stays in one fog-free set.
///     </para>
/// </remarks>
public sealed class Mesh3DPipelineCache : IDisposable
{
    /// <summary>
    ///     The 128 bytes of push data the vertex and fragment stages read.
    /// </summary>
    public const int PushDataBytes = 128;

    /// <summary>
    ///     The most environment sets kept before the least recently selected one is discarded.
    /// </summary>
    private const int MaxEnvironments = 4;

    /// <summary>Every frame-global value one world state uses — fog, then sun.</summary>
    private readonly record struct Environment(
        Vector3f FogColour,
        float FogDensity,
        Vector3f SunAmbient,
        Vector3f SunColour);

    private readonly IRhiDevice _device;
    private readonly RhiTextureFormat _targetFormat;
    private readonly RhiTextureFormat _depthFormat;
    private readonly IRhiShaderModule _module;
    private readonly ShaderReflection _reflection;
    private readonly string _vertexEntryPoint;
    private readonly string _fragmentEntryPoint;
    private readonly string _label;
    private readonly IReadOnlyList<RhiVertexBufferLayout> _vertexLayouts;
    private readonly Dictionary<Environment, Dictionary<Mesh3DPipelineKey, IRhiRenderPipeline>> _sets = new();
    private readonly List<Environment> _order = new();
    private readonly RetiredResources? _retired;
    private readonly bool _bakesFog;
    private Environment _environment;
    private Dictionary<Mesh3DPipelineKey, IRhiRenderPipeline> _pipelines = new();
    private Mesh3DPipelineKey _lastKey;
    private Dictionary<Mesh3DPipelineKey, IRhiRenderPipeline>? _lastSet;
    private IRhiRenderPipeline? _lastPipeline;
    private bool _disposed;

    /// <summary>
    ///     Builds the cache against the layouts its caller created (<see cref="CreateMaterialLayout" />,
    ///     <see cref="CreateCubeLayout" />) and the targets the pipelines draw and depth into.
    /// </summary>
    /// <param name="arenaLayout">
    ///     The arena pack's bind group layout, or <see langword="null" /> for the bound-draw world.
    ///     Supplying one compiles the shader's arena entry points with the arena layout as the third bind
    ///     group, and adds the alias table's single-<c>uint</c> vertex input to every pipeline's buffer list.
    /// </param>
    public Mesh3DPipelineCache(
        IRhiDevice device,
        IRhiBindGroupLayout materialLayout,
        IRhiBindGroupLayout cubeLayout,
        RhiTextureFormat targetFormat,
        RhiTextureFormat depthFormat,
        RetiredResources? retired = null,
        IRhiBindGroupLayout? arenaLayout = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(materialLayout);
        ArgumentNullException.ThrowIfNull(cubeLayout);
        _device = device;
        _targetFormat = targetFormat;
        _depthFormat = depthFormat;
        _retired = retired;
        // The default environment (all-zero fog and sun) is registered as the first set, so the
        // cache starts with one entry in the recency order and the first distinct environment
        // makes it two.
        _sets[_environment] = _pipelines;
        _order.Add(_environment);

        ShaderModuleId module = arenaLayout is null
            ? ShaderModuleId.GeomLit
            : ShaderModuleId.GeomLitArena;
        _label = module.ToString();
        _vertexLayouts = arenaLayout is null ? VertexLayouts() : ArenaVertexLayouts();
        _reflection = ShaderCatalog.GetReflection(module);
        // Probes whether the shader declares constant 5: if Declared keeps no entry from a map
        // holding only that id, fog is not baked and SetFog never changes the environment.
        _bakesFog = ShaderConstants.Declared(
            _reflection,
            new Dictionary<int, RhiConstant> { [5] = RhiConstant.Of(0f) }).Count > 0;
        _vertexEntryPoint = _reflection.EntryPointFor(ShaderStage.Vertex).Name;
        _fragmentEntryPoint = _reflection.EntryPointFor(ShaderStage.Fragment).Name;
        RhiShaderModuleDescriptor moduleDescriptor = new(module, Label: _label);
        _module = device.CreateShaderModule(ref moduleDescriptor);
        MaterialLayout = materialLayout;
        CubeLayout = cubeLayout;
        // The material and cube layouts are always groups 0 and 1; the arena layout, when given,
        // is group 2.
        Layout = device.CreatePipelineLayout(
            new RhiPipelineLayoutDescriptor(
                arenaLayout is null
                    ? new[] { materialLayout, cubeLayout }
                    : new[] { materialLayout, cubeLayout, arenaLayout },
                PushDataBytes,
                RhiShaderStages.Vertex | RhiShaderStages.Fragment,
                _label,
                true));
    }

    /// <summary>The bind-group-0 layout the cache's pipelines were built against.</summary>
    public IRhiBindGroupLayout MaterialLayout { get; }

    /// <summary>The bind-group-1 layout the cache's pipelines were built against.</summary>
    public IRhiBindGroupLayout CubeLayout { get; }

    /// <summary>The pipeline layout every cached pipeline shares.</summary>
    public IRhiPipelineLayout Layout { get; }

    /// <summary>Pipelines currently built under the current environment.</summary>
    public int Count => _pipelines.Count;

    /// <summary>
    ///     Sets the fog the shader bakes in.
    /// </summary>
    /// <remarks>
    ///     A no-op on a shader that does not declare the fog constant, so such a cache builds one fog-free
    ///     set and stays in it.
    /// </remarks>
    public void SetFog(Vector3f colour, float density)
    {
        // On a fog-free shader the current environment is passed back unchanged, which Select
        // treats as a no-op, so fog changes never split the sets.
        Select(!_bakesFog ? _environment : _environment with { FogColour = colour, FogDensity = density });
    }

    /// <summary>
    ///     Sets the sun the shader lights by.
    /// </summary>
    /// <remarks>
    ///     The sun counterpart to <see cref="SetFog" />: both are this shader's constants, so sun is part of
    ///     the same selected environment.
    /// </remarks>
    public void SetSun(Vector3f ambient, Vector3f colour)
    {
        Select(_environment with { SunAmbient = ambient, SunColour = colour });
    }

    /// <summary>The pipeline for this keyed state under the current environment, built on first request.</summary>
    public IRhiRenderPipeline ForState(
        DepthState depth,
        CullMode cull,
        BlendMode blend,
        byte alphaReference = 128,
        bool reflective = false)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        Mesh3DPipelineKey key = new(depth, cull, blend, alphaReference, reflective);
        IRhiRenderPipeline? last = _lastPipeline;
        // The cached pipeline is reused only while the current set is the one it was built in;
        // after an environment switch the same key must resolve against the new set, whose
        // constants differ.
        if (last is not null && key == _lastKey && ReferenceEquals(_lastSet, _pipelines))
        {
            return last;
        }

        // A miss builds the pipeline with the current environment's constants and stores it in the
        // current set only.
        if (!_pipelines.TryGetValue(key, out IRhiRenderPipeline? pipeline))
        {
            pipeline = Create(key);
            _pipelines[key] = pipeline;
        }

        _lastKey = key;
        _lastSet = _pipelines;
        _lastPipeline = pipeline;
        return pipeline;
    }

    /// <summary>
    ///     The per-draw vertex streams, both at a 48-byte stride: the first carries locations 0 to 4, the
    ///     second locations 5 and 6.
    /// </summary>
    public static IReadOnlyList<RhiVertexBufferLayout> VertexLayouts()
    {
        // Stream 0 packs position, normal, two UV pairs and a colour into 44 bytes padded to 48;
        // stream 1 uses 24 of its 48 bytes for locations 5 and 6.
        return
        [
            new(
                48,
                RhiVertexStepMode.Vertex,
                new RhiVertexElement[]
                {
                    new(0, RhiVertexFormat.Float32x3, 0),
                    new(1, RhiVertexFormat.Float32x3, 12),
                    new(2, RhiVertexFormat.Float32x2, 24),
                    new(3, RhiVertexFormat.Float32x2, 32),
                    new(4, RhiVertexFormat.Unorm8x4, 40),
                }),
            new(
                48,
                RhiVertexStepMode.Vertex,
                new RhiVertexElement[]
                {
                    new(5, RhiVertexFormat.Float32x3, 0),
                    new(6, RhiVertexFormat.Float32x3, 12),
                })
        ];
    }

    /// <summary>
    ///     The drawn world's vertex-stream layouts plus the alias table's single-<c>uint</c> stream at
    ///     location 7.
    /// </summary>
    public static IReadOnlyList<RhiVertexBufferLayout> ArenaVertexLayouts()
    {
        IReadOnlyList<RhiVertexBufferLayout> drawn = VertexLayouts();
        int index = 0;
        // One slot more than the drawn layouts, for the alias-table stream appended after them so
        // its buffer index follows theirs.
        RhiVertexBufferLayout[] layouts = new RhiVertexBufferLayout[1 + drawn.Count];
        foreach (RhiVertexBufferLayout layout in drawn)
        {
            layouts[index] = layout;
            index++;
        }

        // The alias stream is 4 bytes per vertex and feeds location 7, after the drawn streams'
        // locations 0 to 6.
        layouts[index] = new RhiVertexBufferLayout(
            sizeof(uint),
            RhiVertexStepMode.Vertex,
            new[] { new RhiVertexElement(7, RhiVertexFormat.Uint32, 0) });
        return layouts;
    }

    /// <summary>
    ///     Group 0 — the per-batch bindings in their fixed order: six fragment-visible bindings, a sampled
    ///     texture at an even index and the sampler beside it at <c>i + 1</c>.
    /// </summary>
    public static IRhiBindGroupLayout CreateMaterialLayout(IRhiDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        List<RhiBindGroupLayoutEntry> entries = new();
        for (int binding = 0; binding < 6; binding++)
        {
            // Even bindings 0, 2 and 4 are textures and odd bindings 1, 3 and 5 their samplers,
            // giving three texture-sampler pairs.
            entries.Add(new RhiBindGroupLayoutEntry(
                binding,
                binding % 2 == 0 ? RhiBindingType.SampledTexture : RhiBindingType.Sampler,
                RhiShaderStages.Fragment));
        }

        return device.CreateBindGroupLayout(
            new RhiBindGroupLayoutDescriptor(entries, "mesh3d-material"));
    }

    /// <summary>
    ///     Group 1 — the environment cubemap: a cube view and its sampler.
    /// </summary>
    public static IRhiBindGroupLayout CreateCubeLayout(IRhiDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return device.CreateBindGroupLayout(
            new RhiBindGroupLayoutDescriptor(
                new RhiBindGroupLayoutEntry[]
                {
                    new(0, RhiBindingType.SampledTexture, RhiShaderStages.Fragment,
                        ViewDimension: RhiTextureViewDimension.Cube),
                    new(1, RhiBindingType.Sampler, RhiShaderStages.Fragment),
                },
                "mesh3d-cube"));
    }

    /// <summary>The depth-stencil state a world state names.</summary>
    public static RhiDepthStencilState? DepthStateFor(DepthState state, RhiTextureFormat format)
    {
        // Depth testing uses GreaterEqual, so nearer fragments carry larger depth values;
        // DepthState.Disabled still returns a state, with Always and no write, rather than null.
        return state == DepthState.Disabled
            ? new RhiDepthStencilState(format, false, RhiCompare.Always)
            : new RhiDepthStencilState(format, state == DepthState.TestAndWrite, RhiCompare.GreaterEqual);
    }

    /// <summary>
    ///     The blend a world state names, or <see langword="null" /> for replace.
    /// </summary>
    public static RhiBlendState? BlendFor(BlendMode blend)
    {
        return blend switch
        {
            BlendMode.Opaque => null,
            BlendMode.AlphaBlend => new RhiBlendState(
                RhiBlendComponent.AlphaBlend,
                new RhiBlendComponent(RhiBlendFactor.One, RhiBlendFactor.OneMinusSourceAlpha, RhiBlendOperation.Add)),
            BlendMode.Additive => new RhiBlendState(
                new RhiBlendComponent(RhiBlendFactor.SourceAlpha, RhiBlendFactor.One, RhiBlendOperation.Add),
                new RhiBlendComponent(RhiBlendFactor.One, RhiBlendFactor.One, RhiBlendOperation.Add)),
            BlendMode.Modulate2X => new RhiBlendState(
                new RhiBlendComponent(RhiBlendFactor.Destination, RhiBlendFactor.Source, RhiBlendOperation.Add),
                new RhiBlendComponent(RhiBlendFactor.Zero, RhiBlendFactor.One, RhiBlendOperation.Add)),
            BlendMode.Darken => new RhiBlendState(
                new RhiBlendComponent(RhiBlendFactor.One, RhiBlendFactor.SourceAlpha, RhiBlendOperation.Add),
                new RhiBlendComponent(RhiBlendFactor.One, RhiBlendFactor.SourceAlpha, RhiBlendOperation.Add)),
            BlendMode.Modulate => new RhiBlendState(
                new RhiBlendComponent(RhiBlendFactor.Zero, RhiBlendFactor.Source, RhiBlendOperation.Add),
                new RhiBlendComponent(RhiBlendFactor.Zero, RhiBlendFactor.One, RhiBlendOperation.Add)),
            BlendMode.SourcePlusAttenuatedDestination => new RhiBlendState(
                new RhiBlendComponent(RhiBlendFactor.Zero, RhiBlendFactor.OneMinusSource, RhiBlendOperation.Add),
                new RhiBlendComponent(RhiBlendFactor.Zero, RhiBlendFactor.One, RhiBlendOperation.Add)),
            BlendMode.AddColour => new RhiBlendState(
                new RhiBlendComponent(RhiBlendFactor.One, RhiBlendFactor.One, RhiBlendOperation.Add),
                new RhiBlendComponent(RhiBlendFactor.One, RhiBlendFactor.One, RhiBlendOperation.Add)),
            _ => throw new ArgumentOutOfRangeException(
                nameof(blend), blend, "There is no world pipeline for that blend mode.")
        };
    }

    /// <summary>The cull mode a world state names.</summary>
    public static RhiCullMode CullFor(CullMode mode)
    {
        return mode switch
        {
            CullMode.Clockwise => RhiCullMode.Back,
            CullMode.CounterClockwise => RhiCullMode.Front,
            _ => RhiCullMode.None
        };
    }

    /// <summary>Releases the shader module and every cached pipeline.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first so a second Dispose returns immediately and ForState throws after
        // disposal.
        _disposed = true;
        foreach (Dictionary<Mesh3DPipelineKey, IRhiRenderPipeline> set in _sets.Values)
        {
            foreach (IRhiRenderPipeline pipeline in set.Values)
            {
                pipeline.Dispose();
            }
        }

        _sets.Clear();
        _order.Clear();
        // Pipelines are released before the layout and module they were built from.
        Layout.Dispose();
        _module.Dispose();
    }

    private IRhiRenderPipeline Create(Mesh3DPipelineKey key)
    {
        IReadOnlyDictionary<int, RhiConstant> constants = ShaderConstants.Declared(
            _reflection,
            Mesh3DConstants.Describe(
                key.AlphaReference,
                key.Reflective,
                _environment.FogColour,
                _environment.FogDensity,
                _environment.SunAmbient,
                _environment.SunColour,
                RhiTextureFormatExtensions.IsSrgb(_targetFormat),
                _targetFormat is RhiTextureFormat.Bgra8UnormSrgb or RhiTextureFormat.Rgba8UnormSrgb));
        return _device.CreateRenderPipeline(
            new RhiRenderPipelineDescriptor(
                Layout,
                new RhiShaderStage(_module, _vertexEntryPoint, constants),
                new RhiShaderStage(_module, _fragmentEntryPoint, constants),
                _vertexLayouts,
                new[] { new RhiColorTargetState(_targetFormat, BlendFor(key.Blend)) },
                DepthStateFor(key.Depth, _depthFormat),
                new RhiPrimitiveState(
                    RhiPrimitiveTopology.TriangleList,
                    CullFor(key.Cull),
                    RhiFrontFace.CounterClockwise),
                Label: _label +
                       "-" + key.Depth +
                       "-" + key.Cull +
                       "-" + key.Blend +
                       "-" + key.AlphaReference +
                       (key.Reflective ? "-reflective" : string.Empty)));
    }

    /// <summary>
    ///     Keeps the pipeline set for <paramref name="environment" />, building it on first request and
    ///     discarding the least recently selected set past the four-environment bound.
    /// </summary>
    private void Select(Environment environment)
    {
        if (environment == _environment)
        {
            return;
        }

        // The environment is updated before the set lookup so that Create, which reads
        // _environment, builds with the newly selected constants.
        _environment = environment;
        if (_sets.TryGetValue(environment, out Dictionary<Mesh3DPipelineKey, IRhiRenderPipeline>? existing))
        {
            _pipelines = existing;
            // Moving an existing environment to the end of the order makes eviction
            // least-recently-selected rather than oldest-created.
            _order.Remove(environment);
            _order.Add(environment);
            return;
        }

        _pipelines = new Dictionary<Mesh3DPipelineKey, IRhiRenderPipeline>();
        _sets[environment] = _pipelines;
        _order.Add(environment);
        // The bound is checked only after adding a new set, so the evicted entry is never the one
        // just selected: with four sets held, selecting a fifth environment discards _order[0] and
        // leaves four.
        if (_order.Count > MaxEnvironments)
        {
            Environment oldest = _order[0];
            _order.RemoveAt(0);
            // A discarded set may still be referenced by commands already recorded, so its
            // pipelines go to the retire list when one was given and are disposed at once
            // otherwise.
            Discard(_sets[oldest]);
            _sets.Remove(oldest);
        }
    }

    private void Discard(Dictionary<Mesh3DPipelineKey, IRhiRenderPipeline> set)
    {
        foreach (IRhiRenderPipeline pipeline in set.Values)
        {
            if (_retired is not null)
            {
                _retired.Retire(pipeline);
            }
            else
            {
                pipeline.Dispose();
            }
        }

        // Clearing the evicted dictionary keeps any reference to it, such as _lastSet, from
        // yielding its disposed pipelines again.
        set.Clear();
    }
}
