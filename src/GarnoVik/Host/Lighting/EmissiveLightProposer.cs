using System;
using System.Collections.Generic;
using System.IO;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Engine.Resources;
using GarnoVik.Game.World;

namespace GarnoVik.Host.Lighting;

/// <summary>
/// Finds the mission's lamps and proposes a light source for each.
///
/// <para>A detector that found nothing yields no fixtures.
/// Proposing a generic torch where nothing was read would put a light in the middle of a map.</para>
/// </summary>
public static class EmissiveLightProposer
{
    /// <summary>The title whose mission-fixture filenames carry no title prefix.</summary>
    public const string DefaultTitleId = "igi1";

    /// <summary>What is proposed, with the lights that connected back to a lamp.</summary>
    public readonly record struct Proposal(IReadOnlyList<LightFixture> Fixtures, LampDetector.Lamps Lamps)
    {
        public static Proposal None { get; } = new([], LampDetector.Lamps.None);
    }

    public static Proposal Propose(WorldScene scene, ResourceRegistry resources, LampManifest manifest,
        int missionId, string titleId, IGarnoVikLogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        // For mission 3, title "igi1" gives mission-3.json and title "igi2" gives
        // igi2-mission-3.json. The comparison is ordinal, so "IGI1" gets a prefix.
        string path = Path.Combine(AppContext.BaseDirectory, "Assets", "fixtures",
            string.Equals(titleId, DefaultTitleId, StringComparison.Ordinal)
                ? $"mission-{missionId}.json"
                : $"{titleId}-mission-{missionId}.json");

        IReadOnlyList<LightFixture> saved = null!;
        LampDetector.Lamps savedLamps = default;
        // A saved file, even one with no fixtures, returns here without running the detector.
        if (LightFixtureStore.TryLoad(path, ref saved, ref savedLamps, logger))
            return new Proposal(saved, savedLamps);

        try
        {
            // What the file did not carry is worked out here and recorded in the same file,
            // so the detector runs once.
            LampDetector.Lamps lamps = LampDetector.Detect(scene, resources, manifest.For(titleId), logger);
            if (lamps.Count == 0)
            {
                // Saving the empty result records that detection found nothing, so later runs load
                // it instead of detecting again.
                LightFixtureStore.Save(path, Array.Empty<LightFixture>(), lamps, logger);
                return Proposal.None;
            }

            IReadOnlyList<LightFixture> fixtures = LightFixtureExtractor.ProposeFromScene(
                scene, lamps, LampDetector.Tint(resources), intensity: 1.5f, effectRadius: 12f, logger);
            LightFixtureStore.Save(path, fixtures, lamps, logger);
            return new Proposal(fixtures, lamps);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            // Lost lighting is preferable to a renderer that will not start.
            logger.Warning("Emissive", $"The lights could not be proposed: {ex.Message}");
            return Proposal.None;
        }
    }
}
