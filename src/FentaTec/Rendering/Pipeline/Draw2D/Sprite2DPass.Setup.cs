using System.Runtime.InteropServices;
using FentaTec.Rendering.Pipeline.Mesh3D;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Draw2D;

public sealed partial class Sprite2DPass
{
    /// <summary>The blend modes the flat sprite sets are built with.</summary>
    private static readonly BlendMode[] SpriteBlends =
        [BlendMode.Opaque, BlendMode.AlphaBlend, BlendMode.Additive, BlendMode.Modulate2X, BlendMode.Modulate];

    /// <param name="textures">Where draws look their textures up when they record.</param>
    /// <param name="targetFormat">The backbuffer's format, which every pipeline targets.</param>
    /// <param name="framesInFlight">How many frames' geometry rings are kept apart.</param>
    /// <param name="depthFormat">The depth format of the pass the draws record into, if any.</param>
    /// <param name="retired">Where replaced texture groups wait out the frames still using them.</param>
    public Sprite2DPass(IRhiDevice device, ITextureBindingSource textures, RhiTextureFormat targetFormat,
        int framesInFlight, RhiTextureFormat depthFormat = RhiTextureFormat.Undefined, RetiredResources? retired = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(textures);
        _device = device;
        _textures = textures;
        _targetFormat = targetFormat;
        _depthFormat = depthFormat;
        TextureLayout = TextureBindGroupCache.CreateLayout(device, "sprite");
        _groups = new TextureBindGroupCache(device, TextureLayout, retired);
        _geometry = new SpriteGeometryRing(device, framesInFlight);
        _sprites = new SpritePipelineSet(device, ShaderModuleId.Sprite, TextureLayout, targetFormat, SpriteBlends,
            depthFormat);
    }

    /// <summary>
    /// The flat sprite set for where draws go: the backbuffer's, or the layer's, built on the
    /// first draw into the layer.
    /// </summary>
    private SpritePipelineSet Sprites => !DrawsIntoLayer
        ? _sprites
        : _layerSprites ??= new SpritePipelineSet(_device, ShaderModuleId.Sprite, TextureLayout, _targetFormat,
            SpriteBlends, _depthFormat, intoLayer: true);

    /// <summary>
    /// Paints the loading backdrop over the whole target: the picture, if any, with its blur,
    /// grade and moving parts, keyed to the settings' clock.
    /// </summary>
    public void DrawLoadingBackdrop(IRhiRenderPassEncoder pass, TextureHandle texture, in LoadingBackdropSettings settings)
    {
        ArgumentNullException.ThrowIfNull(pass);
        ObjectDisposedException.ThrowIf(_disposed, this);
        _backdrop ??= new Passes.FullscreenPipeline(_device, ShaderModuleId.LoadingBackdrop, TextureLayout,
            _targetFormat, RhiBlendState.AlphaBlend, depthFormat: _depthFormat,
            fragmentConstants: Mesh3DConstants.DisplayComposite(_targetFormat));

        // The settings in their declaration order, then the projection the picture is fitted to.
        Span<float> push = stackalloc float[LoadingPushFloats];
        push.Clear();
        push[0] = settings.TimeSeconds;
        push[1] = settings.Blur;
        push[2] = settings.Desaturation;
        push[3] = settings.Vignette;
        push[4] = settings.Zoom;
        push[5] = settings.Grain;
        push[6] = settings.Scanlines;
        push[7] = settings.Opacity;
        push[8] = settings.Letterbox;
        push[9] = settings.HasPicture ? 1f : 0f;
        push[10] = settings.AspectRatio;
        push[11] = settings.Sweep;
        push[12] = _projectionWidth;
        push[13] = _projectionHeight;

        var binding = _textures.Resolve(texture);
        var group = _groups.Get(binding.Id, binding.View, binding.Sampler);
        var bytes = MemoryMarshal.AsBytes(push);
        _backdrop.Draw(pass, group, bytes[..Math.Min(bytes.Length, _backdrop.PushDataBytes)]);
    }
}
