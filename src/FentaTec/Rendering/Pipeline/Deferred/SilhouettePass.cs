using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Pipeline.Mesh3D;
using FentaTec.Rendering.Pipeline.Passes;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Deferred;

/// <summary>One enabled object's meshes inside a silhouette group, with the skeletal blend its
/// vertex stage needs.</summary>
internal readonly record struct SilhouetteDraw(
    IRhiBuffer Vertices,
    IRhiBuffer PreviousVertices,
    IRhiBuffer Indices,
    MeshDrawRange[] Ranges,
    Matrix4f Transform,
    float PoseBlend,
    SilhouetteGroup Group);

/// <summary>Look of one mask group: the interior tint and the ring around it.</summary>
public readonly record struct SilhouetteLook(
    (float R, float G, float B, float A) Fill,
    (float R, float G, float B, float A) Outline);

/// <summary>
/// Assembles and recolours the silhouette. The mask pass draws every member into a colour mask
/// with max blending; the composite then tints each group over the scene from that mask.
/// </summary>
internal sealed class SilhouettePass : IDisposable
{
    /// <summary>Ring width in pixels.</summary>
    public const float OutlineWidth = 2.0f;

    private const RhiTextureFormat MaskFormat = RhiTextureFormat.Rgba8Unorm;

    /// <summary>Hostile players: red.</summary>
    public static readonly SilhouetteLook Hostile = new(
        (0.322f, 0f, 0f, 0.392f), (0.812f, 0f, 0f, 0.686f));

    /// <summary>Team-mates and friendly units: green.</summary>
    public static readonly SilhouetteLook Team = new(
        (0f, 0.361f, 0f, 0.196f), (0f, 1f, 0f, 0.498f));

    /// <summary>Disabled friendlies: blue.</summary>
    public static readonly SilhouetteLook Disabled = new(
        (0f, 0f, 0.247f, 0.498f), (0.016f, 0.247f, 1f, 0.498f));

    /// <summary>Hostile vignette radii (interior, ring); zero disables them.</summary>
    public static readonly (float Interior, float Ring) HostileVignetteRadii = (0f, 0f);

    /// <summary>Team/disabled vignette radii (interior, ring).</summary>
    public static readonly (float Interior, float Ring) VignetteRadii = (1.5f, 0.75f);

    private readonly IRhiDevice _device;
    private readonly RetiredResources _retired;

    private readonly IRhiShaderModule _maskModule;
    private readonly IRhiPipelineLayout _maskLayout;
    private readonly IRhiRenderPipeline _maskPipeline;

    private readonly IRhiBindGroupLayout _compositeLayout;
    private readonly ShaderBindings _compositeBindings;

    // One composite per display-RT format, built on first use.
    private readonly Dictionary<RhiTextureFormat, FullscreenPipeline> _composites = new();

    private IRhiTexture? _mask;
    private IRhiSampler? _sampler;
    private bool _disposed;

    public SilhouettePass(IRhiDevice device, RetiredResources retired)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(retired);

        _device = device;
        _retired = retired;

        ShaderReflection maskReflection = ShaderCatalog.GetReflection(ShaderModuleId.SilhouetteMask);
        _maskModule = device.CreateShaderModule(new RhiShaderModuleDescriptor(ShaderModuleId.SilhouetteMask, default, "silhouette.mask"));
        // The mask stages share 28 floats (112 bytes) of push constants and no bind groups.
        _maskLayout = device.CreatePipelineLayout(new RhiPipelineLayoutDescriptor(
            Array.Empty<IRhiBindGroupLayout>(), 28 * 4, RhiShaderStages.Vertex | RhiShaderStages.Fragment, "silhouette.mask"));

        // Max blending on every channel means overlapping members, or a mesh's own overlapping
        // triangles, never add up past the strongest value written.
        RhiBlendComponent maxAll = new(RhiBlendFactor.One, RhiBlendFactor.One, RhiBlendOperation.Max);
        _maskPipeline = device.CreateRenderPipeline(new RhiRenderPipelineDescriptor(
            _maskLayout,
            new RhiShaderStage(_maskModule, maskReflection.EntryPointFor(ShaderStage.Vertex).Name,
                ShaderConstants.Declared(maskReflection, Mesh3DConstants.TargetConstants)),
            new RhiShaderStage(_maskModule, maskReflection.EntryPointFor(ShaderStage.Fragment).Name),
            OutlinePipelineCache.VertexLayouts(),
            new[] { new RhiColorTargetState(MaskFormat, new RhiBlendState(maxAll, maxAll), RhiColorWrite.All) },
            null,
            new RhiPrimitiveState(Topology: RhiPrimitiveTopology.TriangleList, CullMode: RhiCullMode.None),
            Label: "silhouette.mask"));

