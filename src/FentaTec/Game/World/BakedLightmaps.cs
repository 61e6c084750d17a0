/*
 * Collects baked radiance from lightmap targets into pages grouped by lightmap entry name and page
 * index, and saves those pages to a binary stream and loads them back. Compose skips any target
 * whose placement index falls outside the scene's placements, and any placement without a
 * lightmap. It then copies covered texels into a per-name, per-index page. Write emits a header
 * followed by nested counts and float triples. Read consumes them in the same order and returns
 * null on a bad header or a bad page size. Both Compose and Read key names by ordinal,
 * case-insensitive comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

public sealed class BakedLightmaps
{
    private const uint Magic = 0x4D4C_4749; // 'IGLM'

    // Format version 2 adds the per-page resolution — atlas pages are
    // no longer a fixed size each.
    private const byte FormatVersion = 2;

    /// <summary>
    /// The outer key is the entry name and the inner key is the page index; the constructor keeps
    /// the given dictionary as is, without copying it.
    /// </summary>
    private readonly Dictionary<string, Dictionary<int, Page>> _pages;

    private BakedLightmaps(Dictionary<string, Dictionary<int, Page>> pages)
    {
        _pages = pages;
    }

    public readonly record struct Page(
        int Width,
        int Height,
        Vector3f[] Radiance);

    /// <summary>
    /// Named pages — <c>LMONLY.BIN</c> textures, keyed
    /// case-insensitively — each holding its own atlas pages. Read
    /// through <see cref="LightmapSet.LoadBaked"/>.
    /// </summary>
    public IReadOnlyDictionary<string, Dictionary<int, Page>> Pages => _pages;

    /// <summary>The number of named lightmap entries.</summary>
    public int ObjectCount => _pages.Count;

    public static BakedLightmaps Compose(
        WorldScene scene,
        IReadOnlyList<LightmapTarget> targets)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(targets);
        // The per-page resolution rides in each page's radiance length,
        // because the atlases are not one fixed size.
        var pages = new Dictionary<string, Dictionary<int, Page>>(
            StringComparer.OrdinalIgnoreCase);

        foreach (LightmapTarget target in targets)
        {
            // An out-of-range placement index skips the target silently instead of throwing.
            if (target.PlacementIndex < 0 ||
                target.PlacementIndex >= scene.Placements.Count)
            {
                continue;
            }

            WorldPlacement placement = scene.Placements[target.PlacementIndex];
            if (!placement.HasLightmap)
            {
                continue;
            }

            // Keyed by name rather than entry number. Within one world
            // the two orders coincide today and a mismatch was never
            // observed, but the name is the stronger contract: the
            // asset IS named, and it survives any reordering of the
            // bank’s list.
            string name = placement.LightmapEntryName();
            if (!pages.TryGetValue(name, out Dictionary<int, Page>? named))
            {
                named = new Dictionary<int, Page>();
                pages[name] = named;
            }

            // An existing page whose texel count differs from the target's is replaced by a zeroed
            // page, discarding its earlier texels. For example, a stored 64x64 page (4096 texels)
            // meeting a 32x32 target (1024) is replaced.
            if (!named.TryGetValue(target.Page, out Page page) ||
                page.Radiance.Length != target.Width * target.Height)
            {
                page = new Page(
                    target.Width,
                    target.Height,
                    new Vector3f[target.Width * target.Height]);
                named[target.Page] = page;
            }

            Vector3f[] radiance = page.Radiance;
            // Only covered texels are copied, so several targets sharing one page each overwrite
            // just their covered texels. Other texels keep their earlier value, or zero on a fresh
            // page.
            for (int i = 0; i < Math.Min(radiance.Length, target.Radiance.Length); i++)
            {
                if (target.Texels[i].IsCovered)
                {
                    radiance[i] = target.Radiance[i];
                }
            }
        }

        return new BakedLightmaps(pages);
    }

    public void Write(BinaryWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);

        writer.Write(Magic);
        writer.Write(FormatVersion);
        // Counts and sizes are Int32, the name is a length-prefixed string, and each texel is
        // three Singles. Read expects exactly this order.
        writer.Write(_pages.Count);
        foreach (KeyValuePair<string, Dictionary<int, Page>> named in _pages)
        {
            writer.Write(named.Key);
            writer.Write(named.Value.Count);
            foreach (KeyValuePair<int, Page> entry in named.Value)
            {
                writer.Write(entry.Key);
                writer.Write(entry.Value.Width);
                writer.Write(entry.Value.Height);
                foreach (Vector3f colour in entry.Value.Radiance)
                {
                    writer.Write(colour.X);
                    writer.Write(colour.Y);
                    writer.Write(colour.Z);
                }
            }
        }
    }

    public static BakedLightmaps? Read(BinaryReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // Because of short-circuiting, the version byte is read only when the magic matches.
        if (reader.ReadUInt32() != Magic || reader.ReadByte() != FormatVersion)
        {
            return null;
        }

        int named = reader.ReadInt32();
        var pages = new Dictionary<string, Dictionary<int, Page>>(
            StringComparer.OrdinalIgnoreCase);
        for (int n = 0; n < named; n++)
        {
            string name = reader.ReadString();
            int count = reader.ReadInt32();
            var set = new Dictionary<int, Page>();
            for (int i = 0; i < count; i++)
            {
                int index = reader.ReadInt32();
                int width = reader.ReadInt32();
                int height = reader.ReadInt32();
                // A zero or negative dimension abandons the whole load with null, discarding any
                // pages already read.
                if (width <= 0 || height <= 0)
                {
                    return null;
                }

                var radiance = new Vector3f[width * height];
                for (int j = 0; j < radiance.Length; j++)
                {
                    float x = reader.ReadSingle();
                    float y = reader.ReadSingle();
                    float z = reader.ReadSingle();
                    radiance[j] = new Vector3f(x, y, z);
                }

                set[index] = new Page(width, height, radiance);
            }

            pages[name] = set;
        }

        return new BakedLightmaps(pages);
    }
}
