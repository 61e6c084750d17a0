using FentaTec.Rendering.Pipeline.Mesh3D;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Draw2D;

/// <summary>
/// One 2D shader module's render pipelines, one per blend mode it supports.
///
/// Names no particular module. Flat sprites and signed-distance text differ only in which module and
/// which blend set they are built from, so they share this set rather than each rebuilding the same
/// layout, shader modules, reflection, and fixed-function state.
/// </summary>
public sealed class SpritePipelineSet : IDisposable
{
    private readonly IRhiRenderPipeline[] _pipelines;
    private bool _disposed;

    /// <summary>Builds one pipeline per blend mode of a 2D shader module.</summary>
    /// <param name="device">The graphics device.</param>
    /// <param name="module">The shader module whose reflection owns the push block and the two entry points.</param>
    /// <param name="textureLayout">The module's one bind group layout.</param>
    /// <param name="targetFormat">The colour target's format.</param>
    /// <param name="blends">Every blend mode a draw may ask for; one pipeline is built for each.</param>
    /// <param name="depthFormat">The scene's depth attachment; the backbuffer has none.</param>
    /// <param name="intoLayer">Whether the draws land in the scene's intermediate layer.</param>
    public SpritePipelineSet(
        IRhiDevice device,
        ShaderModuleId module,
        IRhiBindGroupLayout textureLayout,
        RhiTextureFormat targetFormat,
        IReadOnlyList<BlendMode> blends,
        RhiTextureFormat depthFormat = RhiTextureFormat.Undefined,
        bool intoLayer = false)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(textureLayout);
        ArgumentNullException.ThrowIfNull(blends);

        var reflection = ShaderCatalog.GetReflection(module);
        // A module with no push block gets a layout with zero push bytes, and callers then send an
        // empty slice.
        PushDataBytes = reflection.PushBlock?.Size ?? 0;

        Module = device.CreateShaderModule(new RhiShaderModuleDescriptor(module, Label: module.ToString()));
        Layout = device.CreatePipelineLayout(new RhiPipelineLayoutDescriptor(
            BindGroupLayouts: [textureLayout],
            PushDataBytes: PushDataBytes,
            RhiShaderStages.Vertex | RhiShaderStages.Fragment,
            module.ToString(),
            false));

        var vertex = new RhiShaderStage(Module, reflection.EntryPointFor(ShaderStage.Vertex).Name);
        var fragment = new RhiShaderStage(Module, reflection.EntryPointFor(ShaderStage.Fragment).Name,
            // The display composite for the colour target's format.
            Constants: ShaderConstants.Declared(reflection,
                Mesh3DConstants.DisplayComposite(targetFormat)));

        Blends = blends;
        // Pipelines are kept in the same order as blends; ForBlend finds one by searching the
        // list, so a duplicate mode always resolves to the first pipeline for it.
        _pipelines = new IRhiRenderPipeline[blends.Count];

