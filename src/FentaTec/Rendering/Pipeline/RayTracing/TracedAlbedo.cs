using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.RayTracing;

/// <summary>
/// The atlas a hit shader fetches texture colour from, one Resolution by Resolution face per
/// registered texture. Each face is the texture's mip zero reduced once by averaging at
/// registration and kept at that resolution thereafter.
/// </summary>
internal sealed class TracedAlbedo : IDisposable
{
    /// <summary>
    /// The smallest selectable Resolution.
    /// </summary>
    private const int MinimumResolution = 32;

    /// <summary>
    /// The largest selectable Resolution.
    /// </summary>
    private const int MaximumResolution = 512;

    /// <summary>
    /// The layer count <see cref="LayersFor"/> falls back to when a layer's size is not positive.
    /// </summary>
    public const int MaxLayers = 1024;

    /// <summary>
    /// The texel budget the layer count is derived from: <see cref="LayersFor"/> divides it by
    /// one layer's bytes, so a larger resolution holds fewer layers.
    /// </summary>
    public const long LayerBudgetBytes = 256L * 1024 * 1024;

    /// <summary>
    /// A texture with fewer source texels than this is a placeholder, not art, and is not
    /// registered; it is simply tried again later, once the real pixels are there.
    /// </summary>
    private const int MinimumTexels = 64;

    private readonly IRhiDevice _device;
    /// <summary>
    /// Maps texture id to its atlas layer; a layer is in exactly one of this map and the free
    /// stack, or not yet handed out.
    /// </summary>
    private readonly Dictionary<uint, int> _layers = [];
    private readonly Stack<int> _free = [];
    /// <summary>
    /// The next never-used layer; layers below it have been handed out at least once.
    /// </summary>
    private int _next;
    private bool _overflow;
    private bool _disposed;

    private readonly int _capacity;

    /// <summary>
    /// Layers that fill the 256 MiB budget at the given resolution, held between 256 and 4096:
    /// fewer bigger faces at a higher setting, more smaller faces at a lower one.
    /// </summary>
    public static int LayersFor(int resolution)
    {
        // Four bytes a texel; e.g. 256 gives 262144 bytes, so 1024 layers fill the budget, while
        // 512 gives 256, clamped up to 256 layers.
        long texelBytes = (long)resolution * resolution * 4;
        int layers = texelBytes > 0 ? (int)(LayerBudgetBytes / texelBytes) : MaxLayers;
        return Math.Clamp(layers, 256, 4096);
    }

    public TracedAlbedo(IRhiDevice device, int resolution)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
        Resolution = Math.Clamp(resolution, MinimumResolution, MaximumResolution);
        // The device's layer limit can lower the count further, so Capacity may be below
        // LayersFor.
        _capacity = Math.Min(LayersFor(Resolution), device.Limits.MaxTextureArrayLayers);
        Texture = device.CreateTexture(new RhiTextureDescriptor(
            Resolution, Resolution, RhiTextureFormat.Bgra8UnormSrgb,
            RhiTextureUsage.Sampled | RhiTextureUsage.CopyDestination,
            DepthOrArrayLayers: _capacity, Label: "traced albedo"));
    }

    /// <summary>The face edge, in texels.</summary>
    public int Resolution { get; }

    /// <summary>The atlas every hit shader samples.</summary>
    public IRhiTexture Texture { get; }

    public IRhiTextureView View => Texture.View;

    public int Count => _layers.Count;

    public int Capacity => _capacity;

    public bool Overflowed => _overflow;

    /// <summary>
    /// The texture's layer, reducing and uploading its mip zero on first sight; a texture with
    /// no usable art yet, or one that finds the atlas full, answers -1.
    /// </summary>
    public int Register(uint textureId, ReadOnlySpan<Bgra32> pixels, int width, int height)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A texture seen before keeps its layer and is not re-reduced, even when new pixels are
        // given.
        if (_layers.TryGetValue(textureId, out int existing))
        {
            return existing;
        }

        // Rejects sizes whose texel count overruns the span or falls below the placeholder
        // threshold; nothing is marked as overflowed then.
        if (width <= 0 || height <= 0 || width * height > pixels.Length || width * height < MinimumTexels)
        {
            return -1;
        }

        int layer;
        if (_free.Count > 0)
        {
            layer = _free.Pop();
        }
        else if (_next < _capacity)
        {
            layer = _next++;
        }
        else
        {
            // Overflowed stays set for the atlas's life, even after later releases free a layer.
            _overflow = true;
            return -1;
        }

        _layers[textureId] = layer;
        Upload(layer, Reduce(pixels, width, height, Resolution));
        return layer;
    }

    /// <summary>
    /// Unregisters the texture and banks its layer for re-use. A later Register overwrites the
    /// whole layer (Reduce fills Resolution squared texels, then Upload writes them all), so a
    /// new owner never reads a previous owner's face.
    /// </summary>
    public void Release(uint textureId)
    {
        // Releasing an unknown id or after disposal is a no-op, so a layer is never pushed twice.
        if (_disposed || !_layers.Remove(textureId, out int layer))
        {
            return;
        }

        _free.Push(layer);
    }

    public bool TryGetLayer(uint textureId, out int layer)
    {
        return _layers.TryGetValue(textureId, out layer);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Texture.Dispose();
    }

    /// <summary>
    /// Average of the source texels each face texel covers: a straight average, no gamma
    /// weighting.
    /// </summary>
    private static byte[] Reduce(ReadOnlySpan<Bgra32> pixels, int width, int height, int resolution)
    {
        byte[] texels = new byte[resolution * resolution * 4];
        for (int ty = 0; ty < resolution; ty++)
        {
            // Source rows for face row ty: e.g. a 100-row texture into 32 rows gives row 0 rows
            // 0..3 (y1 = 3.125 truncated to 3).
            int y0 = (int)(ty / (float)resolution * height);
            // At least one source row is always taken, so upscaling a small texture repeats its
            // texels instead of leaving gaps.
            int y1 = Math.Min(height, Math.Max(y0 + 1, (int)((ty + 1f) / resolution * height)));
            for (int tx = 0; tx < resolution; tx++)
            {
                int x0 = (int)(tx / (float)resolution * width);
                int x1 = Math.Min(width, Math.Max(x0 + 1, (int)((tx + 1f) / resolution * width)));

                int sumA = 0;
                int sumR = 0;
                int sumG = 0;
                int sumB = 0;
                int n = 0;
                for (int y = y0; y < y1; y++)
                {
                    int row = y * width;
                    for (int x = x0; x < x1; x++)
                    {
                        Bgra32 pixel = pixels[row + x];
                        sumB += pixel.B;
                        sumG += pixel.G;
                        sumR += pixel.R;
                        sumA += pixel.A;
                        n++;
                    }
                }

                // Left zero-filled when no source texel falls in the span.
                if (n == 0)
                {
                    continue;
                }

                int t = (ty * resolution + tx) * 4;
                // Written as B, G, R, A, the source's order, matching the atlas format.
                texels[t] = (byte)(sumB / n);
                texels[t + 1] = (byte)(sumG / n);
                texels[t + 2] = (byte)(sumR / n);
                texels[t + 3] = (byte)(sumA / n);
            }
        }

        return texels;
    }

    private void Upload(int layer, byte[] texels)
    {
        // Row pitch is Resolution times four bytes, matching the tightly packed array from Reduce.
        _device.WriteTexture(new RhiTextureRegion(Texture, 0, new RhiOrigin3D(0, 0, layer)),
            texels, Resolution * 4, new RhiExtent3D(Resolution, Resolution, 1));
    }
}
