using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.Targets;

/// <summary>
/// One scene target as it stands this frame: its texture, the view passes bind, and its size.
/// </summary>
public readonly record struct SceneTarget(IRhiTexture Texture, IRhiTextureView View, int Width, int Height);

/// <summary>
/// Every target a deferred frame draws into, sized to the render size, the output size and the
/// history scale. A target with history keeps two textures and swaps them when the frame
/// advances, so the frame before stays readable through <see cref="PreviousView"/>.
/// </summary>
/// <remarks>
/// Resizing hands the old textures to the retire queue, since frames still in flight may read
/// them; the formats never change, so pipelines built against <see cref="FormatOf"/> survive a
/// resize.
/// </remarks>
public sealed class SceneTargetSet : IDisposable
{
    private const RhiTextureUsage Colour = RhiTextureUsage.RenderTarget | RhiTextureUsage.Sampled;
    private const RhiTextureUsage Computed = RhiTextureUsage.Storage | RhiTextureUsage.Sampled;

    /// <summary>The contract of every target, in the order they are created.</summary>
    private static readonly SceneTargetSpec[] Specs =
    [
        new(SceneTargetId.Depth, RhiTextureFormat.Depth32Float, SceneTargetScale.Render,
            RhiTextureUsage.RenderTarget | RhiTextureUsage.Sampled | RhiTextureUsage.CopySource),
        new(SceneTargetId.BaseColour, RhiTextureFormat.Rgba8Unorm, SceneTargetScale.Render, Colour | RhiTextureUsage.CopySource),
        new(SceneTargetId.Normal, RhiTextureFormat.Rgba16Float, SceneTargetScale.Render, Colour | RhiTextureUsage.CopySource),
        new(SceneTargetId.Material, RhiTextureFormat.Rgba8Unorm, SceneTargetScale.Render, Colour | RhiTextureUsage.CopySource),
        new(SceneTargetId.Baked, RhiTextureFormat.Rgba16Float, SceneTargetScale.Render, Colour),
        new(SceneTargetId.Lit, RhiTextureFormat.Rgba16Float, SceneTargetScale.Render,
            Colour | RhiTextureUsage.Storage | RhiTextureUsage.CopySource | RhiTextureUsage.CopyDestination),
        new(SceneTargetId.Velocity, RhiTextureFormat.Rgba16Float, SceneTargetScale.Render,
            Colour | RhiTextureUsage.Storage | RhiTextureUsage.CopySource),
        new(SceneTargetId.GlassLayer, RhiTextureFormat.Rgba16Float, SceneTargetScale.Render, Colour),
        new(SceneTargetId.GlassDepth, RhiTextureFormat.Depth32Float, SceneTargetScale.Render, Colour),
        new(SceneTargetId.Reflection, RhiTextureFormat.Rgba16Float, SceneTargetScale.Render, Computed),
        new(SceneTargetId.SpecularHitDistance, RhiTextureFormat.R32Float, SceneTargetScale.Render,
            Computed | RhiTextureUsage.CopySource),
        new(SceneTargetId.Occlusion, RhiTextureFormat.Rgba16Float, SceneTargetScale.Half, Computed,
            SceneTargetHistory.Previous),
        new(SceneTargetId.PreviousDepth, RhiTextureFormat.R32Float, SceneTargetScale.Render, Computed,
            SceneTargetHistory.Previous),
        new(SceneTargetId.DilatedVelocity, RhiTextureFormat.Rgba16Float, SceneTargetScale.Render, Computed),
        new(SceneTargetId.ClosestDepth, RhiTextureFormat.R32Float, SceneTargetScale.Render, Computed),
        new(SceneTargetId.HistoryRejection, RhiTextureFormat.R32Float, SceneTargetScale.Render, Computed),
        new(SceneTargetId.ThinRelaxedRejection, RhiTextureFormat.R32Float, SceneTargetScale.Render, Computed),
        new(SceneTargetId.ShadingRejection, RhiTextureFormat.R32Float, SceneTargetScale.Render, Computed),
        new(SceneTargetId.RejectionBlend, RhiTextureFormat.R32Float, SceneTargetScale.Render, Computed),
        new(SceneTargetId.SpatialAntiAliasing, RhiTextureFormat.Rgba16Float, SceneTargetScale.Render, Computed),
        new(SceneTargetId.Guide, RhiTextureFormat.Rgba16Float, SceneTargetScale.Render, Computed,
            SceneTargetHistory.Previous),
        new(SceneTargetId.ResolveHistoryColour, RhiTextureFormat.Rgba16Float, SceneTargetScale.History, Computed,
            SceneTargetHistory.Previous),
        new(SceneTargetId.ResolveHistoryMetadata, RhiTextureFormat.Rgba16Float, SceneTargetScale.History, Computed,
            SceneTargetHistory.Previous),
        // Written by the resolve, by reconstruction and by the copies that show its inputs.
        new(SceneTargetId.ResolveOutput, RhiTextureFormat.Rgba16Float, SceneTargetScale.Output,
            Computed | RhiTextureUsage.RenderTarget | RhiTextureUsage.CopySource | RhiTextureUsage.CopyDestination),
        new(SceneTargetId.ReactiveMask, RhiTextureFormat.R32Float, SceneTargetScale.Render, Computed),
        new(SceneTargetId.Exposure, RhiTextureFormat.R32Float, SceneTargetScale.Texel,
            RhiTextureUsage.Sampled | RhiTextureUsage.CopyDestination),
    ];

