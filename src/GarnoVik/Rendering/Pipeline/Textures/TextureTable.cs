using System.Buffers;
using GarnoVik.Rendering.Pipeline.Draw2D;
using GarnoVik.Core.Graphics;
using GarnoVik.Rendering.Rhi;
using RhiAddressMode = GarnoVik.Rendering.Rhi.RhiAddressMode;
using RhiFilter = GarnoVik.Rendering.Rhi.RhiFilter;
using RhiSamplerDescriptor = GarnoVik.Rendering.Rhi.RhiSamplerDescriptor;
using RhiTextureFormat = GarnoVik.Rendering.Rhi.RhiTextureFormat;
using RhiTextureUsage = GarnoVik.Rendering.Rhi.RhiTextureUsage;
using SyMath = System.Math;

namespace GarnoVik.Rendering.Pipeline.Textures;

/// <summary>
/// CPU-side texture descriptions and their <see cref="ITextureBindingSource"/>
/// realisation as RHI textures and samplers.
/// </summary>
public sealed class TextureTable : ITextureBindingSource, IDisposable
{
    private readonly IRhiDevice _device;
    private readonly RetiredResources? _retired;
    private readonly Dictionary<uint, Entry> _textures = [];
    private readonly Dictionary<RhiSamplerDescriptor, IRhiSampler> _samplers = [];
    private uint _next;
    private bool _disposed;

    public TextureTable(IRhiDevice device, RetiredResources? retired = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
        _retired = retired;

        // Two reserved 1x1 fallbacks: opaque white and a neutral grey data texture.
        White = Create(new TextureDescription(1, 1), [new Bgra32(0xff, 0xff, 0xff, 0xff)], "white");
        NeutralDetail = Create(new TextureDescription(1, 1) { HoldsData = true },
            [new Bgra32(0x80, 0x80, 0x80, 0xff)], "neutral-detail");
    }

    /// <summary>The opaque-white fallback; never destroyed.</summary>
    public TextureHandle White { get; }

    /// <summary>The neutral detail fallback; never destroyed.</summary>
    public TextureHandle NeutralDetail { get; }

    /// <summary>
    /// Mip LOD bias applied to the samplers of multi-mip textures; single-mip samplers use no bias.
    /// </summary>
    public float MipLodBias { get; private set; } = TextureLodBias.FromSettings();

