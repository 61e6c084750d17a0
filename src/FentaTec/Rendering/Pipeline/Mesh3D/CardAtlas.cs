using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.Mesh3D;

/// <summary>
/// The off-screen targets a card capture rasterizes into: the four colour attachments the
/// <see cref="CardPipeline"/> writes, and the depth it tests against. Every colour attachment
/// holds four bytes a texel, so each reads back as one <c>Bgra32</c> a texel.
/// </summary>
public sealed class CardAtlas : IDisposable
{
    /// <summary>The colour attachments' formats, in attachment order: albedo, normal, material, depth.</summary>
    public static IReadOnlyList<RhiTextureFormat> Formats { get; } =
    [
        RhiTextureFormat.Rgba8Unorm,
        RhiTextureFormat.Rgba8Unorm,
        RhiTextureFormat.Rgba8Unorm,
        RhiTextureFormat.R32Float,
    ];

    /// <summary>The depth-stencil format the card pass tests against.</summary>
    public const RhiTextureFormat DepthStencilFormat = RhiTextureFormat.Depth24PlusStencil8;

    private readonly IRhiTexture[] _targets;
    private readonly IRhiTexture _depthStencil;
    /// <summary>Whether the depth-stencil has been cleared once; later passes keep what it holds.</summary>
    private bool _depthCleared;
    private bool _disposed;

    public CardAtlas(IRhiDevice device, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        Width = width;
        Height = height;

        string[] names = ["albedo", "normal", "material", "depth"];
        _targets = new IRhiTexture[Formats.Count];
        for (var i = 0; i < _targets.Length; i++)
            _targets[i] = device.CreateTexture(new RhiTextureDescriptor(
                width, height, Formats[i],
                RhiTextureUsage.RenderTarget | RhiTextureUsage.Sampled | RhiTextureUsage.CopySource,
                Label: "cards." + names[i]));
        _depthStencil = device.CreateTexture(new RhiTextureDescriptor(
            width, height, DepthStencilFormat, RhiTextureUsage.RenderTarget, Label: "cards.depth-stencil"));
    }

    public int Width { get; }

    public int Height { get; }

    public IRhiTexture Albedo => _targets[0];

    public IRhiTexture Normal => _targets[1];

    public IRhiTexture Material => _targets[2];

    /// <summary>The depth the card shader writes as colour, readable like the other attachments.</summary>
    public IRhiTexture Depth => _targets[3];

    /// <summary>One colour attachment by index, or null for an index the atlas does not have.</summary>
    public IRhiTexture? Target(int attachment) =>
        attachment >= 0 && attachment < _targets.Length ? _targets[attachment] : null;

    /// <summary>
    /// Opens the card pass over the whole atlas, clearing the colour attachments. The depth is
    /// cleared only on the atlas's first pass; after that it keeps what earlier captures left, as
    /// a capture that only clears colour does.
    /// </summary>
    public IRhiRenderPassEncoder Begin(IRhiCommandEncoder encoder)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        ObjectDisposedException.ThrowIf(_disposed, this);
        var colours = new RhiColorAttachment[_targets.Length];
        for (var i = 0; i < colours.Length; i++)
            colours[i] = new RhiColorAttachment(_targets[i].View, RhiLoadOp.Clear, RhiStoreOp.Store, RhiClearColor.Transparent);
        var depthLoad = _depthCleared ? RhiLoadOp.Load : RhiLoadOp.Clear;
        _depthCleared = true;
        var pass = encoder.BeginRenderPass(new RhiRenderPassDescriptor(
            colours, new RhiDepthAttachment(_depthStencil.View, depthLoad, RhiStoreOp.Store), Label: "cards"));
        pass.SetViewport(0, 0, Width, Height, 0, 1);
        pass.SetScissor(0, 0, Width, Height);
        return pass;
    }

    /// <summary>Points the open pass's viewport at one page of the atlas.</summary>
    public static void SetPage(IRhiRenderPassEncoder pass, int x, int y, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(pass);
        pass.SetViewport(x, y, width, height, 0, 1);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var target in _targets)
            target.Dispose();
        _depthStencil.Dispose();
    }
}
