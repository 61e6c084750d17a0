using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Formats;
using FentaTec.Formats.World;
using FentaTec.Game.World;

namespace FentaTec.Host.Lighting;

/// <summary>
/// Lamps the level's own bake gives away: a texture the object lightmaps light like a source on
/// most of its uses (<see cref="EmissiveTextureSurvey"/>) marks every sub-mesh drawn with it as a
/// lamp, unless the caller already has that sub-mesh.
/// </summary>
internal static class BakedLamps
{
    private const string LogCategory = "Emissive";

    /// <summary>The share of a texture's uses that must be lit like a source.</summary>
    public const float SourceShare = 0.5f;

    /// <summary>
    /// Adds each recovered sub-mesh to <paramref name="recovered"/> (its detection key and the
    /// strength its lit texture earns) and its texture to <paramref name="recoveredTextures"/>.
    /// <paramref name="known"/> gets the instance name and the key, and answers whether the
    /// sub-mesh is already accounted for.
    /// </summary>
    public static void Find(WorldScene scene, ResourceRegistry resources, AssetFormatProfile formats,
        Func<string, string, bool> known, Dictionary<string, float> recovered, HashSet<string> recoveredTextures,
        IFentaTecLogger logger)
    {
        Dictionary<string, float> sources = new(StringComparer.OrdinalIgnoreCase);
        foreach (EmissiveTextureSurvey.Finding finding in EmissiveTextureSurvey.Survey(scene, resources, formats, logger))
        {
            if (finding.BrightShare > SourceShare)
            {
                sources[finding.Texture] = finding.MeanLuminance;
            }
        }

        if (sources.Count == 0)
        {
            return;
        }

        int before = recovered.Count;
        Dictionary<MefModel, MeshGeometry?> built = new();
        foreach (WorldPlacement placement in scene.Placements)
        {
            MeshGeometry? geometry = placement.BentGeometry;
            if (geometry is null && !built.TryGetValue(placement.Model, out geometry))
            {
                geometry = MefMeshBuilder.Build(placement.Model, 1f / 4096f);
                built[placement.Model] = geometry;
            }

            if (geometry is null)
            {
                continue;
            }

            foreach (MeshSubset subset in geometry.Subsets)
            {
                if (subset.IndexCount < 3 || !subset.HasMaterial
                    || !placement.Pack.TryGetTextureName(placement.Instance, subset.MaterialSlot, out string? texture)
                    || !sources.TryGetValue(texture, out float luminance))
                {
                    continue;
                }

                string key = LampDetector.Lamps.Key(placement.Instance.Name, subset.MaterialSlot);
                if (recovered.ContainsKey(key) || known(placement.Instance.Name, key))
                {
                    continue;
                }

                recovered[key] = LampDetector.Strength(luminance, LampDetector.LampRadiance);
                recoveredTextures.Add(texture);
            }
        }

        if (recovered.Count > before)
        {
            logger.Information(LogCategory, $"The bake gave away {recovered.Count - before} lamp sub-mesh(es) the detection missed.");
        }
    }
}
