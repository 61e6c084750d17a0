using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Engine.Resources;
using FentaTec.Formats;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.World;
using System.Numerics;
using System.Runtime.InteropServices;

namespace FentaTec.Game.World;

/// <summary>
/// Ranks the level's textures by how brightly the baked object lightmaps light
/// their uses, so that surfaces lit like light sources stand apart from
/// surfaces that only receive light.
/// </summary>
public static class EmissiveTextureSurvey
{
    private const string LogCategory = "Emissive";

    /// <summary>Mean luminance at or above which a use counts as bright.</summary>
    public const float BrightThreshold = 0.82f;

    /// <summary>
    /// Measures every textured subset of every placement against its object
    /// lightmap and returns one finding per texture, brightest first.
    /// </summary>
    public static IReadOnlyList<Finding> Survey(WorldScene scene, ResourceRegistry resources, AssetFormatProfile formats, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(formats);
        IFentaTecLogger log = logger ?? NullLogger.Instance;

        if (!scene.Mission.TryReadLightmapArchive(resources, out IresArchive? archive) || archive is null)
        {
            log.Warning(LogCategory, "This level ships no lightmap archive; nothing to survey.");
            return Array.Empty<Finding>();
        }

        // Archive entries are keyed by bare name, ignoring case, so a foldered entry still matches
        // a placement's lightmap name; when two folders hold the same bare name, the later entry
        // wins.
        var entries = new Dictionary<string, IresEntry>(StringComparer.OrdinalIgnoreCase);

        foreach (IresEntry entry in archive.Entries)
        {
            entries[BareName(entry.Name)] = entry;
        }

        var totals = new Dictionary<string, Accumulator>(StringComparer.OrdinalIgnoreCase);
        // A failed read is cached as null, so a broken or missing lightmap is looked up and logged
        // once per name rather than once per placement.
        var lightmaps = new Dictionary<string, ObjectLightmap?>(StringComparer.OrdinalIgnoreCase);
        // Geometry is cached per instance name, including a null result, so a model that builds to
        // nothing is skipped without being rebuilt.
        var geometries = new Dictionary<string, MeshGeometry?>(StringComparer.Ordinal);

        foreach (WorldPlacement placement in scene.Placements)
        {
            string entryName = placement.LightmapEntryName();

            if (entryName.Length == 0)
            {
                continue;
            }

            if (!geometries.TryGetValue(placement.Instance.Name, out MeshGeometry? geometry))
            {
                // The 1/4096 scale matches ExplosionDamageDefaults.UnitsPerMetre, the scale the
                // mesh builder uses for world geometry.
                geometry = placement.BentGeometry ?? MefMeshBuilder.Build(placement.Model, 0.000244140625f);
                geometries[placement.Instance.Name] = geometry;
            }

            if (geometry is null)
            {
                continue;
            }

            if (!lightmaps.TryGetValue(entryName, out ObjectLightmap? lightmap))
            {
                lightmap = TryRead(entries, entryName, formats, log);
                lightmaps[entryName] = lightmap;
            }

            if (lightmap is null)
            {
                continue;
            }

            foreach (MeshSubset subset in geometry.Subsets)
            {
                // A subset counts only if it draws triangles, has a material, names a page that
                // exists in this lightmap, and its material slot resolves to a texture name.
                if (subset.IndexCount == 0
                    || !subset.HasMaterial
                    || subset.LightmapPage < 0
                    || subset.LightmapPage >= lightmap.Images.Count
                    || !placement.Pack.TryGetTextureName(placement.Instance, subset.MaterialSlot, out string? texture))
                {
                    continue;
                }

                ObjectLightmapImage image = lightmap.Images[subset.LightmapPage];
                float luminance = MeanLuminance(in image, geometry, in subset);

                // A negative result is the "nothing measured" signal from MeanLuminance, so it
                // must not enter the totals or it would drag the mean down.
                if (luminance < 0f)
                {
                    continue;
                }

                // Takes a reference into the dictionary so the struct accumulator is updated in
                // place; a copied struct would lose the increments.
                ref Accumulator total = ref CollectionsMarshal.GetValueRefOrAddDefault(totals, texture, out _);
                total.Uses++;
                total.Sum += luminance;
                total.Peak = MathF.Max(total.Peak, luminance);

                if (luminance >= BrightThreshold)
                {
                    total.Bright++;
                }
            }
        }

        var findings = new List<Finding>();

        foreach ((string texture, Accumulator total) in totals)
        {
            // Uses is at least one for any texture that reached the totals, so the guard only
            // protects against a division by zero.
            findings.Add(new Finding(texture, total.Uses, total.Bright, total.Uses > 0 ? total.Sum / total.Uses : 0f, total.Peak));
        }

        // Sorted by Score, highest first; equal scores keep no guaranteed order because List.Sort
        // is not stable.
        findings.Sort((a, b) => b.Score.CompareTo(a.Score));
        log.Information(LogCategory, $"Surveyed {totals.Count} textured surface(s); {findings.Count(f => f.BrightShare > 0.5f)} are lit like sources.");
        return findings;
    }

