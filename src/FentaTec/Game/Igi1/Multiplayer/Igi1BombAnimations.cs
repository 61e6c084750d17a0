using System.Collections.Concurrent;
using FentaTec.Core.Numerics;
using FentaTec.Formats;
using FentaTec.Formats.Animation;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Multiplayer;

/// IGI-1's two bomb actions, which the Sceliar script drives (Calc.c:4002-4039) rather than
/// being built from the weapon's animations. When the full-screen IGI-2 planting can run:
/// its drawing is IGI-2 code and its hand bone, collider, aims and timings are checked against
/// it, because IGI-1's first-person ones aren't. Otherwise a full-body torso switch with the
/// feet untouched (IGI-1 claims no side of the body for the C4, so carrying it keeps walking
/// and building). What differs which way: the switch grips the one-handed rifle, while
/// repurposed bone 43 is the C4's hand and grips right to that model's own tune-in, and the
/// throw path layers 3rd_pl_grd_thro over the feet, so it's held only for the throw and the
/// bare status pose stood in its place otherwise.
public static class Igi1BombAnimations
{
    public const int Plant = 900, Defuse = 901;
    public const int FirstPersonPlant = 902;
    /// Bisected off the shipped plant's rendered positions: at 183: on both sides of the 132-174
    /// throw, reassigning the hand from that first key drags two frames the same way before they
    /// jump across, where an end-anchored mapping holds ~2655u/tick and never hits a throw.
    private const float FirstPersonPlantSpan = 17600;
    public const int FirstPersonHold = 903, FirstPersonWalk = 904;
    public const int Hold = 905;
    private const int Stand = 0;

    private static int _registered;

    private static readonly ConcurrentDictionary<int, int[]> Matches = new();

    private static readonly Lazy<Dictionary<int, Igi2AnimationClip>> Clips = new(() =>
    {
        var clips = new Dictionary<int, Igi2AnimationClip>();
        // A clip missing from the kit is simply left out; every lookup below treats an absent id
        // as "no animation".
        if (BombKit.Clip("tba_place_c4") is { } plant)
            clips[Plant] = Igi2AnimationClip.Read(plant);
        if (BombKit.Clip("defusing_bomb") is { } defuse)
            clips[Defuse] = Igi2AnimationClip.Read(defuse);
        // IGI-2.INDEX call_indexes 1506-1509, with IGI-1.INDEX's aliases (6902-6905): the plant pose and its one-handed walk ,
        // carrying the bomb, and the upper-body tune-in the throw path fades in once aimed.
        (int Id, string Name)[] overlay =
        [
            (FirstPersonPlant, "fire_c4_1st"),
            (FirstPersonHold, "walk_c4_1st"),
            (FirstPersonWalk, "run_c4_1st"),
            (Hold, "tense_c4bomb"),
        ];
        foreach (var (id, name) in overlay)
            if (BombKit.Clip(name) is { } b)
                clips[id] = Igi2AnimationClip.Read(b);
        return clips;
    });

    public static void Register()
    {
        // Exchange returns the previous flag, so only the first caller registers ForKind, even
        // when several threads call at once; later calls do nothing.
        if (Interlocked.Exchange(ref _registered, 1) == 0)
            AnimationSetExtensions.Register(AssetFormatProfile.Igi1, ForKind);
    }

    /// <summary>
    /// An animation with no loaded clip reports 0, which FirstPersonTime and the torso switch must
    /// tolerate.
    /// </summary>
    public static float Duration(int animation) =>
        Clips.Value.TryGetValue(animation, out var clip) ? clip.TotalTime : 0;

    /// Driven by the body's own fraction, because the two clips share nothing in time: nine
    /// seconds of the plant finish in 2.3 behind it, matching the new IGI-1 clip's own
    /// length modulo its open tail. Anchored at frame 0 rather than spanned end to end:
    /// every shipped plant's hand bottoms out at a throw -- one seven lunges at 2.5m/tick --
    /// where a mapping reaching that throw starts a quarter of a second into it instead.
    public static float FirstPersonTime(float bodyTime) =>
        Math.Clamp(bodyTime / Math.Max(1f, Duration(Plant)), 0, 1)
        * Math.Min(FirstPersonPlantSpan, Duration(FirstPersonPlant));

    /// The props riding the hand at this frame: the plant is the one clip a weapon is worn for.
    public static IEnumerable<Igi2AttachedPart> InHand(BonePose pose, int animation, float time)
    {
        ArgumentNullException.ThrowIfNull(pose);
        // Empty until ForKind has matched this animation to a skeleton, or when its clip never
        // loaded or resolved too few bones.
        if (!Matches.TryGetValue(animation, out var match) || !Clips.Value.TryGetValue(animation, out var source))
            return [];
        // Asked for parts no matter which model the pose belongs to: the placement is IGI-2's own hand,
        // and every part is owned by the clip's record-3 subgraph rather than the rig, so the IGI-1 pose
        // routing them into hand bone 43 reaches none of them.
        return Igi2AttachedParts.Of(
            source, (int)time, Igi2ClipRetarget.ToClipPose(pose, match, source), "113_01_1");
    }

    /// The corresponding clip on an IGI-1 skeleton.
    private static List<BoneAnimation> ForKind(BoneAnimationSet set)
    {
        var animations = new List<BoneAnimation>();

        // Without a Stand animation the rest pose stays all default quaternions.
        var rest = new Quaternion32[set.Skeleton.BoneCount];
        if (set.TryGet(Stand, out var stand))
            for (var bone = 0; bone < rest.Length; bone++)
                rest[bone] = BoneRotationSampler.Sample(stand.Rotations(bone), 0, stand.Duration, stand.IsCyclic);

        // IGI-1 names each segment separately, so the hand bone is whichever of the three owns it:
        // right arm above a stand's finger chain, torso above the left leg in the plant's body
        // pose, and 3rd_foot in the C4's own hold and throw pose, where nothing else moves.
        var owners = new List<(Igi2AnimationClip Source, int[] Match)>();
        // Clips sharing one bone tree keep a single match: the one resolving the most bones wins,
        // and on a tie the first one seen stays.
        foreach (var clip in Clips.Value.Values)
        {
            var match = Igi2ClipRetarget.Match(clip, set.Skeleton);
            var sibling = owners.FindIndex(o => Igi2ClipRetarget.SameTree(o.Source, clip));
            if (sibling < 0)
                owners.Add((clip, match));
            else if (match.Count(b => b >= 0) > owners[sibling].Match.Count(b => b >= 0))
                owners[sibling] = (clip, match);
        }

        foreach (var (animation, clip) in Clips.Value)
        {
            // First cannot throw: every clip either added its own entry above or matched a sibling
            // already there.
            var match = owners.First(o => Igi2ClipRetarget.SameTree(o.Source, clip)).Match;
            // One clip can name several of IGI-1's segments, and hand and arm belong to two kinds:
            // a 3rd_foot match only touched the hand and drew the right arm over the left leg, so a
            // clip claims its kind once enough of its bones resolve. 119's own foot bone already goes
            // to IGI-1's, so this doesn't claim the foot away from it.
            if (match.Count(b => b >= 0) < clip.BoneCount - 3) continue;
            // Written per animation, so a later ForKind call for another skeleton overwrites the
            // match InHand uses.
            Matches[animation] = match;
            animations.Add(Igi2ClipRetarget.ToBoneAnimation(clip, set.Skeleton, animation, rest, match));
        }
        return animations;
    }
}
