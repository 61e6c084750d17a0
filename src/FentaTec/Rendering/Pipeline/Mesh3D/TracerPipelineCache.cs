/*
 * Lazily builds and caches one tracer render pipeline per TracerStyle. Every pipeline shares one
 * shader module and one pipeline layout, both created in the constructor from the caller's
 * material layout plus 80 bytes of push data visible to the vertex and fragment stages. For
 * returns the cached pipeline for a style or creates it on first request. Dispose releases the
 * pipelines, then the layout and module, but not the material layout.
 */
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Mesh3D;

/// <summary>One pipeline per <see cref="TracerStyle"/>; the styles differ in colour blending. The material bind group
/// layout is owned by the caller.</summary>
public sealed class TracerPipelineCache : IDisposable
{
    /// <summary>
    /// 20 floats × 4 bytes = 80 bytes of push data.
    /// </summary>
    public const int PushDataFloats = 20;
    public const int PushDataBytes = PushDataFloats * 4;

    private readonly IRhiDevice _device;
    private readonly RhiTextureFormat _targetFormat;
    private readonly RhiTextureFormat _depthFormat;
    private readonly IRhiShaderModule _module;
    private readonly Dictionary<TracerStyle, IRhiRenderPipeline> _pipelines = [];
    private bool _disposed;

    public TracerPipelineCache(IRhiDevice device, IRhiBindGroupLayout materialLayout, RhiTextureFormat targetFormat, RhiTextureFormat depthFormat)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(materialLayout);

        _device = device;
        _targetFormat = targetFormat;
        _depthFormat = depthFormat;
        Reflection = ShaderCatalog.GetReflection(ShaderModuleId.Tracer);
        _module = device.CreateShaderModule(new RhiShaderModuleDescriptor(ShaderModuleId.Tracer, Label: "Tracer"));
        Layout = device.CreatePipelineLayout(new RhiPipelineLayoutDescriptor([materialLayout], PushDataBytes, RhiShaderStages.Vertex | RhiShaderStages.Fragment, "Tracer"));
    }

    public IRhiPipelineLayout Layout { get; }
    public ShaderReflection Reflection { get; }

    public IRhiRenderPipeline For(TracerStyle style)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // There is no eviction: at most one pipeline exists per style value requested.
        if (_pipelines.TryGetValue(style, out IRhiRenderPipeline? pipeline))
            return pipeline;
        pipeline = Create(style);
        _pipelines[style] = pipeline;
        return pipeline;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        foreach (IRhiRenderPipeline pipeline in _pipelines.Values)
            pipeline.Dispose();
        _pipelines.Clear();
        Layout.Dispose();
        _module.Dispose();
    }

    private IRhiRenderPipeline Create(TracerStyle style)
    {
        IReadOnlyDictionary<int, RhiConstant> vertex = ShaderConstants.Declared(Reflection, Mesh3DConstants.TargetConstants);
        // Fragment constant 65 is 1 when the target format is sRGB and 0 otherwise, while constant
        // 64 is always 0.
        IReadOnlyDictionary<int, RhiConstant> fragment = ShaderConstants.Declared(Reflection, new Dictionary<int, RhiConstant>
        {
            [64] = RhiConstant.Of(0),
            [65] = RhiConstant.Of(_targetFormat.IsSrgb() ? 1 : 0),
        });

        // Retail uses standard alpha blending (src·a + dst·(1−a)); every other style adds source
        // colour onto the target (src + dst).
        RhiBlendComponent color = style == TracerStyle.Retail
            ? new RhiBlendComponent(RhiBlendFactor.SourceAlpha, RhiBlendFactor.OneMinusSourceAlpha, RhiBlendOperation.Add)
            : new RhiBlendComponent(RhiBlendFactor.One, RhiBlendFactor.One, RhiBlendOperation.Add);
        // Alpha is always accumulated additively, regardless of style.
        RhiBlendState blend = new(color, new RhiBlendComponent(RhiBlendFactor.One, RhiBlendFactor.One, RhiBlendOperation.Add));
        // Depth is tested with GreaterEqual but never written, so tracers leave the depth buffer
        // unchanged for later draws.
        RhiDepthStencilState depth = new(_depthFormat, DepthWrite: false, RhiCompare.GreaterEqual);
        RhiRenderPipelineDescriptor descriptor = new(
            Layout,
            new RhiShaderStage(_module, Reflection.EntryPointFor(ShaderStage.Vertex).Name, vertex),
            new RhiShaderStage(_module, Reflection.EntryPointFor(ShaderStage.Fragment).Name, fragment),
            GlassPipelineCache.VertexLayouts(),
            [new RhiColorTargetState(_targetFormat, blend)],
            depth,
            new RhiPrimitiveState(RhiPrimitiveTopology.TriangleList, RhiCullMode.None),
            Label: $"Tracer-{style}");
        return _device.CreateRenderPipeline(descriptor);
    }
}