    private static readonly Dictionary<SceneTargetId, SceneTargetSpec> SpecById = Specs.ToDictionary(spec => spec.Id);

    private readonly IRhiDevice _device;
    private readonly RetiredResources _retired;
    /// <summary>Per target, its one texture, or its two when it keeps history.</summary>
    private readonly Dictionary<SceneTargetId, IRhiTexture[]> _textures = [];
    /// <summary>Which of a history target's two textures is this frame's.</summary>
    private int _parity;
    private bool _disposed;

    public SceneTargetSet(IRhiDevice device, int width, int height, int outputWidth, int outputHeight,
        RetiredResources retired, int historyScale = 1)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(retired);
        _device = device;
        _retired = retired;
        ClosestOccluder = null!;
        Create(width, height, outputWidth, outputHeight, historyScale);
    }

    /// <summary>The render size, which the G-buffer and the lit target share.</summary>
    public int Width { get; private set; }

    public int Height { get; private set; }

    /// <summary>The size the frame is resolved to; the render size when none was given.</summary>
    public int OutputWidth { get; private set; }

    public int OutputHeight { get; private set; }

    /// <summary>The history's size as a multiple of the render size, never below 1.</summary>
    public int HistoryScale { get; private set; }

    /// <summary>
    /// One word per render pixel: the nearest occluder the history decimation reprojects into,
    /// cleared at the start of each resolve.
    /// </summary>
    public IRhiBuffer ClosestOccluder { get; private set; }

    /// <summary>The format a target is created with; fixed, so pipelines can be built from it.</summary>
    public static RhiTextureFormat FormatOf(SceneTargetId id) => SpecOf(id).Format;

    /// <summary>This frame's texture of a target.</summary>
    public IRhiTexture this[SceneTargetId id] => Textures(id)[Index(id)];

    /// <summary>The view of this frame's texture of a target.</summary>
    public IRhiTextureView View(SceneTargetId id) => this[id].View;

    /// <summary>This frame's texture of a target together with its own size.</summary>
    public SceneTarget Current(SceneTargetId id)
    {
        var texture = this[id];
        return new SceneTarget(texture, texture.View, texture.Width, texture.Height);
    }

    /// <summary>
    /// The view of the frame before: the other texture of a target that keeps history. A target
    /// without history has only this frame's.
    /// </summary>
    public IRhiTextureView PreviousView(SceneTargetId id)
    {
        var textures = Textures(id);
        return textures[textures.Length == 2 ? 1 - _parity : 0].View;
    }

    /// <summary>Whether the set already has these sizes, so nothing needs creating.</summary>
    public bool Matches(int width, int height, int outputWidth, int outputHeight, int historyScale)
        => Width == width && Height == height
            && OutputWidth == OrSelf(outputWidth, width) && OutputHeight == OrSelf(outputHeight, height)
            && HistoryScale == Math.Max(1, historyScale);

    /// <summary>
    /// Recreates every target at the new sizes. The old textures are retired, not disposed, and
    /// views taken before this call no longer name the set's targets.
    /// </summary>
    public void Resize(int width, int height, int outputWidth, int outputHeight, int historyScale)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        Retire();
        Create(width, height, outputWidth, outputHeight, historyScale);
    }

    /// <summary>Swaps every history target, so this frame's becomes the previous one.</summary>
    public void AdvanceFrame() => _parity = 1 - _parity;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var textures in _textures.Values)
            foreach (var texture in textures)
                texture.Dispose();
        _textures.Clear();
        ClosestOccluder.Dispose();
    }

    private static SceneTargetSpec SpecOf(SceneTargetId id) =>
        SpecById.TryGetValue(id, out var spec)
            ? spec
            : throw new ArgumentOutOfRangeException(nameof(id), id, "No scene target has this id.");

    private static int OrSelf(int size, int fallback) => size > 0 ? size : fallback;

    private IRhiTexture[] Textures(SceneTargetId id)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _textures.TryGetValue(id, out var textures)
            ? textures
            : throw new ArgumentOutOfRangeException(nameof(id), id, "No scene target has this id.");
    }

    private int Index(SceneTargetId id) => SpecOf(id).History == SceneTargetHistory.Previous ? _parity : 0;

    private void Create(int width, int height, int outputWidth, int outputHeight, int historyScale)
    {
        Width = Math.Max(1, width);
        Height = Math.Max(1, height);
        OutputWidth = OrSelf(outputWidth, Width);
        OutputHeight = OrSelf(outputHeight, Height);
        HistoryScale = Math.Max(1, historyScale);
        _parity = 0;

        foreach (var spec in Specs)
        {
            var (targetWidth, targetHeight) = SizeOf(spec.Scale);
            var count = spec.History == SceneTargetHistory.Previous ? 2 : 1;
            var textures = new IRhiTexture[count];
            for (var i = 0; i < count; i++)
                textures[i] = _device.CreateTexture(new RhiTextureDescriptor(
                    targetWidth, targetHeight, spec.Format, spec.Usage,
                    Label: count == 1 ? $"scene.{spec.Id}" : $"scene.{spec.Id}.{i}"));
            _textures[spec.Id] = textures;
        }

        ClosestOccluder = _device.CreateBuffer(new RhiBufferDescriptor(
            (ulong)Width * (ulong)Height * sizeof(uint),
            RhiBufferUsage.Storage | RhiBufferUsage.CopyDestination, "scene.closest-occluder"));
    }

    private (int Width, int Height) SizeOf(SceneTargetScale scale) => scale switch
    {
        SceneTargetScale.Half => (Math.Max(1, (Width + 1) / 2), Math.Max(1, (Height + 1) / 2)),
        SceneTargetScale.Output => (OutputWidth, OutputHeight),
        SceneTargetScale.History => (Width * HistoryScale, Height * HistoryScale),
        SceneTargetScale.Texel => (1, 1),
        _ => (Width, Height),
    };

    private void Retire()
    {
        foreach (var textures in _textures.Values)
            foreach (var texture in textures)
                _retired.Retire(texture);
        _textures.Clear();
        _retired.Retire(ClosestOccluder);
    }
}
