using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Formats;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.World;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// The level's object-lightmap pages: the lightmap archive read off the mission pack, each lightmapped entry's pages uploaded once and kept.
/// </summary>
internal sealed class WorldLightmapPages
{
    private const string LogCategory = "World";
    private readonly IGraphicsDevice _device;
    private readonly ResourceRegistry _resources;
    private readonly AssetFormatProfile _formats;
    private readonly IFentaTecLogger _logger;
    private Dictionary<string, IresEntry>? _lightmapArchive;

    // The uploaded pages per lightmap entry.
    private readonly Dictionary<string, TextureHandle[]> _lightmaps = new(StringComparer.OrdinalIgnoreCase);

    // The encoded pages of the applied bake, keyed like _lightmaps by entry
    // then image index.
    private readonly Dictionary<string, Dictionary<int, Bgra32[]>> _bakedPages =
        new(StringComparer.OrdinalIgnoreCase);

    // The divisor applied to the linear radiance before the 8-bit encode:
    // 1 normally, HdrHeadroom when the retail lightmaps are discarded.
    private float _lightmapScale = 1f;
    private bool _discardRetailLightmaps;
    private const float HdrHeadroom = 4f;

    internal WorldLightmapPages(
        IGraphicsDevice device,
        ResourceRegistry resources,
        AssetFormatProfile formats,
        IFentaTecLogger logger)
    {
        _device = device;
        _resources = resources;
        _formats = formats;
        _logger = logger;
    }

    internal float Scale => _lightmapScale;

    // The number of lightmap entries the applied bake holds.
    internal int BakedEntryCount => _bakedPages.Count;

    internal void ApplyBake(BakedLightmaps? baked, bool discardRetail)
    {
        _bakedPages.Clear();
        _discardRetailLightmaps = discardRetail;

        // With retail lightmaps discarded the radiance is divided by 4 before encoding, so linear
        // values up to 4 fit the 8-bit range instead of clipping at 1. Scale exposes the divisor.
        _lightmapScale = discardRetail ? HdrHeadroom : 1f;
        if (baked != null)
            foreach (var (name, pages) in baked.Pages)
            {
                var converted = new Dictionary<int, Bgra32[]>(pages.Count);
                foreach (var (image, page) in pages)
                {
                    Vector3f[] rgb = page.Radiance;
                    var bgra = new Bgra32[rgb.Length];
                    for (int t = 0; t < bgra.Length; t++)
                    {
                        Vector3f c = rgb[t];
                        // Bgra32 takes blue first, so the Z, Y, X components fill blue, green,
                        // red. Alpha is always opaque.
                        bgra[t] = new Bgra32(
                            LinearToSrgb(c.Z / _lightmapScale),
                            LinearToSrgb(c.Y / _lightmapScale),
                            LinearToSrgb(c.X / _lightmapScale),
                            255);
                    }

                    converted[image] = bgra;
                }

                _bakedPages[name] = converted;
            }

        // Scaled page textures depend on the bake: redo instead of stale.
        foreach (TextureHandle[] pages in _lightmaps.Values)
        {
            for (int i = 0; i < pages.Length; i++)
            {
                TextureHandle page = pages[i];
                if (page.IsValid)
                    _device.DestroyTexture(page);
            }
        }

        _lightmaps.Clear();
    }

    internal void Release()
    {
        foreach (TextureHandle[] pages in _lightmaps.Values)
            foreach (TextureHandle page in pages)
                _device.DestroyTexture(page);

        _lightmaps.Clear();
        _bakedPages.Clear();
    }

    // The sRGB encode of a linear value clamped to [0, 1].
    private static byte LinearToSrgb(float linear)
    {
        float clamped = Math.Clamp(linear, 0f, 1f);
        // Standard sRGB transfer: linear below 0.0031308, else the 1/2.4 power curve. For example,
        // 0.5 encodes to about 0.735, which is byte 188.
        float srgb = clamped <= 0.0031308f
            ? clamped * 12.92f
            : 1.055f * MathF.Pow(clamped, 1f / 2.4f) - 0.055f;
        // Rounding can reach 255.5 only past 1, so the clamp just keeps the cast in range.
        return (byte)Math.Clamp((int)MathF.Round(srgb * 255f), 0, 255);
    }

