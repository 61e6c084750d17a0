using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Formats.Textures;
using FentaTec.Game.World;
using FentaTec.Rendering;
using FentaTec.Engine.Resources;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Decodes and caches MTP textures as GPU handles — the one cache surfaces, subsets and
/// decals resolve names through. Producer of the detail maps: every handle it creates
/// attaches its detail beside itself, and its releases drop them beside it.
/// </summary>
internal sealed class WorldTextureCache(IGraphicsDevice device, ResourceRegistry resources, IFentaTecLogger logger)
{
    private const string LogCategory = "World";

    private readonly IGraphicsDevice _device = device;
    private readonly ResourceRegistry _resources = resources;
    private readonly IFentaTecLogger _logger = logger;

    internal MaterialDetailPack? DetailMaps { get; set; }

    /// <summary>
    /// Where the open session's decoded texture ranges live, the catalog's texture locations
    /// keyed by resource name.
    /// </summary>
    internal TextureDecodeCache? Decoded { get; set; }

    private readonly Dictionary<string, TextureHandle> _textures = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _missingTextures = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Destroys every cached texture and forgets the missing set, so textures reload with the next load.</summary>
    internal void Reload()
    {
        // Before the textures: each release drops its detail handle beside its own.
        foreach (TextureHandle handle in _textures.Values) if (handle.IsValid) { DetailMaps?.Release(handle); _device.DestroyTexture(handle); }
        _textures.Clear();
        _missingTextures.Clear();
        // Decoded is dropped so the next load supplies its own decode ranges.
        Decoded = null;
    }

    /// <summary>Destroys every cached texture, without clearing the missing set; the GPU handles must live until then.</summary>
    internal void Release()
    {
        // Unlike Reload, this loop does not check IsValid before destroying each handle.
        foreach (TextureHandle handle in _textures.Values) { DetailMaps?.Release(handle); _device.DestroyTexture(handle); }
        _textures.Clear();
    }

    /// <summary>
    /// The texture a material name binds, created on first use: handed over by the session's
    /// <see cref="Decoded"/> surfaces when they hold it, otherwise read from the registry and decoded
    /// here. A name that is not registered or does not decode is logged once and binds
    /// <see cref="TextureHandle.None"/> until the next <see cref="Reload"/>.
    /// </summary>
    internal TextureHandle GetTexture(string name)
    {
        if (_textures.TryGetValue(name, out TextureHandle cached)) return cached;
        if (_missingTextures.Contains(name)) return TextureHandle.None;

        DecodedSurface? surface = null;
        if (Decoded?.TryTakeSurface(name, out surface) != true)
        {
            if (!_resources.TryLoad(LoadedPack.TextureResourceName(name), out ReadOnlyMemory<byte> data))
            {
                _missingTextures.Add(name);
                _logger.Warning(LogCategory, $"Texture '{name}' is not registered.");
                return TextureHandle.None;
            }
            surface = TextureDecodeCache.Decode(data, TextureDecodeCache.AlphaTestCutoff, keepBlocks: false);
        }

        TextureHandle texture = surface switch
        {
            { Compressed: { } compressed } => CreateFromCompressed(name, compressed, surface.CompressedDetail),
            { Image: { } image } => CreateFromDecoded(name, image, surface.Detail),
            _ => TextureHandle.None,
        };
        if (!texture.IsValid)
        {
            _missingTextures.Add(name);
            _logger.Warning(LogCategory, $"Texture '{name}' did not decode.");
            return TextureHandle.None;
        }
        _textures[name] = texture;
        return texture;
    }

    /// <summary>Uploads an MTP texture — 4×4 blocks, mip chain included — at its own format.</summary>
    private TextureHandle CreateFromCompressed(string name, CompressedTextureImage image, CompressedTextureImage? detail)
    {
        TextureImage? proxy = image.Proxy;
        var description = new TextureDescription(image.Width, image.Height, image.MipLevels, TextureFilter.Linear, TextureAddressMode.Repeat);
        TextureHandle texture = _device.CreateCompressedTexture(
            ref description,
            image.Format, image.Levels.Span, proxy is not null ? proxy.GetLevel(0) : default,
            proxy?.Width ?? 0, proxy?.Height ?? 0);
        // A detail image shipped with the texture takes precedence over the pack's detail map
        // keyed by name.
        if (detail is not null) DetailMaps?.AttachCompressed(texture, detail.Format, detail.Width, detail.Height, detail.MipLevels, detail.Levels.Span);
        else DetailMaps?.Attach(DetailKey(name), texture);
        return texture;
    }

    /// <summary>The detail store's key — the same identity a swapped pack overrides the texture by, so the detail swaps along.</summary>
    private string DetailKey(string name) =>
        MaterialDetailPack.KeyFor(name, _resources.OverrideStamp(LoadedPack.TextureResourceName(name)));

    /// <summary>Uploads a decoded image at its own mip levels.</summary>
    private TextureHandle CreateFromDecoded(string name, TextureImage image, TextureImage? detail = null)
    {
        var description = new TextureDescription(image.Width, image.Height, image.MipLevels, TextureFilter.Linear, TextureAddressMode.Repeat);
        TextureHandle texture = _device.CreateTexture(
            ref description, image.Pixels);
        if (detail is not null) DetailMaps?.AttachPacked(texture, detail.GetLevel(0), detail.Width, detail.Height);
        else DetailMaps?.Attach(DetailKey(name), texture, image.GetLevel(0), image.Width, image.Height);
        return texture;
    }

}
