using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Animation;

/// <summary>
/// A flat skeleton: the parent of each of its bones and its rest translation from that parent.
/// </summary>
public sealed class BoneSkeleton
{

    /// <summary>The parent recorded for a root bone.</summary>
    public const int NoParent = -1;

    /// <summary>
    /// One entry per bone, indexed by bone; NoParent marks a root.
    /// </summary>
    private readonly int[] _parents;

    /// <summary>
    /// Same length and order as the parents, a rule Create enforces.
    /// </summary>
    private readonly Vector3f[] _restTranslations;

    /// <summary>Creates a skeleton out of its parents and rest translations.</summary>
    public static BoneSkeleton Create(IReadOnlyList<int> parents, IReadOnlyList<Vector3f> restTranslations, int id = default)
    {
        ArgumentNullException.ThrowIfNull(parents);
        ArgumentNullException.ThrowIfNull(restTranslations);
        // An empty skeleton is refused, so BoneCount is always at least one for skeletons built
        // through Create.
        if (parents.Count == 0)
        {
            throw new ArgumentException("A skeleton needs at least one bone.", nameof(parents));
        }
        // Each bone needs exactly one parent and one rest translation; a mismatch would leave
        // bones without data.
        if (parents.Count != restTranslations.Count)
        {
            throw new ArgumentException(
                $"{parents.Count} parents against {restTranslations.Count} rest translations.",
                nameof(restTranslations));
        }
        // The inputs are copied to arrays, so later changes to the caller's lists do not reach the
        // skeleton.
        return new(id, parents.ToArray(), restTranslations.ToArray());
    }
    /// <inheritdoc cref="M:Create(System.Collections.Generic.IReadOnlyList{System.Int32},System.Collections.Generic.IReadOnlyList{FentaTec.Core.Numerics.Vector3f},System.Int32)"/>
    internal BoneSkeleton(int id, int[] parents, Vector3f[] restTranslations)
    {
        Id = id;
        _parents = parents;
        _restTranslations = restTranslations;
    }

    /// <summary>The skeleton's ID.</summary>
    public int Id { get; }

    /// <summary>The number of bones, exactly as many as there are parents.</summary>
    public int BoneCount => _parents.Length;

    /// <summary>The parent of each bone, in the bone's index, or -1 where a root records none.</summary>
    public ReadOnlySpan<int> Parents => _parents;

    /// <summary>The local translation of each bone from its parent.</summary>
    public ReadOnlySpan<Vector3f> RestTranslations => _restTranslations;

    /// <summary>Whether every bone's parent has a lower index, so an ascending pass down the bones meets each parent first.</summary>
    public bool IsTopologicallySorted()
    {
        for (int bone = 0; bone < _parents.Length; bone++)
        {
            int parent = _parents[bone];
            // Roots are allowed anywhere, not only at index 0.
            if (parent == NoParent)
            {
                continue;
            }
            // A parent at or after its own bone, or a negative parent other than NoParent, breaks
            // the ascending order; a bone that is its own parent fails here too.
            if (parent < 0 || parent >= bone)
            {
                return false;
            }
        }
        return true;
    }
}
