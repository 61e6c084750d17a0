using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Resources;
using GarnoVik.Formats;
using GarnoVik.Formats.Ilff;
using GarnoVik.Formats.World;
using GarnoVik.Game.World;
using GarnoVik.Rendering;

namespace GarnoVik.Presentation.Rendering;

/// <summary>
/// Object lightmaps — per-object atlases the world shader blends with the textured surface —
/// baked radiance or the retail pages.
/// </summary>
internal sealed class WorldLightmapPages
{
    private const string LogCategory = "World";

    // Lightmaps: each object has its own pages in the mission archive, one texture per page.
    // These are resident once per string; a failed page set is dropped so the world draws unshaded
    // rather than failing the frame.
    private readonly IGraphicsDevice         _device;
    private readonly ResourceRegistry        _resources;
    private readonly AssetFormatProfile      _formats;
    private readonly IGarnoVikLogger       _logger;
    private readonly Dictionary<string, TextureHandle[]> _lightmaps =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Built once and never cleared, including by Release, so the index keeps the first scene's
    /// archive for the life of this object.
    /// </summary>
    private Dictionary<string, IresEntry>? _lightmapArchive;

    internal WorldLightmapPages(IGraphicsDevice device, ResourceRegistry resources,
        AssetFormatProfile formats, IGarnoVikLogger logger)
    {
        _device    = device;
        _resources = resources;
        _formats   = formats;
        _logger    = logger;
    }

    /// <summary>Headroom above display white the baked radiance is divided by before encoding.</summary>
    private const float HdrHeadroom = 4f;

    /// <summary>Brightness multiplier the loaded object lightmaps encode with: 4.0f when the retail
    /// pages are discarded for baked radiance, 1.0f under retail pages.</summary>
    private float _lightmapScale = 1f;

    /// <summary>The brightness multiplier the loaded object lightmaps encode with.</summary>
    internal float Scale => _lightmapScale;

    /// <summary>Per-object lightmap page overrides from the game's baked radiance, keyed by entry
    /// name and page index. Replaced with each applied bake.</summary>
    private readonly Dictionary<string, Dictionary<int, Bgra32[]>> _bakedPages =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// With no bake for a page, this makes the page load blank instead of loading the retail
    /// pixels.
    /// </summary>
    private bool _discardRetailLightmaps;

    /// <summary>The number of baked page sets the last applied bake delivered — 0 when none was
    /// applied.</summary>
    internal int BakedEntryCount => _bakedPages.Count;

    /// <summary>Applies the game's baked radiance, or — with none available — falls back to
    /// retail pages with the brightness multiplier, resetting everything derived from the
    /// previous source.</summary>
    internal void ApplyBake(BakedLightmaps? baked, bool discardRetail)
    {
        // The baked pages convert once when applied: entries are keyed by string, stable for
        // the level, and the BGRA32 values are what every consumer hands to the device.
        // The whole set is rebuilt per apply.
        _bakedPages.Clear();
        _discardRetailLightmaps = discardRetail;
        // Baked radiance is divided by 4 before encoding so values up to four times display white
        // fit in a byte. The shader must multiply by Scale to recover it, so 2.0 stores as 0.5.
        _lightmapScale = discardRetail ? HdrHeadroom : 1f;
        if (baked is not null)
        {
            foreach (var (entryName, pages) in baked.Pages)
            {
                var resident = new Dictionary<int, Bgra32[]>(pages.Count);
                foreach (var (index, page) in pages)
                {
                    var pixels = page.Radiance;
                    var packed = new Bgra32[pixels.Length];
                    for (int i = 0; i < packed.Length; i++)
                    {
                        Vector3f p = pixels[i];
                        // Bgra32 takes blue first, so the vector's Z goes to blue and X to red.
                        // Alpha is always opaque.
                        packed[i] = new Bgra32(
                            LinearToSrgb(p.Z / _lightmapScale),
                            LinearToSrgb(p.Y / _lightmapScale),
                            LinearToSrgb(p.X / _lightmapScale),
                            255);
                    }
                    resident[index] = packed;
                }
                _bakedPages[entryName] = resident;
            }
        }

        // The resident pages are replaced wholesale — a re-applied bake must rebind against the
        // new bake or the new retail state.
        foreach (var pages in _lightmaps.Values)
            for (int i = 0; i < pages.Length; i++)
                if (pages[i].IsValid) _device.DestroyTexture(pages[i]);
        _lightmaps.Clear();
    }

