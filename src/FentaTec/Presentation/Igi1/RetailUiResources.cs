/*
 * Loads and caches sprites and bitmap fonts for one screen. Sprite searches the archive list in
 * order, while SpriteFrom looks only in the archive given; both go through Load. Load falls back
 * to BombKit data for kit: names that no archive holds and caches the result, even null, under the
 * cache key, so a name is never searched twice. Font builds on Sprite and keeps its own cache. The
 * options decide whether names match by stem and whether read errors are logged or propagate.
 * Cached results are not refreshed when the archives change, so set archives before the first
 * lookup.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.Sprites;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1;

/// <summary>Knobs for one screen's sprite set: whether archive entries are matched by file
/// stem, the log category for read failures (none means failures are not caught), and the
/// subject named in those messages.</summary>
internal sealed record RetailUiResourceOptions
{
    public bool MatchStem { get; init; }

    public string? LogCategory { get; init; }

    public string FailureSubject { get; init; } = string.Empty;
}

/// <summary>
/// Sprite and bitmap-font loading and caching for one retail screen. The archive list is
/// set per screen; names with the <c>kit:</c> prefix that no archive holds are read from
/// <see cref="BombKit"/>.
/// </summary>
internal sealed class RetailUiResources : IDisposable
{
    /// <summary>
    /// Matched ignoring case and stripped before the rest of the name is passed to BombKit.Read.
    /// </summary>
    public const string BuiltInPrefix = "kit:";
    private readonly IGraphicsDevice _device;
    private readonly IFentaTecLogger _logger;
    private readonly RetailUiResourceOptions _options;
    /// <summary>
    /// A null value records a miss, so that name is not searched for again.
    /// </summary>
    private readonly Dictionary<string, SpriteResource?> _sprites = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, BitmapTextRenderer?> _fonts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Order matters: the first archive holding a match wins.
    /// </summary>
    private readonly List<IresArchive> _archives = [];

    public RetailUiResources(IGraphicsDevice device, RetailUiResourceOptions options, IFentaTecLogger? logger = null)
    {
        _device = device;
        _options = options;
        _logger = logger ?? NullLogger.Instance;
    }

    public void AddArchive(IresArchive archive) => _archives.Add(archive);

    /// <summary>
    /// Replaces the list but keeps every cached sprite and font, including cached misses.
    /// </summary>
    public void SetArchives(params IresArchive[] archives)
    {
        _archives.Clear();
        _archives.AddRange(archives);
    }

    /// <summary>
    /// The name doubles as the cache key, so a SpriteFrom call made earlier under the same key is
    /// returned here.
    /// </summary>
    public SpriteResource? Sprite(string name) => Load(name, name, null, restricted: false, _options.FailureSubject);

    /// <summary>Looks <paramref name="name"/> up only inside <paramref name="archive"/> and
    /// caches it under <paramref name="cacheKey"/>.</summary>
    public SpriteResource? SpriteFrom(IresArchive archive, string name, string cacheKey, string failureSubject)
        => Load(name, cacheKey, archive, restricted: true, failureSubject);

    public BitmapTextRenderer? Font(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        if (_fonts.TryGetValue(name, out BitmapTextRenderer? existing))
        {
            return existing;
        }

        SpriteResource? sprite = Sprite(name);
        // A sprite that is missing or not a font yields null, which is cached like a hit.
        BitmapTextRenderer? font = sprite is { IsFont: true } ? new BitmapTextRenderer(sprite) : null;
        _fonts[name] = font;
        return font;
    }

    public void Dispose()
    {
        foreach (SpriteResource? sprite in _sprites.Values)
        {
            sprite?.Dispose();
        }

        _sprites.Clear();
        // Fonts are only dropped; the sprites they wrap were disposed above.
        _fonts.Clear();
    }

    private SpriteResource? Load(string name, string cacheKey, IresArchive? restrictTo, bool restricted, string? failureSubject)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        if (_sprites.TryGetValue(cacheKey, out SpriteResource? cached))
        {
            return cached;
        }

        IresEntry? entry = null;
        if (restricted)
        {
            // When restricted, a null archive makes Find return null, so only the kit: fallback
            // can supply data.
            entry = Find(restrictTo, name);
        }
        else
        {
            foreach (IresArchive archive in _archives)
            {
                if ((entry = Find(archive, name)) is not null)
                {
                    break;
                }
            }
        }

        ReadOnlyMemory<byte>? data = entry?.Data;
        // The fallback runs only when no archive entry matched; for example, kit:x reads BombKit
        // entry x.
        if (entry is null && name.StartsWith(BuiltInPrefix, StringComparison.OrdinalIgnoreCase) &&
            BombKit.Read(name[BuiltInPrefix.Length..]) is { } synthesised)
        {
            data = synthesised;
        }

        SpriteResource? resource = null;
        if (data is ReadOnlyMemory<byte> bytes)
        {
            // With stem matching, the loader gets the archive entry's full name instead of the
            // requested one.
            string stem = _options.MatchStem && entry is not null ? entry.Name : name;
            // With a category, unreadable data is logged and null is cached; without one, the
            // exception propagates and nothing is cached.
            if (_options.LogCategory is not null)
            {
                LogAndUpload(bytes, stem, name);
            }
            else
            {
                resource = SpriteResource.Upload(_device, SpriteLoader.Load(bytes, stem));
            }
        }

        // Null is cached as well.
        _sprites[cacheKey] = resource;
        return resource;

        void LogAndUpload(ReadOnlyMemory<byte> payload, string spriteName, string requested)
        {
            try
            {
                SpriteAsset asset = SpriteLoader.Load(payload, spriteName);
                resource = SpriteResource.Upload(_device, asset);
            }
            catch (Exception exception) when (exception is InvalidDataException or NotSupportedException)
            {
                // The subject is placed directly before the quoted name, so it should carry its
                // own trailing space.
                _logger.Warning(_options.LogCategory!, $"Could not read {failureSubject}'{requested}': {exception.Message}");
            }
        }

        // Only Body entries count. With stem matching, hud.spr matches an entry named
        // sprites/hud.tga because directory and extension are dropped on both sides. Otherwise the
        // entry's file name must equal the requested name, ignoring only case.
        IresEntry? Find(IresArchive? archive, string assetName)
            => archive is null
                ? null
                : _options.MatchStem
                    ? archive.Entries.FirstOrDefault(e => e.Kind == IresEntryKind.Body &&
                        Path.GetFileNameWithoutExtension(e.Name).Equals(
                            Path.GetFileNameWithoutExtension(assetName), StringComparison.OrdinalIgnoreCase))
                    : archive.Entries.FirstOrDefault(e => e.Kind == IresEntryKind.Body &&
                        Path.GetFileName(e.Name).Equals(assetName, StringComparison.OrdinalIgnoreCase));
    }
}
