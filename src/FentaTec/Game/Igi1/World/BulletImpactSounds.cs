using System;

using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// The pick at a bullet impact. Which sound a hit makes depends on where it
/// lands: flesh takes the flesh material's own list, and a surface takes the
/// list of the material it landed on. Ricochets use neither list; they carry
/// their own pool.
/// </summary>
public static class BulletImpactSounds
{
    /// <summary>The name of the material a struck person's sound comes
    /// from.</summary>
    public const string FleshMaterialName = "Flesh";

    /// <summary>
    /// The quiet lasts from six up to eleven ticks.
    /// </summary>
    public const int MinimumQuietTicks = 6;
    public const int RandomQuietTicks = 6;

    /// <summary>
    /// The ricochet sounds are kept apart from every material's list.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> RicochetSounds =
        ["riccochet_1", "riccochet_2", "riccochet_3", "riccochet_4"];

    /// <summary>One draw between the list's entries.</summary>
    public static string Pick(GameMaterial material, IgiRandom random)
    {
        // A null here throws at once instead of failing when the list is read.
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(random);
        var candidates = material.BulletSounds.Count;
        // A material with no bullet sounds is quiet and yields the empty string, not an error.
        return candidates == 0 ? string.Empty : material.BulletSounds[(int)random.NextBounded((uint)candidates)];
    }

    /// <summary>The impact's list: flesh's for a person, the landed
    /// material's for a surface. Empty when there is nothing to hear: an
    /// unknown name or a quiet material.</summary>
    public static string PickForImpact(GameMaterialRegistry materials, bool struckHuman, int surfaceMaterial, IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(materials);
        ArgumentNullException.ThrowIfNull(random);
        if (struckHuman)
            return materials.TryGetByName(FleshMaterialName, out var flesh) ? Pick(flesh, random) : string.Empty;
        // An unknown surface index yields the empty string the same way a quiet material does.
        return materials.TryGet(surfaceMaterial, out var surface) ? Pick(surface, random) : string.Empty;
    }

    /// <summary>One ricochet, uniform over the four.</summary>
    public static string PickRicochet(IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(random);
        return RicochetSounds[(int)random.NextBounded((uint)RicochetSounds.Count)];
    }

    /// <summary>The quiet after a sound plays: six ticks plus a uniform draw
    /// below six.</summary>
    public static int QuietTicks(IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(random);
        // Six plus a draw below six gives a value from 6 to 11.
        return MinimumQuietTicks + (int)random.NextBounded((uint)RandomQuietTicks);
    }
}