    // The uploaded pages of a placement's lightmap entry, loaded once and
    // cached; empty when the placement has none or the entry fails.
    internal TextureHandle[] GetLightmapPages(
        WorldScene scene,
        WorldPlacement placement)
    {
        if (!placement.HasLightmap)
            return [];

        string entry = placement.LightmapEntryName();
        // A failed entry is cached as an empty array too, so it is never retried until the bake
        // changes.
        if (_lightmaps.TryGetValue(entry, out TextureHandle[]? pages))
            return pages;

        pages = [];
        Dictionary<string, IresEntry> archive = GetLightmapArchive(scene);
        if (archive.TryGetValue(entry, out IresEntry? ires) && ires != null)
        {
            try
            {
                // Any exception not named in the filter below passes to the caller and leaves no
                // cache entry.
                ObjectLightmap decoded = ObjectLightmap.Read(ires.Data, _formats);
                pages = new TextureHandle[decoded.Images.Count];
                for (int i = 0; i < pages.Length; i++)
                {
                    ObjectLightmapImage raster = decoded.Images[i];
                    ReadOnlySpan<Bgra32> bgra =
                        MemoryMarshal.Cast<byte, Bgra32>(raster.Pixels.Span);

                    // Install the matching baked page when the bake carries
                    // this entry, otherwise the retail bytes.
                    if (_bakedPages.TryGetValue(entry, out Dictionary<int, Bgra32[]>? baked)
                        && baked.TryGetValue(i, out Bgra32[]? bakedPage)
                        && bakedPage.Length == raster.Width * raster.Height)
                    {
                        bgra = bakedPage;
                    }
                    else if (_discardRetailLightmaps)
                    {
                        // Bake mode forbids shipped bytes to reach the image:
                        // a missing or mismatched bake is no lighting at all,
                        // never the retail pixels.
                        bgra = new Bgra32[raster.Width * raster.Height];
                    }

                    pages[i] = _device.CreateTexture(new TextureDescription(
                        raster.Width, raster.Height, 1,
                        TextureFilter.Linear, TextureAddressMode.Clamp), bgra);
                }
            }
            catch (Exception ex) when (ex is PackFormatException or ArgumentException or GraphicsDeviceException)
            {
                // Drawing untextured beats dropping the placement: the
                // entry fails once and is cached empty.
                _logger.Warning(LogCategory, $"Lightmap '{entry}' did not load: {ex.Message}");
                pages = [];
            }
        }

        _lightmaps[entry] = pages;
        return pages;
    }

    // The level's object-lightmap archive, read off the mission pack
    // once. A missing archive leaves the level unshaded, never broken.
    private Dictionary<string, IresEntry> GetLightmapArchive(WorldScene scene)
    {
        // Read once per instance and never dropped, even by Release or a scene change.
        if (_lightmapArchive != null)
            return _lightmapArchive;

        _lightmapArchive = new Dictionary<string, IresEntry>(StringComparer.OrdinalIgnoreCase);
        if (scene.Mission.TryReadLightmapArchive(_resources, out IresArchive? archive) && archive != null)
        {
            foreach (IresEntry entry in archive.Entries)
                _lightmapArchive[BareEntryName(entry.Name)] = entry;

            _logger.Information(LogCategory, $"Object lightmaps: {_lightmapArchive.Count} entries.");
        }
        else
            _logger.Warning(LogCategory, "The level has no object-lightmap archive; the world draws unshaded.");

        return _lightmapArchive;
    }

    // LITMAP requests name an entry by its basename; the archive holds the
    // full pack alias path.
    private static string BareEntryName(string name)
    {
        int separator = name.LastIndexOfAny(['/', '\\']);
        return separator < 0 ? name : name[(separator + 1)..];
    }
}