    /// <summary>
    /// The mean luminance of the texels a subset covers in its lightmap image,
    /// read from the BGRA pixels with Rec. 709 weights:
    /// (Blue*0.0722 + Green*0.7152 + Red*0.2126) / 255. Near-black texels, at
    /// or below 0.004, are left out. Returns -1 when the image is malformed or
    /// no texel counts.
    /// </summary>
    private static float MeanLuminance(in ObjectLightmapImage image, MeshGeometry geometry, in MeshSubset subset)
    {
        ReadOnlySpan<byte> pixels = image.Pixels.Span;
        int width = image.Width;
        int height = image.Height;

        // Needs four bytes per texel; the long product keeps a large width times height from
        // overflowing before the comparison.
        if (width <= 0 || height <= 0 || (long)width * height > pixels.Length / 4)
        {
            return -1f;
        }

        if (!Bounds(geometry, in subset, width, height, out int minX, out int minY, out int maxX, out int maxY))
        {
            return -1f;
        }

        double sum = 0;
        int counted = 0;

        for (int y = minY; y <= maxY; y++)
        {
            int row = y * width;

            for (int x = minX; x <= maxX; x++)
            {
                int offset = (row + x) * 4;
                // Bytes are read in BGRA order, so offset holds blue, offset + 1 green and offset
                // + 2 red; pure white gives (0.0722 + 0.7152 + 0.2126) * 255 / 255 = 1.0.
                float luminance = (0.0722f * pixels[offset] + 0.7152f * pixels[offset + 1] + 0.2126f * pixels[offset + 2]) / 255f;

                // 0.004 is about one step of 255, so texels at or near black, such as unused atlas
                // space inside the bounds, do not lower the mean.
                if (luminance <= 0.004f)
                {
                    continue;
                }

                sum += luminance;
                counted++;
            }
        }

        // The sum is kept in double so a large block of texels adds up without float rounding
        // drift.
        return counted > 0 ? (float)(sum / counted) : -1f;
    }

    private static ObjectLightmap? TryRead(Dictionary<string, IresEntry> entries, string entryName, AssetFormatProfile formats, IFentaTecLogger log)
    {
        if (!entries.TryGetValue(entryName, out IresEntry? entry) || entry is null)
        {
            return null;
        }

        try
        {
            return ObjectLightmap.Read(entry.Data, formats);
        }
        catch (Exception exception) when (exception is PackFormatException or ArgumentException)
        {
            log.Warning(LogCategory, $"Lightmap '{entryName}' did not read: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// The texels a subset's UVs cover, from its triangles' lightmap UVs. Each
    /// object lightmap carries several images, so a subset's lightmap page names
    /// the image it reads.
    /// </summary>
    private static bool Bounds(MeshGeometry geometry, in MeshSubset subset, int width, int height, out int minX, out int minY, out int maxX, out int maxY)
    {
        minX = minY = maxX = maxY = 0;
        Vertex3D[] vertices = geometry.Vertices;
        ushort[] indices = geometry.Indices;
        int begin = Math.Max(subset.IndexOffset, 0);
        // The index range is clamped to the index buffer, so a subset that runs past the end reads
        // only the indices that exist.
        int end = Math.Min(subset.IndexOffset + subset.IndexCount, indices.Length);
        float minU = float.MaxValue, minV = float.MaxValue, maxU = float.MinValue, maxV = float.MinValue;

        for (int i = begin; i < end; i++)
        {
            int index = indices[i];

            if (index >= vertices.Length)
            {
                continue;
            }

            Vertex3D vertex = vertices[index];
            minU = MathF.Min(minU, vertex.LightmapU);
            maxU = MathF.Max(maxU, vertex.LightmapU);
            minV = MathF.Min(minV, vertex.LightmapV);
            maxV = MathF.Max(maxV, vertex.LightmapV);
        }

        // Still at the initial values when no index pointed at a real vertex, so there is no area
        // to measure.
        if (minU > maxU)
        {
            return false;
        }

        // Floor on the low edge and ceiling on the high edge widen the box to whole texels; for
        // example U from 0.1 to 0.2 on a 64-wide image gives columns 6 to 13. The clamps keep
        // every bound inside the image and max no lower than min.
        minX = Math.Clamp((int)MathF.Floor(minU * width), 0, width - 1);
        maxX = Math.Clamp((int)MathF.Ceiling(maxU * width), minX, width - 1);
        minY = Math.Clamp((int)MathF.Floor(minV * height), 0, height - 1);
        maxY = Math.Clamp((int)MathF.Ceiling(maxV * height), minY, height - 1);
        return true;
    }

    /// <summary>The archive entry's name without its folder.</summary>
    private static string BareName(string name)
    {
        int slash = name.LastIndexOfAny(['/', '\\']);
        return slash < 0 ? name : name[(slash + 1)..];
    }

    /// <summary>
    /// One texture's standing under the lightmap from every use on the level.
    /// <see cref="Score"/> separates a texture lit brightly on most of its uses
    /// from one that only happens to be bright in a few places.
    /// </summary>
    public readonly record struct Finding(
        string Texture,
        int Uses,
        int BrightUses,
        float MeanLuminance,
        float PeakLuminance)
    {
        /// <summary>The share of uses whose own light is bright enough to read as a source.</summary>
        public float BrightShare => Uses > 0 ? BrightUses / (float)Uses : 0f;

        /// <summary>
        /// Ranking weight: the share of uses that are bright, scaled by the
        /// mean luminance, discounted for a texture with few uses.
        /// </summary>
        public float Score => BrightShare * MeanLuminance * (1f - 1f / (Uses + 1f));
    }

    private struct Accumulator
    {
        public int Uses;
        public int Bright;
        public float Sum;
        public float Peak;
    }
};
