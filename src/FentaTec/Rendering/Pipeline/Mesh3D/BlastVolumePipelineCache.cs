/*
 * Builds one fixed render pipeline for blast volumes and owns its GPU objects until disposal. The
 * constructor loads the shader's reflection, creates the module and a layout of two bind groups
 * plus a push block, then assembles the pipeline from them. The reflection also supplies the
 * entry-point names and filters the constants each stage gets. Dispose releases everything once.
 */
using FentaTec.Shaders;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.Mesh3D;

using FentaTec.Rendering.Pipeline.Meshes;


/// <summary>The blast-volume pipeline: the G-buffer pass's camera constants with a material and a
/// blast bind group. The fragment stage writes coverage into its own target: color overwrites and
/// alpha accumulates additively; depth is neither tested nor written.</summary>
public sealed class BlastVolumePipelineCache : IDisposable
{
    /// <summary>The push block's size in floats.</summary>
    public const int PushDataFloats = 20;

    /// <summary>The blast parameters' float count.</summary>
    public const int ParameterFloats = 108;

    /// <summary>Floats per blast slot.</summary>
    public const int SlotFloats = 20;

    public const int BlastSlots = 3;

    /// <summary>
    /// Kept private only so Dispose can release it; callers reach the layout and pipeline through
    /// the properties.
    /// </summary>
    private readonly IRhiShaderModule _module;
    private bool _disposed;

    public BlastVolumePipelineCache(
        IRhiDevice device,
        IRhiBindGroupLayout materialLayout,
        IRhiBindGroupLayout blastLayout,
        RhiTextureFormat targetFormat,
        RhiTextureFormat depthFormat)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(materialLayout);
        ArgumentNullException.ThrowIfNull(blastLayout);

        Reflection = ShaderCatalog.GetReflection(ShaderModuleId.BlastVolumeFentaTec);
        _module = device.CreateShaderModule(new RhiShaderModuleDescriptor(
            ShaderModuleId.BlastVolumeFentaTec,
            ShaderVariant.None,
            "BlastVolume"));

        // Group order follows the array: material first, blast second. The push block is 20
        // floats, so 20 * 4 = 80 bytes, visible to both stages.
        Layout = device.CreatePipelineLayout(new RhiPipelineLayoutDescriptor(
            new[] { materialLayout, blastLayout },
            PushDataFloats * sizeof(float),
            RhiShaderStages.Vertex | RhiShaderStages.Fragment,
            "BlastVolume"));

        IReadOnlyDictionary<int, RhiConstant> vertexConstants = ShaderConstants.Declared(
            Reflection,
            Mesh3DConstants.TargetConstants);
        // The fragment stage gets its own constant map, with id 64 set to zero, instead of the
        // target constants the vertex stage receives.
        IReadOnlyDictionary<int, RhiConstant> fragmentConstants = ShaderConstants.Declared(
            Reflection,
            new Dictionary<int, RhiConstant>
            {
                [64] = RhiConstant.Of(0),
            });

        // Color overwrites; alpha accumulates additively.
        var blend = new RhiBlendState(
            new RhiBlendComponent(RhiBlendFactor.One, RhiBlendFactor.Zero, RhiBlendOperation.Add),
            new RhiBlendComponent(RhiBlendFactor.One, RhiBlendFactor.One, RhiBlendOperation.Add));

        // Reuses the glass pipeline's vertex layouts, so meshes drawn here must use that vertex
        // format.
        Pipeline = device.CreateRenderPipeline(new RhiRenderPipelineDescriptor(
            Layout,
            new RhiShaderStage(
                _module,
                Reflection.EntryPointFor(ShaderStage.Vertex).Name,
                vertexConstants),
            new RhiShaderStage(
                _module,
                Reflection.EntryPointFor(ShaderStage.Fragment).Name,
                fragmentConstants),
            GlassPipelineCache.VertexLayouts(),
            new[] { new RhiColorTargetState(targetFormat, blend) },
            new RhiDepthStencilState(depthFormat, false, RhiCompare.Always),
            Label: "BlastVolume"));
    }

    public ShaderReflection Reflection { get; }
    public IRhiPipelineLayout Layout { get; }
    public IRhiRenderPipeline Pipeline { get; }
    public void Dispose()
    {
        // A second call returns here, so nothing is disposed twice.
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        // Released in reverse creation order, so the pipeline goes before the layout and module it
        // was built from.
        Pipeline.Dispose();
        Layout.Dispose();
        _module.Dispose();
    }
}
