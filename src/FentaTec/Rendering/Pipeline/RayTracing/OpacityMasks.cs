using FentaTec.Core.Graphics;
using FentaTec.Rendering.Pipeline;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.RayTracing;

/// <summary>
/// Alpha masks for traced geometry: a texture array with one layer per registered
/// texture, each reduced from the texture's BGRA alpha.</summary>
internal sealed partial class OpacityMasks : IDisposable
{
    /// <summary>Base resolution of every mask.</summary>
    public const int Resolution = 256;

    /// <summary>Layer budget. Exceeding it cannot corrupt — <see cref="Register"/> refuses,
    /// the caller folds the texture into the gaps-only path, and the shadow trace keeps
    /// the shape it always has.</summary>
    public const int MaxLayers = 128;

    private const float CutoutTexelFraction = 0.01f;

    private readonly IRhiDevice _device;
    private readonly Dictionary<uint, int> _layers = new();
    private readonly Stack<int> _free = new();
    private int _next;
    private bool _disposed;

    public OpacityMasks(IRhiDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
        // Every layer is allocated up front: 128 layers of 256 × 256 one-byte texels is 64 KiB
        // each and 8 MiB in all, whatever Count is.
        Texture = device.CreateTexture(new RhiTextureDescriptor(
            Resolution, Resolution,
            RhiTextureFormat.R8Unorm,
            RhiTextureUsage.Sampled | RhiTextureUsage.CopyDestination,
            MaxLayers, Label: "cutout masks"));
    }

    public IRhiTexture Texture { get; }

    public IRhiTextureView View => Texture.View;

    public int Count => _layers.Count;

    /// <summary>Reduces and stores the texture's alpha as the next free layer. Re-registering
    /// a texture already present is a no-op, so the per-layer work runs once per texture
    /// for the life of the process.</summary>
    /// <returns>The layer, or -1 when the texture's alpha cannot be cut: the array is full,
    /// or the dimensions disagree with what was supplied.</returns>
    public int Register(uint textureId, ReadOnlySpan<Bgra32> pixels, int width, int height)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // A repeat registration returns the stored layer without checking the new pixels or
        // dimensions against the first ones.
        if (_layers.TryGetValue(textureId, out var existing))
            return existing;

        // Rejects empty dimensions and a pixel span too short to cover width × height, before a
        // layer is taken.
        if (width <= 0 || height <= 0 || width * height > pixels.Length)
            return -1;

        // Layers handed back by Release are reused before untouched ones, so _next only grows
        // while no layer has been freed.
        int layer;
        if (_free.Count > 0)
            layer = _free.Pop();
        else if (_next < MaxLayers)
            layer = _next++;
        else
            return -1;

        // The layer is recorded before the upload, so if Reduce or Upload throws, the texture
        // still maps to this layer.
        _layers[textureId] = layer;
        Upload(layer, Reduce(pixels, width, height));
        return layer;
    }

    public bool TryGetLayer(uint textureId, out int layer) => _layers.TryGetValue(textureId, out layer);

    /// <summary>Returns a released texture's layer to the free pool, so a renderer disposed
    /// and recreated every run — the configuration driver's, the editor's — cannot walk the
    /// array to <see cref="MaxLayers"/> and strand every mask above the abort gate.</summary>
    public void Release(uint textureId)
    {
        // Release after Dispose, or for an id that was never registered, does nothing.
        if (_disposed || !_layers.Remove(textureId, out var layer))
            return;

        _free.Push(layer);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        Texture.Dispose();
    }

    private void Upload(int layer, byte[] mask)
    {
        // The z origin selects the array layer, and the write goes to mip 0.
        var region = new RhiTextureRegion(Texture, 0, new RhiOrigin3D(0, 0, layer));
        var size = new RhiExtent3D(Resolution, Resolution, 1);
        // The row pitch is Resolution bytes because R8Unorm is one byte per texel.
        _device.WriteTexture<byte>(region, mask, Resolution, size);
    }
}
