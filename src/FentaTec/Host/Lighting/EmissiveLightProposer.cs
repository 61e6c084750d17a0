using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Formats;
using FentaTec.Game.World;

namespace FentaTec.Host.Lighting;

/// <summary>
/// Everything a level needs to know about its emissive surfaces: the lights to draw on them and the
/// same set as materials.
///
/// A stored file that validates IS the result; only an absent or stale one is re-derived, and the
/// derived answer is written back for the next start.
/// </summary>
public static class EmissiveLightProposer
{
    /// <summary>The title whose fixture files carry no prefix; the others get the title's name in front.</summary>
    public const string DefaultTitleId = "igi1";

    /// <summary>
    /// How close a glow must be to a spot fixture to be taken for the same lamp's light rather than
    /// a second lamp standing beside it.
    /// </summary>
    public const double SameLampDistance = 0.75;

    /// <param name="logger">
    /// Required rather than optional. Pass <see cref="NullLogger.Instance"/> explicitly if a caller
    /// genuinely has nothing to report to.
    /// </param>
    /// <param name="formats">
    /// When given, the baked records are also searched for lamps the detection did not find.
    /// </param>
    public static Proposal Propose(WorldScene scene, ResourceRegistry resources, LampManifest manifest, int missionId,
        string titleId, IFentaTecLogger logger, AssetFormatProfile? formats = null)
    {
        ArgumentNullException.ThrowIfNull(logger);

        // Example: title "igi1", mission 3 gives mission-3.json; any other title t gives
        // t-mission-3.json.
        string path = Path.Combine(AppContext.BaseDirectory, "Assets", "fixtures",
            string.Equals(titleId, DefaultTitleId, StringComparison.Ordinal) ? $"mission-{missionId}.json" : $"{titleId}-mission-{missionId}.json");

        // These are placeholders that TryLoad fills in; they are only read when it returns true.
        IReadOnlyList<LightFixture> loaded = default!;
        LampDetector.Lamps stored = default!;

        // A stored file that validates is returned as-is, and no detection runs.
        if (LightFixtureStore.TryLoad(path, ref loaded, ref stored, logger))
        {
            return new Proposal(loaded, stored);
        }

        try
        {
            IReadOnlyList<LampManifest.Entry> named = manifest.For(titleId);
            LampDetector.Lamps known = LampDetector.Detect(scene, resources, named, logger);

            GlowLamps.Result glows = GlowLamps.Propose(scene, resources, named, logger);
            known = With(known, glows.Skinned, glows.SkinnedTextures);

            if (formats is not null)
            {
                // Baked records are searched only when the glow pass found something.
                if (glows.Fixtures.Count > 0 || glows.SubMeshes.Count > 0)
                {
                    Dictionary<string, float> recovered = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                    HashSet<string> recoveredTextures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    LampDetector.Lamps found = known;
                    // The filter leaves out instances that a detected key, a glow key or a named
                    // model already covers, so nothing is counted twice.
                    BakedLamps.Find(scene, resources, formats,
                        (instance, key) => (found.SubMeshes?.ContainsKey(key) ?? false)
                            || glows.SubMeshes.ContainsKey(key)
                            || IsNamed(named, instance), recovered, recoveredTextures, logger);
                    known = With(known, recovered, recoveredTextures);
                }
            }

            // Even an empty result is saved, so the next start loads it instead of detecting
            // again.
            if (known.Count == 0 && glows.Fixtures.Count == 0 && glows.SubMeshes.Count == 0)
            {
                LightFixtureStore.Save(path, Array.Empty<LightFixture>(), known, logger);
                return Proposal.None;
            }

            IReadOnlyList<LightFixture> fixtures = known.Count > 0
                ? LightFixtureExtractor.ProposeFromScene(scene, known, LampDetector.Tint(resources), 1.5f, 12f, logger)
                : Array.Empty<LightFixture>();

            IReadOnlyDictionary<string, float>? skinned = glows.Skinned;

            if (skinned is not null && skinned.Count > 0)
            {
                // The fixtures are copied to an array so each one can be replaced in place by its
                // twin.
                LightFixture[] fs = fixtures.ToArray();

                for (int i = 0; i < fs.Length; i++)
                {
                    fs[i] = glows.Twin(ref fs[i]);
                }

                fixtures = fs;
            }

            (fixtures, known) = Join(fixtures, known, glows);

            // The result is written back, so the next start takes the stored path above.
            LightFixtureStore.Save(path, fixtures, known, logger);
            return new Proposal(fixtures, known);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException)
        {
            logger.Warning("Emissive", $"The lights could not be proposed: {exception.Message}");
            return Proposal.None;
        }
    }

