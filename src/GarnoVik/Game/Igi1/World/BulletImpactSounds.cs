using GarnoVik.Core.Numerics;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Igi1.World;

// The impact and ricochet cue names of bullet hits, drawn from the material catalogue's bullet sounds.
public static class BulletImpactSounds
{
    /// <summary>The <c>GameMaterial</c> name a struck human's impact cue is drawn from.</summary>
    public const string FleshMaterialName = "Flesh";

    /// <summary>The fewest ticks between a struck human's impact cues.</summary>
    public const int MinimumQuietTicks = 6;

    /// <summary>
    /// A bound of 6 gives 0 to 5 extra ticks, so the gap between impact cues is 6 to 11 ticks.
    /// </summary>
    public const int RandomQuietTicks = 6;

    /// <summary>
    /// The impact cue library name for one material: uniform over <c>BulletSounds</c>, or nothing when the material
    /// has no bullet sounds.
    /// </summary>
    public static string Pick(GameMaterial material, IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(random);

        int count = material.BulletSounds.Count;
        // An empty string means no cue should play. The index always lies in [0, count).
        return count == 0 ? string.Empty : material.BulletSounds[(int)random.NextBounded((uint)count)];
    }

    /// <summary>
    /// The impact cue for a hit: a struck human draws from the flesh material, anything else from the struck surface's
    /// material, and nothing when that material is not in the catalogue.
    /// </summary>
    public static string PickForImpact(GameMaterialRegistry materials, bool struckHuman, int surfaceMaterial, IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(materials);
        ArgumentNullException.ThrowIfNull(random);

        if (struckHuman)
        {
            // Human hits ignore the surface material. If no Flesh entry exists, no cue is chosen.
            return materials.TryGetByName(FleshMaterialName, out GameMaterial flesh) ? Pick(flesh, random) : string.Empty;
        }

        return materials.TryGet(surfaceMaterial, out GameMaterial surface) ? Pick(surface, random) : string.Empty;
    }

    /// <summary>
    /// The ricochet cue: a uniform pick over <c>RicochetSounds</c>.
    /// </summary>
    public static string PickRicochet(IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(random);

        return RicochetSounds[(int)random.NextBounded((uint)RicochetSounds.Count)];
    }

    /// <summary>The struck human's next impact-cue countdown, in ticks.</summary>
    public static int QuietTicks(IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(random);

        // Returns 6 to 11 ticks.
        return MinimumQuietTicks + (int)random.NextBounded(RandomQuietTicks);
    }

    /// <summary>The four ricochet sound names.</summary>
    public static readonly IReadOnlyList<string> RicochetSounds = ["riccochet_1", "riccochet_2", "riccochet_3", "riccochet_4"];
}
