/*
 * A disposable texture reporting its size, layer, mip and sample counts, format and usage, with a
 * default View and CreateView for further views.
 */
namespace FentaTec.Rendering.Rhi;

public interface IRhiTexture : IRhiResource
{
    int Width { get; }

    int Height { get; }

    int DepthOrArrayLayers { get; }

    int MipLevelCount { get; }

    int SampleCount { get; }

    RhiTextureFormat Format { get; }

    RhiTextureUsage Usage { get; }

    IRhiTextureView View { get; }

    IRhiTextureView CreateView(
        in RhiTextureViewDescriptor descriptor);
}