    /// <summary>Whether an instance is one of the manifest's named lamp models.</summary>
    private static bool IsNamed(IReadOnlyList<LampManifest.Entry> named, string instance)
    {
        foreach (LampManifest.Entry entry in named)
        {
            if (string.Equals(entry.Model, instance, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Extra detection keys over an existing table, both tables. Left alone when there is nothing
    /// to add, so the common path allocates nothing.
    /// </summary>
    private static LampDetector.Lamps With(LampDetector.Lamps lamps, IReadOnlyDictionary<string, float>? more,
        IReadOnlySet<string>? moreTextures)
    {
        // Both tables must be present and non-empty to merge; otherwise the input is returned
        // unchanged.
        if (more is null || more.Count == 0 || moreTextures is null)
        {
            return lamps;
        }

        // The set is seeded from the existing textures, or from the added ones when there are
        // none. The union below adds the rest either way.
        HashSet<string> textures = new HashSet<string>(lamps.Textures ?? moreTextures, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, float> meshes = new Dictionary<string, float>(more, StringComparer.OrdinalIgnoreCase);

        if (lamps.SubMeshes is not null)
        {
            // Existing entries are written last, so on a key collision the existing wattage wins
            // over the added one.
            foreach ((string key, float wattage) in lamps.SubMeshes)
            {
                meshes[key] = wattage;
            }
        }

        textures.UnionWith(moreTextures);
        return new LampDetector.Lamps(textures, meshes);
    }

    /// <summary>
    /// Glow fixtures appended to the detected ones - never instead of them - with the glow table's
    /// keys detecting too. A glow within reach of a spot fixture is taken for the same lamp and
    /// dropped.
    /// </summary>
    private static (IReadOnlyList<LightFixture>, LampDetector.Lamps) Join(IReadOnlyList<LightFixture> fixtures,
        LampDetector.Lamps lamps, GlowLamps.Result glows)
    {
        if (glows.Fixtures.Count == 0 && glows.SubMeshes.Count == 0)
        {
            return (fixtures, lamps);
        }

        List<LightFixture> all = fixtures.ToList();

        foreach (LightFixture glow in glows.Fixtures)
        {
            bool superseded = false;

            // A glow is compared only with detected fixtures, never with other glows, so two glows
            // close together are both kept.
            foreach (LightFixture spot in fixtures)
            {
                // The reach is the larger of SameLampDistance and the spot's extent. Example:
                // extent 2 gives a reach of 2, and extent 0.3 gives 0.75.
                double gap = Math.Max(SameLampDistance, spot.Extent);

                // The distances are compared squared, so no square root is needed.
                if (Vector3d.DistanceSquared(glow.Position, spot.Position) <= gap * gap)
                {
                    superseded = true;
                    break;
                }
            }

            if (!superseded)
            {
                all.Add(glow);
            }
        }

        // Brightest first.
        all.Sort((left, right) => right.Intensity.CompareTo(left.Intensity));

        HashSet<string> textures = new HashSet<string>(lamps.Textures ?? glows.Textures, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, float> meshes = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        foreach ((string key, float wattage) in glows.SubMeshes)
        {
            meshes[key] = wattage;
        }

        if (lamps.SubMeshes is not null)
        {
            // Detected wattages are written after the glow ones, so a detected key overrides a
            // glow key with the same name.
            foreach ((string key, float wattage) in lamps.SubMeshes)
            {
                meshes[key] = wattage;
            }
        }

        textures.UnionWith(glows.Textures);
        return (all, new LampDetector.Lamps(textures, meshes));
    }

    /// <summary>
    /// The fixtures in play, and what detection found to mark them.
    ///
    /// <see cref="None"/> is the "nothing to draw" answer.
    /// </summary>
    public readonly record struct Proposal(IReadOnlyList<LightFixture> Fixtures, LampDetector.Lamps Lamps)
    {
        /// <summary>Nothing proposed.</summary>
        public static Proposal None { get; } = new(Array.Empty<LightFixture>(), LampDetector.Lamps.None);
    }
}
