/*
 * Creates five one-texel textures: three Rgba8Unorm ones shaped 2D, 3D and 2D-array, and two
 * Depth32Float ones shaped 2D and 2D-array. For hands out the view whose shape and sample type fit
 * a reflected shader binding. The colour textures are filled once in the constructor. Dispose
 * releases all five, after which For throws.
 */
using FentaTec.Core.Graphics;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Passes;

/// <summary>
/// One-texel stand-ins for the texture bindings a pass declares but does not need.
/// </summary>
/// <remarks>
/// Every declared slot needs a resource before its bind group can be built; a one-texel stand-in of the
/// matching kind fills it.
/// </remarks>
public sealed class StandInTextures : IDisposable
{
    private readonly IRhiTexture _flat;
    private readonly IRhiTexture _volume;
    private readonly IRhiTexture _slices;
    private readonly IRhiTexture _depth;
    private readonly IRhiTexture _depthSlices;

    private bool _disposed;

    public StandInTextures(IRhiDevice device, string label = "standin")
    {
        ArgumentNullException.ThrowIfNull(device);

        // Colour textures carry CopyDestination usage so the constructor can write their texel.
        // The two depth textures carry RenderTarget usage instead.
        _flat = device.CreateTexture(new RhiTextureDescriptor(1, 1, RhiTextureFormat.Rgba8Unorm,
            RhiTextureUsage.Sampled | RhiTextureUsage.CopyDestination, Label: label + ".flat"));
        _volume = device.CreateTexture(new RhiTextureDescriptor(1, 1, RhiTextureFormat.Rgba8Unorm,
            RhiTextureUsage.Sampled | RhiTextureUsage.CopyDestination,
            Dimension: RhiTextureViewDimension.Texture3D, Label: label + ".volume"));
        _slices = device.CreateTexture(new RhiTextureDescriptor(1, 1, RhiTextureFormat.Rgba8Unorm,
            RhiTextureUsage.Sampled | RhiTextureUsage.CopyDestination,
            Dimension: RhiTextureViewDimension.Texture2DArray, Label: label + ".slices"));
        _depth = device.CreateTexture(new RhiTextureDescriptor(1, 1, RhiTextureFormat.Depth32Float,
            RhiTextureUsage.Sampled | RhiTextureUsage.RenderTarget, Label: label + ".depth"));
        _depthSlices = device.CreateTexture(new RhiTextureDescriptor(1, 1, RhiTextureFormat.Depth32Float,
            RhiTextureUsage.Sampled | RhiTextureUsage.RenderTarget,
            Dimension: RhiTextureViewDimension.Texture2DArray, Label: label + ".depthslices"));

        // Every channel is byte.MaxValue, so the Bgra32 channel order cannot disagree with the
        // Rgba8Unorm format. One texel is 4 bytes, hence bytesPerRow 4.
        var opaque = new[] { new Bgra32(byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MaxValue) };
        // Only the three colour textures are written; the depth textures are left out.
        foreach (var texture in new[] { _flat, _volume, _slices })
            device.WriteTexture(new RhiTextureRegion(texture), opaque, bytesPerRow: 4, new RhiExtent3D(1, 1, 1));
    }

    public IRhiTextureView For(ShaderBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The 3D test comes first, so a 3D binding gets the volume view whatever its arrayed flag
        // or sample type.
        if (binding.Dimensions == 3) return _volume.View;
        var depth = binding.SampleType == ShaderSampleType.Depth;
        // For example, an arrayed depth binding returns the depth-array view, and a non-arrayed
        // binding of any other sample type returns the flat 2D view.
        return binding.Arrayed
            ? depth ? _depthSlices.View : _slices.View
            : depth ? _depth.View : _flat.View;
    }

    public void Dispose()
    {
        // Repeat calls return here, so each texture is disposed once, in reverse creation order.
        if (_disposed) return;
        _disposed = true;
        _depthSlices.Dispose();
        _depth.Dispose();
        _slices.Dispose();
        _volume.Dispose();
        _flat.Dispose();
    }
}
