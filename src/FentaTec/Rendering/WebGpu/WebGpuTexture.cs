/*
 * Wraps a native texture, recording its descriptor fields and the format first requested, and
 * creates views of it. Each view made through CreateView, including the cached whole-texture view,
 * is listed, and releasing the texture disposes every listed view before the texture handle
 * itself.
 */
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.WebGpu.Native;

namespace FentaTec.Rendering.WebGpu;

/// <summary>An image, and the format it was asked for if the backend could not have it (<see cref="RequestedFormat"/>).</summary>
public sealed class WebGpuTexture : WebGpuResource<WGPUTexture>, IRhiTexture
{
    /// <summary>
    /// Every view this texture created; the texture owns them and disposes them in Release.
    /// </summary>
    private readonly List<WebGpuTextureView> _views = new();
    /// <summary>
    /// Cache for the whole-texture view, made on the first read of View and cleared on release.
    /// </summary>
    private WebGpuTextureView? _whole;

    public WebGpuTexture(WGPUTexture handle, in RhiTextureDescriptor descriptor, RhiTextureFormat requested)
        : base(handle, descriptor.Label)
    {
        Width = descriptor.Width;
        Height = descriptor.Height;
        DepthOrArrayLayers = descriptor.DepthOrArrayLayers;
        MipLevelCount = descriptor.MipLevelCount;
        SampleCount = descriptor.SampleCount;
        Format = descriptor.Format;
        RequestedFormat = requested;
        Usage = descriptor.Usage;
        Dimension = descriptor.Dimension;
    }

    public int Width { get; }
    public int Height { get; }
    public int DepthOrArrayLayers { get; }
    public int MipLevelCount { get; }
    public int SampleCount { get; }
    public RhiTextureFormat Format { get; }

    /// <summary>What the caller asked for, when it differs from what was made.</summary>
    public RhiTextureFormat RequestedFormat { get; }

    public RhiTextureUsage Usage { get; }
    public RhiTextureViewDimension Dimension { get; }

    /// <summary>The view of the whole texture, which is what an attachment and a bound texture ask for.</summary>
    public IRhiTextureView View => _whole ??= (WebGpuTextureView)CreateView(new RhiTextureViewDescriptor
    {
        Dimension = Dimension,
        Label = Label,
    });

    public unsafe IRhiTextureView CreateView(in RhiTextureViewDescriptor descriptor)
    {
        // An Undefined format in the view descriptor means the view reads as the texture's own
        // format.
        var format = descriptor.Format == RhiTextureFormat.Undefined ? Format : descriptor.Format;
        using var label = new WebGpuString(descriptor.Label.Length > 0 ? descriptor.Label : Label);
        // A zero or negative mip or layer count means all that remain from the base: with five
        // mips and base mip 2, the view covers three mips.
        var desc = new WGPUTextureViewDescriptor
        {
            label = label.View,
            format = WebGpuTranslation.Format(format),
            dimension = WebGpuTranslation.ViewDimension(descriptor.Dimension),
            baseMipLevel = (uint)descriptor.BaseMipLevel,
            mipLevelCount = (uint)(descriptor.MipLevelCount > 0 ? descriptor.MipLevelCount : MipLevelCount - descriptor.BaseMipLevel),
            baseArrayLayer = (uint)descriptor.BaseArrayLayer,
            arrayLayerCount = (uint)(descriptor.ArrayLayerCount > 0 ? descriptor.ArrayLayerCount : Layers() - descriptor.BaseArrayLayer),
            aspect = WGPUTextureAspect.All,
        };
        var handle = Native.WebGpu.wgpuTextureCreateView(Handle, &desc);
        // An invalid handle means creation failed, and no view is recorded.
        if (!handle.IsValid)
        {
            throw new InvalidOperationException($"The view of '{Label}' could not be created.");
        }

        var view = new WebGpuTextureView(handle, this, format, descriptor.Label.Length > 0 ? descriptor.Label : Label);
        _views.Add(view);
        return view;
    }

    protected override void Release(WGPUTexture handle)
    {
        foreach (var view in _views)
        {
            view.Dispose();
        }

        _views.Clear();
        // The cached whole view was among those just disposed, so the cache is dropped with them.
        _whole = null;
        Native.WebGpu.wgpuTextureRelease(handle);
    }

    /// <summary>
    /// A 2D texture has a single layer and a 3D texture's depth is not layers, so both count as
    /// one; other dimensions use DepthOrArrayLayers.
    /// </summary>
    private int Layers() => Dimension is RhiTextureViewDimension.Texture2D or RhiTextureViewDimension.Texture3D ? 1 : DepthOrArrayLayers;
}
