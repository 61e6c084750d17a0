using FentaTec.Shaders;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.Mesh3D;

using FentaTec.Rendering.Pipeline.Meshes;


/// <summary>The G-buffer's card pipeline: draws mesh vertices into the mesh view's color targets
/// with the card shader. The cards pass stays opaque.</summary>
public sealed class CardPipeline : IDisposable
{
    /// <summary>The push block's size in bytes.</summary>
    public const int PushDataBytes = 128;

    /// <summary>A card capture writes exactly the mesh view's color targets.</summary>
    public const int TargetCount = 4;

    private bool _disposed;

    public CardPipeline(
        IRhiDevice device,
        IRhiBindGroupLayout materialLayout,
        IReadOnlyList<RhiTextureFormat> targetFormats,
        RhiTextureFormat depthFormat)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(materialLayout);
        ArgumentNullException.ThrowIfNull(targetFormats);
        // The count is checked before any GPU object is created, so a wrong list leaves nothing to
        // dispose.
        if (targetFormats.Count != TargetCount)
        {
            // A card capture writes exactly the mesh view's four targets.
            throw new ArgumentException(
                $"A card capture writes exactly {TargetCount} targets.", nameof(targetFormats));
        }

        ShaderReflection reflection = ShaderCatalog.GetReflection(ShaderModuleId.Card);
        Module = device.CreateShaderModule(new RhiShaderModuleDescriptor(
            ShaderModuleId.Card,
            ShaderVariant.None,
            "Card"));

        Layout = device.CreatePipelineLayout(new RhiPipelineLayoutDescriptor(
            new[] { materialLayout },
            CardPipeline.PushDataBytes,
            RhiShaderStages.Vertex | RhiShaderStages.Fragment,
            "Card"));

        // Depth tests less-or-equal against what was drawn before and is written.
        Pipeline = device.CreateRenderPipeline(new RhiRenderPipelineDescriptor(
            Layout,
            new RhiShaderStage(
                Module,
                reflection.EntryPointFor(ShaderStage.Vertex).Name,
                ShaderConstants.Declared(reflection, Mesh3DConstants.TargetConstants)),
            new RhiShaderStage(
                Module,
                reflection.EntryPointFor(ShaderStage.Fragment).Name,
                ShaderConstants.Declared(
                    reflection,
                    new Dictionary<int, RhiConstant>
                    {
                        [66] = RhiConstant.Of(1),
                    })),
            CardPipeline.VertexLayouts(),
            targetFormats.Select(format => new RhiColorTargetState(format)).ToList(),
            new RhiDepthStencilState(depthFormat, DepthWrite: true, RhiCompare.LessEqual),
            Label: "Card"));
    }

    public IRhiShaderModule Module { get; }
    public IRhiPipelineLayout Layout { get; }
    public IRhiRenderPipeline Pipeline { get; }

    /// <summary>The declared vertex inputs: one 48-byte vertex stream of two three-float vectors,
    /// two two-float vectors and one packed element.</summary>
    public static IReadOnlyList<RhiVertexBufferLayout> VertexLayouts()
        => new[]
        {
            new RhiVertexBufferLayout(
                48,
                RhiVertexStepMode.Vertex,
                new[]
                {
                    new RhiVertexElement(0, RhiVertexFormat.Float32x3, 0),
                    new RhiVertexElement(1, RhiVertexFormat.Float32x3, 12),
                    new RhiVertexElement(2, RhiVertexFormat.Float32x2, 24),
                    new RhiVertexElement(3, RhiVertexFormat.Float32x2, 32),
                    new RhiVertexElement(4, RhiVertexFormat.Unorm8x4, 40),
                }),
        };

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        // Disposed in reverse order of creation, pipeline first.
        Pipeline.Dispose();
        Layout.Dispose();
        Module.Dispose();
    }
}
