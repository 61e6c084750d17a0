using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Animation;

/// <summary>
/// Plays one module's animation record on another module's skeleton of the same tree.
/// <para>
/// Clip bones are paired with target bones by their rest positions, and the clip's joint rotations drive
/// the paired bones; bones without a counterpart follow a fallback rotation.
/// </para>
/// </summary>
public static class Igi2ClipRetarget
{
    /// <summary>The furthest a joint's rest may sit from a counterpart of its own rest carried along the clip skeleton.</summary>
    public const float MatchUnits = 20.48f;

    /// <summary>For every target bone, the clip's bone of the same part of the body, or <c>-1</c> where the clip has none.</summary>
    /// <remarks>
    /// Clip bones are taken in order: the root pairs with the target's root, and every other bone carries
    /// its rest up to the nearest paired ancestor and pairs with the first free child of that ancestor's
    /// counterpart that lies within <see cref="MatchUnits"/>. Each target bone is taken once only.
    /// </remarks>
    public static int[] Match(Igi2AnimationClip clip, BoneSkeleton target)
    {
        ArgumentNullException.ThrowIfNull(clip);
        ArgumentNullException.ThrowIfNull(target);
        IReadOnlyList<int> parents = clip.Hierarchy.Parents;
        IReadOnlyList<Vector3f> offsets = clip.Hierarchy.Translations;
        ReadOnlySpan<int> targetParents = target.Parents;
        ReadOnlySpan<Vector3f> targetRests = target.RestTranslations;
        var match = new int[target.BoneCount];
        // A value of -1 means no counterpart: match maps target bones to clip bones, and paired
        // maps clip bones to target bones.
        Array.Fill(match, -1);
        var paired = new int[clip.BoneCount];
        Array.Fill(paired, -1);
        for (int bone = 0; bone < clip.BoneCount; bone++)
        {
            if (parents[bone] < 0)
            {
                int root = targetParents.IndexOf(-1);
                // Only the first clip root gets the target's root; any later roots and their
                // unpaired descendants go unmatched.
                if (root >= 0 && match[root] < 0)
                {
                    paired[bone] = root;
                    match[root] = bone;
                }

                continue;
            }

            var rest = offsets[bone];
            int father = parents[bone];
            // The rests of unpaired ancestors are summed, so a bone skipped in the target is
            // bridged by its child's accumulated offset.
            while (father >= 0 && paired[father] < 0)
            {
                rest += offsets[father];
                father = parents[father];
            }

            // A bone whose chain reaches the root without a paired ancestor is left unmatched.
            if (father < 0) continue;
            int above = paired[father];
            for (int other = 0; other < target.BoneCount; other++)
            {
                if (targetParents[other] != above || match[other] >= 0) continue;
                // This is written as a negated less-or-equal so that a NaN distance fails the
                // test.
                if (!(Vector3f.Distance(targetRests[other], rest) <= MatchUnits)) continue;
                paired[bone] = other;
                match[other] = bone;
                break;
            }
        }

        return match;
    }