        // Composite (module 70): one bind arrangement feeding the per-format pipelines.
        ShaderReflection compositeReflection = ShaderCatalog.GetReflection(ShaderModuleId.SilhouetteComposite);
        _compositeLayout = device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
            ShaderBindingLayout.EntriesFor(compositeReflection, RhiShaderStages.Fragment), "silhouette.composite"));
        _compositeBindings = new ShaderBindings(
            device, compositeReflection, new[] { _compositeLayout }, RhiShaderStages.Fragment, "silhouette.composite");
    }

    /// <summary>
    /// Fills the eight-row block the composite reads: the mask size in the first row, the
    /// inverted vignette radii in the second, then each look's fill and outline colour. Colours
    /// are converted to linear when the target encodes sRGB on write.
    /// </summary>
    public static void Write(Span<float> block, int width, int height, bool targetEncodes)
    {
        block[0] = width;
        block[1] = height;
        block[2] = 1f;
        block[3] = 0f;
        // The shader receives reciprocals, not radii. The team interior radius 1.5 becomes about
        // 0.667 and its ring radius 0.75 becomes about 1.333. A zero radius stays 0, which is how
        // hostile vignettes are switched off.
        block[4] = Inverse(HostileVignetteRadii.Interior);
        block[5] = Inverse(HostileVignetteRadii.Ring);
        block[6] = Inverse(VignetteRadii.Interior);
        block[7] = Inverse(VignetteRadii.Ring);
        // Each look takes two rows of four floats, fill then outline. Look k's fill starts at 8 +
        // 8k and its outline at 12 + 8k, so the three looks end at float 32 and the block must
        // hold at least 32 floats.
        SilhouetteLook[] looks = { Hostile, Team, Disabled };
        for (var look = 0; look < looks.Length; look++)
        {
            Colour(block.Slice(8 + look * 8), looks[look].Fill, targetEncodes);
            Colour(block.Slice(12 + look * 8), looks[look].Outline, targetEncodes);
        }
    }

    /// <summary>
    /// Draws every queued member into the mask, each group into its own channel, then tints the
    /// groups over <paramref name="target"/> from that mask. Nothing is recorded for an empty list.
    /// </summary>
    public void Record(IRhiCommandEncoder encoder, IRhiTextureView target, int width, int height,
        IReadOnlyList<SilhouetteDraw> draws, RhiTimestampWrites? timestamps)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(draws);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (draws.Count == 0 || width <= 0 || height <= 0)
        {
            return;
        }

        IRhiTexture mask = Ensure(width, height);
        using (IRhiRenderPassEncoder pass = encoder.BeginRenderPass(new RhiRenderPassDescriptor(
                   [new RhiColorAttachment(mask.View, RhiLoadOp.Clear, RhiStoreOp.Store, RhiClearColor.Transparent)],
                   Timestamps: timestamps, Label: "silhouette.mask")))
        {
            pass.SetViewport(0, 0, width, height);
            pass.SetScissor(0, 0, width, height);
            pass.SetPipeline(_maskPipeline);
            // 28 floats: the member's clip transform, its pose blend, its group's channel, and
            // the mask size with its reciprocal.
            Span<float> push = stackalloc float[28];
            foreach (SilhouetteDraw draw in draws)
            {
                push.Clear();
                draw.Transform.CopyColumnMajorTo(push[..16]);
                push[16] = draw.PoseBlend;
                push[17] = (int)draw.Group;
                push[20] = width;
                push[21] = height;
                push[22] = 1f / width;
                push[23] = 1f / height;
                pass.SetPushData(MemoryMarshal.AsBytes(push));
                pass.SetVertexBuffer(0, draw.Vertices);
                pass.SetVertexBuffer(1, draw.PreviousVertices);
                pass.SetIndexBuffer(draw.Indices, RhiIndexFormat.Uint16);
                foreach (MeshDrawRange range in draw.Ranges)
                {
                    if (range.IndexCount > 0)
                    {
                        pass.DrawIndexed(range.IndexCount, 1, range.IndexOffset);
                    }
                }
            }

            pass.EndPass();
        }

        // The composite reads the mask's texels and loads the scene under it.
        Span<float> block = stackalloc float[32];
        Write(block, width, height, target.Format.IsSrgb());
        _compositeBindings.Bind("uMask", mask.View);
        _compositeBindings.BindRemainingSamplers(_sampler ??= _device.CreateSampler(new RhiSamplerDescriptor(
            RhiFilter.Nearest, RhiFilter.Nearest, RhiFilter.Nearest, Label: "silhouette")));
        using (IRhiRenderPassEncoder pass = encoder.BeginRenderPass(new RhiRenderPassDescriptor(
                   [new RhiColorAttachment(target, RhiLoadOp.Load, RhiStoreOp.Store)], Label: "silhouette.composite")))
        {
            pass.SetViewport(0, 0, width, height);
            pass.SetScissor(0, 0, width, height);
            CompositeFor(target.Format).Draw(pass, _compositeBindings.GroupFor(0), MemoryMarshal.AsBytes(block));
            pass.EndPass();
        }
    }

    public void Dispose()
    {
        // Dispose may be called more than once; only the first call releases anything.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The composites are released before the bind group layout they were built with.
        foreach (FullscreenPipeline composite in _composites.Values)
        {
            composite.Dispose();
        }

        _composites.Clear();

        _compositeBindings.Dispose();
        _compositeLayout.Dispose();
        _maskPipeline.Dispose();
        _maskLayout.Dispose();
        _maskModule.Dispose();
        // The mask is null when no frame has requested one yet.
        _mask?.Dispose();
        _sampler?.Dispose();
    }

    private static void Colour(Span<float> into, (float R, float G, float B, float A) colour, bool targetEncodes)
    {
        // Only the RGB channels go through the sRGB curve. For example, hostile fill red 0.322
        // becomes about 0.085, and disabled outline red 0.016 falls on the linear segment as 0.016
        // / 12.92 ≈ 0.00124.
        into[0] = targetEncodes ? SrgbToLinear(colour.R) : colour.R;
        into[1] = targetEncodes ? SrgbToLinear(colour.G) : colour.G;
        into[2] = targetEncodes ? SrgbToLinear(colour.B) : colour.B;
        // Alpha is coverage rather than an encoded colour, so it is passed through unchanged.
        into[3] = colour.A;
    }

    /// <summary>
    /// A radius of zero or below maps to 0 rather than dividing by zero, so a disabled radius never
    /// reaches the shader as infinity.
    /// </summary>
    private static float Inverse(float radius) => radius > 0f ? 1f / radius : 0f;

    private static float SrgbToLinear(float value) =>
        value <= 0.04045f ? value / 12.92f : MathF.Pow((value + 0.055f) / 1.055f, 2.4f);

    /// <summary>Created at first use, cached afterwards.</summary>
    private FullscreenPipeline CompositeFor(RhiTextureFormat format)
    {
        // Pipelines are keyed by display format because a colour target's format is fixed when the
        // pipeline is built.
        if (_composites.TryGetValue(format, out FullscreenPipeline? composite))
        {
            return composite;
        }

        // The source factor is One, so the composite writes premultiplied colour over the scene.
        RhiBlendComponent over = new(RhiBlendFactor.One, RhiBlendFactor.OneMinusSourceAlpha, RhiBlendOperation.Add);
        // The alpha component keeps the destination alpha exactly as it was.
        RhiBlendComponent alpha = new(RhiBlendFactor.Zero, RhiBlendFactor.One, RhiBlendOperation.Add);
        composite = new FullscreenPipeline(
            _device, ShaderModuleId.SilhouetteComposite, _compositeLayout,
            format, new RhiBlendState(over, alpha));
        _composites[format] = composite;
        return composite;
    }

    /// <summary>Keeps the mask at the render size; a replaced mask is retired through the frame
    /// fence, never freed under flight.</summary>
    private IRhiTexture Ensure(int width, int height)
    {
        IRhiTexture? existing = _mask;
        // The mask is reused only while its size matches. Any size change replaces it.
        if (existing is not null && existing.Width == width && existing.Height == height)
        {
            return existing;
        }

        if (_mask is not null)
        {
            // The old mask may still be in use by frames in flight, so it is handed to the
            // retirement queue instead of being disposed here.
            _retired.Retire(_mask);
        }

        _mask = _device.CreateTexture(new RhiTextureDescriptor(
            width, height, MaskFormat, RhiTextureUsage.Sampled | RhiTextureUsage.RenderTarget, Label: "silhouette.mask"));
        return _mask;
    }
}