        for (var i = 0; i < blends.Count; i++)
        {
            _pipelines[i] = device.CreateRenderPipeline(new RhiRenderPipelineDescriptor(
                Layout: Layout,
                Vertex: vertex,
                Fragment: fragment,
                VertexBuffers: [SpriteVertexLayout.Layout()],
                ColorTargets:
                [
                    new RhiColorTargetState(
                        targetFormat, intoLayer ? LayerBlendFor(blends[i]) : BlendFor(blends[i]),
                        RhiColorWrite.All)
                ],
                // A 2D pass never participates in 3D depth. A backend with a real format still has to
                // be told not to test or write depth.
                DepthStencil: depthFormat == RhiTextureFormat.Undefined
                    ? null
                    : new RhiDepthStencilState(depthFormat, DepthWrite: false, RhiCompare.Always),
                Primitive: new RhiPrimitiveState(RhiPrimitiveTopology.TriangleList, RhiCullMode.None),
                Label: $"{module}-{blends[i]}"));
        }
    }

    /// <summary>The compiled shader module; every entry point of every pipeline is created from it.</summary>
    public IRhiShaderModule Module { get; }

    /// <summary>The layout the pipelines were built against.</summary>
    public IRhiPipelineLayout Layout { get; }

    /// <summary>The push block's size, in bytes.</summary>
    public int PushDataBytes { get; }

    /// <summary>The blend modes built, in the order <see cref="ForBlend"/> answers for them.</summary>
    public IReadOnlyList<BlendMode> Blends { get; }

    /// <summary>The pipeline for one of <see cref="Blends"/>.</summary>
    public IRhiRenderPipeline ForBlend(BlendMode blend)
    {
        for (var i = 0; i < Blends.Count; i++)
        {
            if (Blends[i] == blend)
            {
                return _pipelines[i];
            }
        }
        // Asking for a mode that was not in the list passed at construction throws here instead of
        // falling back to another pipeline.
        throw new ArgumentOutOfRangeException(nameof(blend), blend,
            "This pipeline set was not built with that blend mode.");
    }

    /// <summary>The colour blend a mode draws with.</summary>
    public static RhiBlendState? BlendFor(BlendMode blend) => blend switch
    {
        // No blending: the fragment replaces what is underneath.
        BlendMode.Opaque => null,
        BlendMode.AlphaBlend => new RhiBlendState(
            RhiBlendComponent.AlphaBlend,
            new RhiBlendComponent(RhiBlendFactor.One, RhiBlendFactor.OneMinusSourceAlpha, RhiBlendOperation.Add)),
        // Colour is added weighted by the source's alpha; alpha is added outright.
        BlendMode.Additive => new RhiBlendState(
            new RhiBlendComponent(RhiBlendFactor.SourceAlpha, RhiBlendFactor.One, RhiBlendOperation.Add),
            new RhiBlendComponent(RhiBlendFactor.One, RhiBlendFactor.One, RhiBlendOperation.Add)),
        // dst = 2 * src * dst; the target's alpha is kept.
        BlendMode.Modulate2X => new RhiBlendState(
            new RhiBlendComponent(RhiBlendFactor.Destination, RhiBlendFactor.Source, RhiBlendOperation.Add),
            new RhiBlendComponent(RhiBlendFactor.Zero, RhiBlendFactor.One, RhiBlendOperation.Add)),
        // dst = src * dst; the target's alpha is kept.
        BlendMode.Modulate => new RhiBlendState(
            new RhiBlendComponent(RhiBlendFactor.Zero, RhiBlendFactor.Source, RhiBlendOperation.Add),
            new RhiBlendComponent(RhiBlendFactor.Zero, RhiBlendFactor.One, RhiBlendOperation.Add)),
        _ => throw new ArgumentOutOfRangeException(nameof(blend), blend,
            "The 2D path does not build a pipeline for that blend mode."),
    };

    /// <summary>
    /// The colour blend a mode draws with into the scene's intermediate layer. Additive draws there
    /// leave the layer's alpha as it was; every other mode blends as it does elsewhere.
    /// </summary>
    public static RhiBlendState? LayerBlendFor(BlendMode blend) => blend switch
    {
        BlendMode.Additive => new RhiBlendState(
            new RhiBlendComponent(RhiBlendFactor.SourceAlpha, RhiBlendFactor.One, RhiBlendOperation.Add),
            new RhiBlendComponent(RhiBlendFactor.Zero, RhiBlendFactor.One, RhiBlendOperation.Add)),
        _ => BlendFor(blend),
    };

    /// <summary>Releases every pipeline, the pipeline layout, and the shader module.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Pipelines are released before the layout and module they reference.
        foreach (var pipeline in _pipelines)
        {
            pipeline.Dispose();
        }
        Layout.Dispose();
        Module.Dispose();
    }
}

/// <summary>
/// The vertex layout the sprite shader consumes. It follows <see cref="Vertex2D"/> exactly, so the
/// geometry buffer is byte-identical to what recording wrote.
/// </summary>
public static class SpriteVertexLayout
{
    /// <summary>The layout for <see cref="Vertex2D"/>; one buffer, per-vertex, three attributes.</summary>
    public static RhiVertexBufferLayout Layout() => new(
        Stride: Vertex2D.Size,
        StepMode: RhiVertexStepMode.Vertex,
        Attributes:
        [
            new RhiVertexElement(Location: 0, RhiVertexFormat.Float32x2, Offset: 0),
            new RhiVertexElement(Location: 1, RhiVertexFormat.Float32x2, Offset: 8),
            new RhiVertexElement(Location: 2, RhiVertexFormat.Unorm8x4, Offset: 16),
        ]);
}