    /// <summary>Linear radiance to sRGB bytes — the display encoding BGRA32 page textures are
    /// read in.</summary>
    private static byte LinearToSrgb(float linear)
    {
        // Clamping first keeps radiance above the headroom from wrapping; anything at or above 1
        // becomes 255.
        float c = Math.Clamp(linear, 0f, 1f);
        // This is the standard sRGB transfer: a linear segment near black, then a 1/2.4 power
        // curve. For example, 0.5 encodes to about 0.735, which is byte 188.
        float srgb = c <= 0.0031308f ? 12.92f * c : 1.055f * MathF.Pow(c, 1f / 2.4f) - 0.055f;
        return (byte)Math.Clamp((int)MathF.Round(srgb * 255f), 0, 255);
    }

    /// <summary>Returns the pages for a placement's object lightmap, one texture per page, with
    /// baked pages in place of retail ones where the bake supplies them; empty when the placement
    /// has none or it is unloadable. Resident once per string.</summary>
    internal TextureHandle[] GetLightmapPages(WorldScene scene, WorldPlacement placement)
    {
        if (!placement.HasLightmap) return Array.Empty<TextureHandle>();

        string key = placement.LightmapEntryName();
        // Failed or empty loads are cached too, so a missing or broken page set is attempted only
        // once per key until the next bake.
        if (_lightmaps.TryGetValue(key, out TextureHandle[]? existing)) return existing;

        var handles = Array.Empty<TextureHandle>();
        if (GetLightmapArchive(scene).TryGetValue(key, out IresEntry? texture) && texture is not null)
        {
            try
            {
                var lightmap = ObjectLightmap.Read(texture.Data, _formats);
                handles = new TextureHandle[lightmap.Images.Count];
                for (int i = 0; i < handles.Length; i++)
                {
                    ObjectLightmapImage image = lightmap.Images[i];
                    // This reinterprets the page bytes as BGRA32 pixels without copying. It
                    // assumes the stored layout already matches the device format.
                    ReadOnlySpan<Bgra32> pixels = MemoryMarshal.Cast<byte, Bgra32>(image.Pixels.Span);
                    if (_bakedPages.TryGetValue(key, out var baked)
                        && baked.TryGetValue(i, out var bakedPixels)
                        && bakedPixels.Length == image.Width * image.Height)
                    {
                        pixels = bakedPixels;
                    }
                    else if (_discardRetailLightmaps)
                    {
                        // A zeroed buffer gives an all-black page with zero alpha, so discarding
                        // retail without a matching bake draws the object unlit.
                        pixels = new Bgra32[image.Width * image.Height];
                    }
                    handles[i] = _device.CreateTexture(
                        new TextureDescription(image.Width, image.Height, 1,
                            TextureFilter.Linear, TextureAddressMode.Clamp),
                        pixels);
                }
            }
            catch (Exception ex) when (ex is PackFormatException or ArgumentException or GraphicsDeviceException)
            {
                _logger.Warning(LogCategory, $"Lightmap '{key}' did not load: {ex.Message}");
                // Handles created before the failure are not kept in the cache and are not
                // destroyed here.
                handles = Array.Empty<TextureHandle>();
            }
        }

        _lightmaps[key] = handles;
        return handles;
    }

    /// <summary>Indexes the mission archive's object lightmap pages by bare entry name, cached on
    /// first use. Empty when the level ships none.</summary>
    private Dictionary<string, IresEntry> GetLightmapArchive(WorldScene scene)
    {
        if (_lightmapArchive is not null) return _lightmapArchive;
        _lightmapArchive = new Dictionary<string, IresEntry>(StringComparer.OrdinalIgnoreCase);
        if (scene.Mission.TryReadLightmapArchive(_resources, out IresArchive? archive)
            && archive is not null)
        {
            foreach (IresEntry entry in archive.Entries)
                _lightmapArchive[BareEntryName(entry.Name)] = entry;
            _logger.Information(LogCategory,
                $"Object lightmaps: {_lightmapArchive.Count} entries.");
        }
        else
        {
            _logger.Warning(LogCategory,
                "The level has no object-lightmap archive; the world draws unshaded.");
        }
        return _lightmapArchive;
    }

    /// <summary>Returns the final path component — `Guard_102Lightmap`. The name is cut at its
    /// last slash or backslash.</summary>
    private static string BareEntryName(string name)
    {
        // Both separators are accepted because archive names may use either style; a name ending
        // in a separator yields an empty string.
        int cut = name.LastIndexOfAny(new[] { '/', '\\' });
        return cut < 0 ? name : name.Substring(cut + 1);
    }

    internal void Release()
    {
        foreach (var pages in _lightmaps.Values)
        {
            foreach (var page in pages)
                _device.DestroyTexture(page);
        }
        _lightmaps.Clear();
        // Scale and the discard flag survive Release, so a later GetLightmapPages without
        // ApplyBake still honours the last bake's settings.
        _bakedPages.Clear();
    }
}
