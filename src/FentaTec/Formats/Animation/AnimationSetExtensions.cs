using System.Collections.Concurrent;

namespace FentaTec.Formats.Animation;

/// <summary>
/// Animations a title adds to the bone animation sets of one format profile that the sets' own files do not
/// carry. Each registered source is asked, for a set, for the animations it makes on that set's skeleton;
/// <see cref="Extend"/> folds them into the set.
/// </summary>
public static class AnimationSetExtensions
{
    private static readonly ConcurrentDictionary<AssetFormatProfile, Func<BoneAnimationSet, List<BoneAnimation>>[]> Sources = new();

    /// <summary>Adds a source of animations to every set read for <paramref name="profile"/>.</summary>
    public static void Register(AssetFormatProfile profile, Func<BoneAnimationSet, List<BoneAnimation>> forKind)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(forKind);
        Sources.AddOrUpdate(profile, _ => [forKind], (_, known) => [.. known, forKind]);
    }

    /// <summary>
    /// <paramref name="set"/> with the animations the profile's sources make for it added. An animation
    /// whose id the set already holds is left out, so the set's own file wins; with nothing to add the
    /// set itself is returned.
    /// </summary>
    public static BoneAnimationSet Extend(AssetFormatProfile profile, BoneAnimationSet set)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(set);
        if (!Sources.TryGetValue(profile, out var sources))
            return set;

        var added = new List<BoneAnimation>();
        var taken = new HashSet<int>(set.Animations.Select(animation => animation.Id));
        foreach (var source in sources)
            foreach (var animation in source(set))
                if (taken.Add(animation.Id))
                    added.Add(animation);
        return added.Count == 0 ? set : BoneAnimationSet.Create(set.Skeleton, [.. set.Animations, .. added]);
    }
}
