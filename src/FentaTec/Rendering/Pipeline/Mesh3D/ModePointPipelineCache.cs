/*
 * Creates a single fixed render pipeline for the mode-point overlay in the constructor and keeps
 * it, its layout and its shader module until disposal. The constructor reads the shader's
 * reflection, creates the module and a layout with one material bind group and push data visible
 * to both stages, then builds the pipeline using the vertex format from
 * GlassPipelineCache.VertexLayouts. Colour and depth formats are fixed per instance, so a
 * different target format needs a new cache.
 */
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Mesh3D;

/// <summary>
/// The pipeline for the mode-point overlay: a triangle list in the glass
/// vertex format, blended over the colour target without writing depth.
/// The fragment stage is told whether the target is sRGB.
/// </summary>
public sealed class ModePointPipelineCache : IDisposable
{
    /// <summary>
    /// Push data size in floats; the layout multiplies it by sizeof(float), so 28 floats reserve
    /// 112 bytes.
    /// </summary>
    public const int PushDataFloats = 28;

    private readonly IRhiShaderModule _module;
    private bool _disposed;

    public ModePointPipelineCache(
        IRhiDevice device,
        IRhiBindGroupLayout materialLayout,
        RhiTextureFormat targetFormat,
        RhiTextureFormat depthFormat)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(materialLayout);

        ShaderReflection reflection =
            ShaderCatalog.GetReflection(ShaderModuleId.ModePoint);

        _module = device.CreateShaderModule(new RhiShaderModuleDescriptor(
            ShaderModuleId.ModePoint,
            Label: "ModePoint"));

        Layout = device.CreatePipelineLayout(new RhiPipelineLayoutDescriptor(
            BindGroupLayouts: [materialLayout],
            PushDataBytes: PushDataFloats * sizeof(float),
            PushDataVisibility: RhiShaderStages.Vertex | RhiShaderStages.Fragment,
            Label: "ModePoint"));

        IReadOnlyDictionary<int, RhiConstant> vertexConstants = ShaderConstants.Declared(
            reflection,
            Mesh3DConstants.TargetConstants);
        // Fragment specialisation values: constant 65 is 1 for an sRGB target and 0 otherwise, and
        // constant 64 is always 0; both go through ShaderConstants.Declared with the module's
        // reflection.
        var fragmentValues = new Dictionary<int, RhiConstant>
        {
            [64] = RhiConstant.Of(0),
            [65] = RhiConstant.Of(targetFormat.IsSrgb() ? 1 : 0),
        };
        IReadOnlyDictionary<int, RhiConstant> fragmentConstants =
            ShaderConstants.Declared(reflection, fragmentValues);

        // Colour adds the source unscaled to the destination scaled by one minus source alpha;
        // alpha adds source and destination, so 0.5 over 0.5 stores 1.0.
        var blend = new RhiBlendState(
            new RhiBlendComponent(
                RhiBlendFactor.One,
                RhiBlendFactor.OneMinusSourceAlpha,
                RhiBlendOperation.Add),
            new RhiBlendComponent(
                RhiBlendFactor.One,
                RhiBlendFactor.One,
                RhiBlendOperation.Add));

        // Fragments pass when their depth is greater than or equal to the stored value, and depth
        // is never written, so overlay triangles do not hide one another through the depth buffer.
        Pipeline = device.CreateRenderPipeline(new RhiRenderPipelineDescriptor(
            Layout,
            new RhiShaderStage(_module, reflection.EntryPointFor(ShaderStage.Vertex).Name, vertexConstants),
            new RhiShaderStage(_module, reflection.EntryPointFor(ShaderStage.Fragment).Name, fragmentConstants),
            GlassPipelineCache.VertexLayouts(),
            [new RhiColorTargetState(targetFormat, blend)],
            new RhiDepthStencilState(depthFormat, false, RhiCompare.GreaterEqual),
            new RhiPrimitiveState(RhiPrimitiveTopology.TriangleList),
            SampleCount: 1,
            Label: "ModePoint"));
    }

    public IRhiPipelineLayout Layout { get; }

    public IRhiRenderPipeline Pipeline { get; }

    /// <summary>
    /// Repeat calls return at once; otherwise resources are released in reverse order of creation.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Pipeline.Dispose();
        Layout.Dispose();
        _module.Dispose();
    }
}