    /// <summary>
    /// Swaps the bias and rebuilds the sampler of every multi-mip texture whose sampler
    /// changes with it. Samplers created later take the new bias from
    /// <see cref="MipLodBias"/> directly.
    /// </summary>
    /// <returns>The handles whose samplers were replaced.</returns>
    public IReadOnlyList<uint> Rebias(float bias)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Bias changes smaller than 1e-4 return an empty list, and neither the bias nor any
        // sampler changes.
        if (MathF.Abs(bias - MipLodBias) < 1e-4f) return [];
        MipLodBias = bias;
        var rebuilt = new List<uint>();
        // The loop iterates over a snapshot because it writes entries back into _textures while
        // enumerating.
        foreach (var (id, entry) in _textures.ToArray())
        {
            if (entry.Description.MipLevels <= 1) continue;
            var desired = SamplerFor(entry.Description);
            // The sampler cache is keyed by descriptor, so two textures with the same filter and
            // address mode share a sampler. A reference comparison is therefore enough to tell
            // whether the new bias produced a different sampler.
            if (!ReferenceEquals(desired, entry.Sampler))
            {
                // Replaced, not released: an in-flight frame may still bind the old sampler.
                _textures[id] = entry with { Sampler = desired };
                rebuilt.Add(id);
            }
        }
        return rebuilt;
    }

    public int Count => _textures.Count;

    /// <summary>
    /// Maximum anisotropy for samplers of multi-mip textures; single-mip samplers are unaffected.
    /// Values below 1 count as 1.
    /// </summary>
    public int MaxAnisotropy { get; set; } = 1;

    /// <summary>
    /// Nearest filtering between mip levels; magnification and minification keep the
    /// texture's own filter.
    /// </summary>
    public bool PointMips { get; set; }

    public TextureHandle Create(
        in TextureDescription description,
        ReadOnlySpan<Bgra32> pixels,
        string label = "")
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Ids only ever increase and are never reused, so a stale handle cannot pick up a later
        // texture.
        var id = _next++;
        var texture = _device.CreateTexture(new RhiTextureDescriptor(
            Width: SyMath.Max(1, description.Width),
            Height: SyMath.Max(1, description.Height),
            Format: description.HoldsData ? RhiTextureFormat.Bgra8Unorm : RhiTextureFormat.Bgra8UnormSrgb,
            // Sampled and copy destination only; no storage binding.
            Usage: RhiTextureUsage.Sampled | RhiTextureUsage.CopyDestination,
            MipLevelCount: SyMath.Max(1, description.MipLevels), Label: label.Length > 0 ? label : $"texture-{id}"));
        // The entry is registered before the upload, so the handle already resolves to this
        // texture while its levels are being written.
        _textures[id] = new Entry(texture, SamplerFor(description), description);
        UploadChain(texture, description, pixels);
        return new TextureHandle(id);
    }

    /// <summary>
    /// Creates a texture from a block-compressed mip chain. Data textures use the linear
    /// format, all others the sRGB one. Levels that no longer fit in the chain are left unwritten.
    /// </summary>
    public TextureHandle CreateCompressed(
        in TextureDescription description, BlockFormat format, ReadOnlySpan<byte> chain, string label = "")
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var id = _next++;
        var textureFormat = (format, description.HoldsData) switch
        {
            (BlockFormat.Dxt1, false) => RhiTextureFormat.Bc1RgbaUnormSrgb,
            (BlockFormat.Dxt1, true) => RhiTextureFormat.Bc1RgbaUnorm,
            (BlockFormat.Dxt5, false) => RhiTextureFormat.Bc3RgbaUnormSrgb,
            (BlockFormat.Dxt5, true) => RhiTextureFormat.Bc3RgbaUnorm,
            _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Not a block format.")
        };
        var texture = _device.CreateTexture(new RhiTextureDescriptor(
            Width: SyMath.Max(1, description.Width),
            Height: SyMath.Max(1, description.Height),
            Format: textureFormat,
            Usage: RhiTextureUsage.Sampled | RhiTextureUsage.CopyDestination,
            MipLevelCount: SyMath.Max(1, description.MipLevels), Label: label.Length > 0 ? label : $"texture-{id}"));
        _textures[id] = new Entry(texture, SamplerFor(description), description);

        // The level count is clamped to at least 1, the same as the MipLevelCount the texture was
        // created with, so the base level is always attempted.
        int levelCount = SyMath.Max(1, description.MipLevels), offset = 0;
        for (int level = 0; level < levelCount; level++)
        {
            var (width, height) = MipSize(texture, level);
            int bytes = BlockCompression.LevelBytes(format, width, height);
            // Levels are packed back to back in the chain, so each level's offset is the sum of
            // the earlier level sizes. A chain shorter than the full set stops here and leaves the
            // remaining levels unwritten.
            if (offset + bytes > chain.Length) break; // a truncated chain: keep the levels written so far
            _device.WriteTexture(
                new RhiTextureRegion(texture, level),
                chain.Slice(offset, bytes),
                bytesPerRow: BlockCompression.RowBytes(format, width),
                new RhiExtent3D(width, height));
            offset += bytes;
        }
        return new TextureHandle(id);
    }

    public void Update(TextureHandle handle, int mipLevel, ReadOnlySpan<Bgra32> pixels)
    {
        // An empty span or an unknown handle is silently ignored. The size is taken from the
        // texture itself, so the pixels must cover exactly that mip level.
        if (pixels.IsEmpty || !_textures.TryGetValue(handle.Id, out var entry)) return;
        var (width, height) = MipSize(entry.Texture, mipLevel);
        Upload(entry.Texture, mipLevel, pixels, new TextureDescription(width, height));
    }

    public bool Destroy(TextureHandle handle)
    {
        // The two fallbacks are refused here, and Resolve depends on White always being present.
        if (handle.Id == White.Id || handle.Id == NeutralDetail.Id ||
            !_textures.Remove(handle.Id, out var entry))
        {
            return false;
        }
        // Ownership moves to the retire queue until the GPU is done: with
        // frames in flight, the texture may still be in use.
        if (_retired is not null) _retired.Retire(entry.Texture);
        else entry.Texture.Dispose();
        return true;
    }

    public RhiTextureBinding Resolve(TextureHandle handle)
    {
        // An unknown or destroyed handle resolves to the White texture and reports White's id
        // rather than the requested one.
        if (!_textures.TryGetValue(handle.Id, out var entry))
        {
            entry = _textures[White.Id];
            return new RhiTextureBinding(White.Id, entry.Texture.View, entry.Sampler);
        }
        return new RhiTextureBinding(handle.Id, entry.Texture.View, entry.Sampler);
    }

    /// <summary>
    /// The actual wrapped texture, or null for an unknown handle.
    /// </summary>
    public IRhiTexture? Find(TextureHandle handle) =>
        _textures.TryGetValue(handle.Id, out var entry) ? entry.Texture : null;

    /// <summary>
    /// Replaces a registered texture with a new, empty one of another format, keeping
    /// its handle, sampler and description. Returns null for an unknown handle and the
    /// texture itself when it already has the format.
    /// </summary>
    public IRhiTexture Reformat(TextureHandle handle, RhiTextureFormat format)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_textures.TryGetValue(handle.Id, out var entry))
        {
            return null!;
        }
        var source = entry.Texture;
        if (source.Format == format)
        {
            return source;
        }
        var clone = _device.CreateTexture(new RhiTextureDescriptor(
            source.Width, source.Height, format, source.Usage,
            MipLevelCount: source.MipLevelCount, Label: source.Label));
        // The new texture has no contents. The entry keeps its old sampler and description, so
        // only the texture is swapped.
        _textures[handle.Id] = entry with { Texture = clone };
        // Retired, not disposed: frames in flight may still use the old texture.
        if (_retired is not null) _retired.Retire(source);
        else source.Dispose();
        return clone;
    }

    /// <summary>
    /// A fresh handle with no resource behind it.
    /// </summary>
    public TextureHandle Reserve()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The id is consumed but no entry is stored, so Resolve gives White and Find gives null
        // until something is registered under it.
        return new TextureHandle(_next++);
    }

    /// <summary>Registers an externally created texture (and a sampler for its
    /// description) under a new handle; the table takes ownership of it.</summary>
    public TextureHandle Adopt(IRhiTexture texture, in TextureDescription description)
    {
        ArgumentNullException.ThrowIfNull(texture);
        ObjectDisposedException.ThrowIf(_disposed, this);
        var id = _next++;
        _textures[id] = new Entry(texture, SamplerFor(description), description);
        return new TextureHandle(id);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Dispose destroys textures immediately, including any still held by the fallbacks, and
        // does not go through the retire queue.
        foreach (var value in _textures.Values)
        {
            value.Texture.Dispose();
        }

        foreach (var sampler in _samplers.Values)
        {
            sampler.Dispose();
        }

        _textures.Clear();
        _samplers.Clear();
    }

    private void UploadChain(IRhiTexture texture, in TextureDescription description, ReadOnlySpan<Bgra32> pixels)
    {
        int levelCount = SyMath.Max(1, description.MipLevels), offset = 0;
        for (int level = 0; level < levelCount; level++)
        {
            var (width, height) = MipSize(texture, level);
            int pixelCount = width * height;
            // Pixels for all levels are packed in one span, base level first. A 4x4 texture with 3
            // levels needs 16 + 4 + 1 = 21 pixels. With only 20 pixels, levels 0 and 1 are
            // uploaded and level 2 is left unwritten.
            if (offset + pixelCount > pixels.Length)
            {
                return; // mipmap chain truncated: keep the prefix levels
            }
            Upload(texture, level, pixels.Slice(offset, pixelCount), new TextureDescription(width, height));
            offset += pixelCount;
        }
    }

    /// <summary>
    /// Each level halves the base size and never goes below 1. For example, a 256x64 texture at
    /// level 7 is 2x1, and at level 8 it is 1x1.
    /// </summary>
    private static (int Width, int Height) MipSize(IRhiTexture texture, int level) =>
        (SyMath.Max(1, texture.Width >> level), SyMath.Max(1, texture.Height >> level));

    private void Upload(IRhiTexture texture, int level, ReadOnlySpan<Bgra32> pixels, in TextureDescription size)
    {
        _device.WriteTexture(
            new RhiTextureRegion(texture, level),
            pixels,
            bytesPerRow: SyMath.Max(1, size.Width) * 4,
            new RhiExtent3D(SyMath.Max(1, size.Width), SyMath.Max(1, size.Height), 1));
    }

    /// <summary>
    /// The mip bias and anisotropy are only applied when the description has more than one mip
    /// level, so single-mip samplers keep the neutral settings. The settings are read at the time
    /// of the call, so a later change to MaxAnisotropy or PointMips only affects samplers created
    /// after it.
    /// </summary>
    private IRhiSampler SamplerFor(in TextureDescription description)
    {
        var filter = description.Filter == TextureFilter.Nearest ? RhiFilter.Nearest : RhiFilter.Linear;
        var address = description.AddressMode == TextureAddressMode.Clamp ? RhiAddressMode.ClampToEdge : RhiAddressMode.Repeat;
        // PointMips only switches the mip blend to nearest; magnification and
        // minification keep the texture's filter.
        var samplerDescriptor = new RhiSamplerDescriptor(
            MagFilter: filter, MinFilter: filter,
            MipmapFilter: PointMips ? RhiFilter.Nearest : filter,
            AddressU: address, AddressV: address, AddressW: address,
            MaxAnisotropy: description.MipLevels > 1 ? SyMath.Max(1, MaxAnisotropy) : 1,
            Label: $"{filter}-{address}{(PointMips ? "-pointmip" : string.Empty)}",
            MipLodBias: description.MipLevels > 1 ? MipLodBias : 0f);
        if (_samplers.TryGetValue(samplerDescriptor, out var sampler))
        {
            return sampler;
        }

        sampler = _device.CreateSampler(samplerDescriptor);
        _samplers[samplerDescriptor] = sampler;
        return sampler;
    }

    private readonly record struct Entry(
        IRhiTexture Texture,
        IRhiSampler Sampler,
        TextureDescription Description);
}