    /// <summary>Plays a clip's joints on the target's skeleton through a <see cref="Match"/>.</summary>
    /// <remarks>
    /// The clip is sampled every 160 time units. A target bone with a counterpart takes the counterpart's
    /// world rotation; any other bone takes its parent's rotation composed with its entry of
    /// <paramref name="fallback"/>, or identity. Every bone is keyed with its rotation relative to its parent,
    /// and the root's sampled position becomes the translation track. Throws when fewer than half of the
    /// target's bones have a counterpart.
    /// </remarks>
    public static BoneAnimation ToBoneAnimation(Igi2AnimationClip clip, BoneSkeleton target, int id,
        ReadOnlySpan<Quaternion32> fallback = default, int[] match = null)
    {
        ArgumentNullException.ThrowIfNull(clip);
        ArgumentNullException.ThrowIfNull(target);
        match ??= Match(clip, target);
        // At least half of the target's bones must match; for example, 10 bones need 5 matches.
        if (match.Count(bone => bone >= 0) * 2 < target.BoneCount)
            throw new ArgumentException($"Clip '{clip.Name}' fits {match.Count(bone => bone >= 0)} of the skeleton's {target.BoneCount} bones.", nameof(clip));

        int boneCount = target.BoneCount;
        // A clip of 400 units gives ceil(2.5) = 3 intervals, sampled at 0, 160, 320 and 400; a
        // clip of 0 units still gives one interval.
        int frames = Math.Max(1, (int)Math.Ceiling(clip.TotalTime / 160.0f));
        var keys = new List<BoneRotationKey>[boneCount];
        for (int bone = 0; bone < boneCount; bone++) keys[bone] = new List<BoneRotationKey>(frames + 1);
        var rootPositions = new List<(Vector3f Position, float Time)>(frames + 1);
        Span<Quaternion32> sampled = new Quaternion32[clip.BoneCount];
        var worlds = new Quaternion32[clip.BoneCount];
        var world = new Quaternion32[boneCount];
        IReadOnlyList<int> clipParents = clip.Hierarchy.Parents;
        ReadOnlySpan<int> targetParents = target.Parents;
        for (int frame = 0; frame <= frames; frame++)
        {
            float time = Math.Min(frame * 160.0f, clip.TotalTime);
            // The last frame of a looping clip samples time 0 so that the loop closes exactly,
            // while its key keeps the end time.
            int sampleTime = clip.Loops && frame == frames ? 0 : (int)time;
            Vector3f root = Igi2ClipSampler.Sample(clip, sampleTime, true, sampled);
            for (int bone = 0; bone < clip.BoneCount; bone++)
                worlds[bone] = clipParents[bone] < 0 ? sampled[bone] : (worlds[clipParents[bone]] * sampled[bone]).Normalized();

            for (int bone = 0; bone < boneCount; bone++)
            {
                int father = targetParents[bone];
                // Target bones must also come after their parents, because world[father] is read
                // from this same pass.
                var parent = father < 0 ? Quaternion32.Identity : world[father];
                world[bone] = match[bone] >= 0
                    ? worlds[match[bone]]
                    : (parent * (bone < fallback.Length ? fallback[bone] : Quaternion32.Identity)).Normalized();
                // Keys hold the rotation relative to the parent; the parent's conjugate stands in
                // for its inverse, which requires unit quaternions.
                var local = (parent.Conjugate() * world[bone]).Normalized();
                keys[bone].Add(new BoneRotationKey(local, time, local, local));
            }

            rootPositions.Add((root, time));
        }

        return BoneAnimation.Create(id, clip.TotalTime, [.. keys], RootKeys(rootPositions),
            null, clip.Loops ? 0x80000000u : 0);
    }

    /// <summary>Where each bone of the clip's skeleton stands in the target's pose, for assembling the target's own bind pose from a clip's first frame.</summary>
    /// <remarks>
    /// A clip bone with a counterpart takes the counterpart's rotation and position; any other bone takes
    /// its parent's rotation and hangs from its parent's position by its own translation.
    /// </remarks>
    public static BonePose ToClipPose(BonePose pose, int[] match, Igi2AnimationClip clip)
    {
        ArgumentNullException.ThrowIfNull(pose);
        ArgumentNullException.ThrowIfNull(match);
        ArgumentNullException.ThrowIfNull(clip);
        int within = clip.BoneCount;
        var rotations = new Matrix3f[within];
        var positions = new Vector3f[within];
        var parents = clip.Hierarchy.Parents.ToArray();
        for (int bone = 0; bone < within; bone++)
        {
            // The counterpart is found by a linear search of match, so the cost is quadratic in
            // bone count.
            int counterpart = Array.IndexOf(match, bone);
            if (counterpart >= 0 && counterpart < pose.BoneCount)
            {
                rotations[bone] = pose.Rotations[counterpart];
                positions[bone] = pose.Positions[counterpart];
                continue;
            }

            int father = parents[bone];
            // An unmatched bone has its parent computed earlier, because parents precede their
            // children in bone order.
            var parentRotation = father < 0 ? Matrix3f.Identity : rotations[father];
            var parentPosition = father < 0 ? Vector3f.Zero : positions[father];
            rotations[bone] = parentRotation;
            positions[bone] = parentPosition + parentRotation.Transposed().Transform(clip.Hierarchy.Translations[bone]);
        }

        return BonePose.FromBones(rotations, positions, parents);
    }

    private static List<BoneTranslationKey> RootKeys(List<(Vector3f Position, float Time)> roots)
    {
        var keys = new List<BoneTranslationKey>(roots.Count);
        for (int frame = 0; frame < roots.Count; frame++)
        {
            // Central differences are used for the slope; the end keys use one-sided differences
            // against their neighbour.
            var (before, beforeTime) = roots[Math.Max(0, frame - 1)];
            var (after, afterTime) = roots[Math.Min(roots.Count - 1, frame + 1)];
            float span = afterTime - beforeTime;
            // Equal neighbour times give a zero velocity instead of a division by zero.
            var velocity = span > 0 ? (after - before) * (1.0f / span) : Vector3f.Zero;
            keys.Add(new BoneTranslationKey(roots[frame].Position, roots[frame].Time, velocity, velocity));
        }

        return keys;
    }

    /// <summary>Whether two clips share a bone count and tree, so that one module's can play the other's skeleton at all.</summary>
    public static bool SameTree(Igi2AnimationClip a, Igi2AnimationClip b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        return a.BoneCount == b.BoneCount && MemoryExtensions.SequenceEqual<int>(a.Hierarchy.Parents.ToArray(), b.Hierarchy.Parents.ToArray());
    }
}
