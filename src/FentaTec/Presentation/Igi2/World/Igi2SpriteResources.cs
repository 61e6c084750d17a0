using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Vfs;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.Sprites;
using FentaTec.Formats.Textures;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi2.World;

/// <summary>
/// The HUD bitmaps and textures, looked up by name wherever an I.G.I. 2 resource asks for one.
/// </summary>
/// <remarks>
/// A resource names a file rather than the archive holding it, so the archives are scanned
/// once and found by name from then on. A sprite that will not load is logged once and
/// returned as null, since a missing bitmap is not worth losing the frame over.
/// </remarks>
public sealed class Igi2SpriteResources : IDisposable
{
    private readonly IGraphicsDevice _device;
    private readonly IFentaTecLogger _logger;
    private readonly Dictionary<string, IresEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IresEntry> _paths = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SpriteResource?> _sprites = new(StringComparer.OrdinalIgnoreCase);

    // The named textures. An empty handle is remembered like an empty sprite, so a
    // missing texture is looked for once.
    private readonly Dictionary<string, TextureHandle> _textures = new(StringComparer.OrdinalIgnoreCase);

    public Igi2SpriteResources(IGraphicsDevice device, VirtualFileSystem files, IFentaTecLogger logger)
    {
        _device = device;
        _logger = logger;

        string[] archives =
        [
            "LOCAL:screens/game/status/status.res",
            "LOCAL:common/sprites/sprites.res",
            "LOCAL:common/fonts/fonts_med.res",
            "LOCAL:weapons/weapons.res",
            "LOCAL:computer/computer.res",
            "LOCAL:common/textures/textures.res",
        ];

        foreach (var archive in archives)
        {
            if (!files.Exists(archive))
                continue;

            foreach (var entry in files.ReadArchive(archive).Entries)
            {
                // Both indexes keep the first entry for a key, so when archives share a name the
                // one from the archive listed earlier wins.
                _entries.TryAdd(Path.GetFileName(entry.Name.Replace('\\', '/')), entry);
                _paths.TryAdd(entry.Name.Replace('\\', '/'), entry);
            }
        }
    }

    /// <summary>The sprite the resource names, uploaded once; null when it will not load.</summary>
    public SpriteResource? Get(string name)
    {
        var colon = name.IndexOf(':');
        // A bare name is looked up by file name alone, ignoring folders; a prefixed name must
        // match the full archive path.
        var key = colon < 0
            ? Path.GetFileName(name.Replace('\\', '/'))
            : Qualified(name, colon);

        if (_sprites.TryGetValue(key, out var cached))
            return cached;

        SpriteResource? uploaded = null;
        if ((colon < 0 ? _entries : _paths).TryGetValue(key, out var entry))
        {
            try
            {
                uploaded = SpriteResource.Upload(_device, SpriteLoader.Load(entry.Data, entry.Name));
            }
            catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or EngineFatalException)
            {
                _logger.Warning("igi2.hud", $"Could not load {name}: {exception.Message}");
            }
        }

        // Failures are cached as null too, so a sprite that fails is looked for and logged only
        // once.
        _sprites[key] = uploaded;
        return uploaded;
    }

    /// <summary>
    /// The texture a <c>.tga</c> or <c>.jpg</c> entry at the full path <paramref name="name"/>
    /// holds. Uploaded once, and an empty handle when it is neither or will not load.
    /// </summary>
    public TextureHandle GetTexture(string name)
    {
        if (_textures.TryGetValue(name, out var cached))
            return cached;

        var handle = TextureHandle.None;

        // A texture is looked up only by full path; a bare file name finds nothing and is cached
        // as an empty handle.
        if (_paths.TryGetValue(name, out var entry)
            && (TgaImage.IsTga(entry.Data.Span) || JpegImage.IsJpeg(entry.Data.Span)))
        {
            try
            {
                // Anything with a TGA header and no JPEG header is read as TGA.
                var decoded = JpegImage.IsJpeg(entry.Data.Span)
                    ? JpegImage.Read(entry.Data.Span)
                    : TgaImage.Read(entry.Data.Span);

                handle = _device.CreateTexture(
                    new TextureDescription(decoded.Width, decoded.Height),
                    decoded.Pixels);
            }
            catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or EngineFatalException)
            {
                _logger.Warning("igi2.hud", $"Could not load {name}: {exception.Message}");
            }
        }

        _textures[name] = handle;
        return handle;
    }

    /// <summary>
    /// The index for a qualified name such as <b>WEAPONS:m_nade_4.gr2</b>. The
    /// <b>LOCAL</b> prefix is the root itself; any other prefix names a directory under it.
    /// </summary>
    private static string Qualified(string name, int colon)
    {
        var prefix = name[..colon];
        var path = name[(colon + 1)..].Replace('\\', '/');
        return prefix.Equals("LOCAL", StringComparison.OrdinalIgnoreCase)
            ? $"LOCAL:{path}"
            : $"LOCAL:{prefix.ToLowerInvariant()}/{path}";
    }

    public void Dispose()
    {
        foreach (var sprite in _sprites.Values)
            sprite?.Dispose();
        _sprites.Clear();
        foreach (var handle in _textures.Values)
        {
            // Empty handles are cached for missing textures and are skipped here so that only
            // textures actually created are destroyed.
            if (handle != TextureHandle.None)
                _device.DestroyTexture(handle);
        }
        _textures.Clear();
        _entries.Clear();
        _paths.Clear();
    }
}
