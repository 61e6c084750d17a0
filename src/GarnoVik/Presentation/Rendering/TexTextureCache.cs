using GarnoVik.Core.Diagnostics;
using GarnoVik.Engine.Resources;
using GarnoVik.Formats.Textures;
using GarnoVik.Game.World;
using GarnoVik.Rendering;

namespace GarnoVik.Presentation.Rendering;

/// <summary>
/// Resolves texture names through a <see cref="ResourceRegistry"/>, parses them and uploads them
/// to a graphics device, caching the handle per name.
/// </summary>
/// <remarks>
/// The resource-name mapping passed to the constructor yields the `.tex` resource names probed
/// in order for a texture name; by default it is the pack's texture resource name for it.
/// </remarks>
public sealed class TexTextureCache : IDisposable
{
    private readonly IGraphicsDevice _device;
    private readonly ResourceRegistry _resources;
    private readonly IGarnoVikLogger _logger;
    private readonly string _logCategory;
    private readonly TextureAddressMode _addressMode;
    private readonly Func<string, IEnumerable<string>> _resourceNames;
    /// <summary>
    /// Names are matched ignoring case, so differing spellings share one handle.
    /// </summary>
    private readonly Dictionary<string, TextureHandle> _textures = new(StringComparer.OrdinalIgnoreCase);

    public TexTextureCache(
        IGraphicsDevice device,
        ResourceRegistry resources,
        IGarnoVikLogger logger,
        string logCategory,
        TextureAddressMode addressMode = TextureAddressMode.Wrap,
        Func<string, IEnumerable<string>>? resourceNames = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(logger);

        _device = device;
        _resources = resources;
        _logger = logger;
        _logCategory = logCategory ?? string.Empty;
        _addressMode = addressMode;
        // Without a mapping, the single name the pack gives for this texture is probed.
        _resourceNames = resourceNames ?? (name => [LoadedPack.TextureResourceName(name)]);
    }

    /// <summary>Invoked once per texture name the first time it uploads, with its handle and decoded image.</summary>
    public Action<string, TextureHandle, TextureImage>? Loaded { get; set; }

    /// <summary>Reports unregistered names through the logger. Off by default.</summary>
    public bool ReportMissing { get; set; }

    /// <summary>
    /// Resolves a texture name by probing <see cref="_resourceNames"/> in order, parsing each
    /// found surface until one uploads, and caches it. Returns <see cref="TextureHandle.None"/>
    /// (cached, not re-probed) when no path resolves or every found surface fails — the draw
    /// keeps its untextured fallback while the name stays memoized.
    /// </summary>
    public TextureHandle Get(string name)
    {
        // A cached None also returns here, so a failed name is never probed again until Clear.
        if (_textures.TryGetValue(name, out TextureHandle handle))
        {
            return handle;
        }

        handle = TextureHandle.None;
        bool found = false;

        foreach (string resourceName in _resourceNames.Invoke(name))
        {
            if (!_resources.TryLoad(resourceName, out ReadOnlyMemory<byte> data))
            {
                continue;
            }

            // Set as soon as any candidate exists, so a surface that fails to parse is reported as
            // a load failure, not as unregistered.
            found = true;
            try
            {
                TextureImage image = TexFile.Load(data.Span);
                handle = _device.CreateTexture(new TextureDescription(
                    image.Width,
                    image.Height,
                    image.MipLevels,
                    TextureFilter.Bilinear,
                    _addressMode), image.Pixels);
                Loaded?.Invoke(name, handle, image);
                // The first candidate that uploads wins; later names are not tried.
                break;
            }
            catch (Exception ex) when (ex is TextureFormatException or ArgumentException or GraphicsDeviceException)
            {
                _logger.Warning(_logCategory, $"Texture '{name}' did not load: {ex.Message}");
            }
        }

        if (!found && ReportMissing)
        {
            _logger.Warning(_logCategory, $"Texture '{name}' is not registered.");
        }

        // Written even on failure so a missing texture costs one probe, not one per frame.
        _textures[name] = handle;
        return handle;
    }

    /// <summary>
    /// Destroys every valid handle this cache created; handles given out earlier are no longer
    /// usable afterwards.
    /// </summary>
    public void Clear()
    {
        foreach (TextureHandle handle in _textures.Values)
        {
            if (handle.IsValid)
            {
                _device.DestroyTexture(handle);
            }
        }

        _textures.Clear();
    }

    public void Dispose()
    {
        Clear();
    }
}
