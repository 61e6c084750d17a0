using System.Globalization;
using System.Runtime.InteropServices;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// Drives an IGI-1 model's bone animation, for clips that drive a skinned model
/// rather than a set of stand-alone atlases.
/// </summary>
/// <remarks>
/// A person is a set of bones, each posed by the clip and <b>skinned</b> into the
/// one mesh. A model names the bones it weighs against by index, so only a
/// skeleton with more bones than <see cref="MefSkinner.HighestBone"/> can drive it.
/// <para>
/// Which clip set — and so which bone hierarchy — a model uses comes from the rig
/// <see cref="Rigs"/> reads for its name from the level.
/// </para>
/// </remarks>
public sealed class Igi1ModelAnimator : IModelAnimator
{
    /// <summary>The scale of an IGI-1 bone key time against a second (4800 per second).</summary>
    private const Single TimePerSecond = 4_800f;

    private readonly MefModel _model;
    private readonly BoneSkeleton _skeleton;
    private readonly BoneAnimation[] _clips;
    private readonly Quaternion32[] _rotations;

    private Igi1ModelAnimator(MefModel model, BoneAnimationSet set, Int32 standAnimation)
    {
        _model = model;
        _skeleton = set.Skeleton;
        // Only clips with one track per skeleton bone are kept, so Pose can read a rotation for
        // every bone; sorting by id makes a clip index stable across loads.
        _clips = set.Animations
            .Where(a => a.BoneCount == set.Skeleton.BoneCount)
            .OrderBy(a => a.Id)
            .ToArray();
        // Scratch buffer reused by every Pose call, sized once to the skeleton, so posing
        // allocates nothing but is not safe to call from two threads at once.
        _rotations = new Quaternion32[_skeleton.BoneCount];

        Clips = [.. _clips.Select(a => string.Create(CultureInfo.InvariantCulture,
            $"Clip {a.Id}{(a.IsCyclic ? " (loops)" : String.Empty)}"))];
        // Stays -1 when the stand id is -1 or was dropped by the bone-count filter above.
        StandClip = Array.FindIndex(_clips, a => a.Id == standAnimation);
    }

    /// <summary>Every catalogued clip this model's skeleton carries.</summary>
    public IReadOnlyList<String> Clips { get; }

    /// <summary>The upright clip, or <c>-1</c> when the catalogue does not name one.</summary>
    public Int32 StandClip { get; }

    /// <summary>The clip set's numeric id — one shared skeleton per set.</summary>
    public Int32 Skeleton => _skeleton.Id;

    /// <inheritdoc/>
    public float Seconds(Int32 clip) => _clips[clip].Duration / TimePerSecond;

    /// <inheritdoc/>
    public Int32 Pose(Int32 clip, Single seconds, Span<Vertex3D> destination)
    {
        BoneAnimation animation = _clips[clip];
        // Seconds become key time, so 0.5 s samples at 2400.
        Single time = seconds * TimePerSecond;
        for (int i = 0; i < _rotations.Length; i++)
            _rotations[i] = BoneRotationSampler.Sample(
                animation.Rotations(i), time, animation.Duration, animation.IsCyclic);

        BonePose pose = BonePose.Evaluate(_skeleton, _rotations);
        // A scale of 1 leaves the skinned vertices in the model's own units.
        return MefSkinner.Skin(_model, pose, 1f, destination);
    }

    /// <summary>
    /// The rig each class's hierarchy rides, by its model name — read once from a
    /// level, so the body that level ships is the body it is animated with.
    /// </summary>
    /// <param name="levelRoot">A mounted level's own tasks.</param>
    /// <remarks>
    /// The first task to name a model decides its rig; a player's model rides
    /// <see cref="Shown"/>.
    /// </remarks>
    public static IReadOnlyDictionary<string, Igi1BodyRig> Rigs(GameTask levelRoot)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        Dictionary<string, Igi1BodyRig> result = new(StringComparer.OrdinalIgnoreCase);
        foreach (GameTask task in levelRoot.Descendants())
            switch (task)
            {
                // A blank model name is skipped so it never claims an empty key.
                case HumanSoldierTask soldier when soldier.Model.Length > 0:
                    // TryAdd keeps the first task's rig, so later soldiers sharing the model never
                    // override it.
                    result.TryAdd(soldier.Model, new(
                        soldier.BoneHierarchy,
                        soldier.StandAnimation >= 0
                            ? soldier.StandAnimation
                            : soldier.Class.FallbackStandAnimation));
                    break;
                case HumanPlayerTask player when player.PlayerModel.Length > 0:
                    result.TryAdd(player.PlayerModel, Shown);
                    break;
            }

        return result;
    }

    /// <summary>
    /// A <paramref name="model"/>'s animation, or <c>null</c> — a model that is not
    /// skinned, or that no clip set's skeleton can carry.
    /// </summary>
    /// <param name="name">The model's name in the asset store.</param>
    /// <param name="rigs">Each name's rig, from
    /// <see cref="Igi1ModelAnimator.Rigs"/> — every class read from the level.</param>
    public static Igi1ModelAnimator? For(
        MefModel model, LoadedMission mission, String? name = null,
        IReadOnlyDictionary<string, Igi1BodyRig>? rigs = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mission);
        if (!MefSkinner.IsSkinned(model)) return null;

        int highest = MefSkinner.HighestBone(model);
        // A rig with skeleton 0 counts as no rig, and the shared soldier body is used instead.
        Igi1BodyRig rig = Find(name, rigs) is Igi1BodyRig { Skeleton: not 0 } local ? local : Shown!;

        // The name's own hierarchy first. Only when that set does not fit this
        // model is any set that carries enough bones taken, down the load order.
        BoneAnimationSet? set =
            mission.TryGetAnimationSet(rig.Skeleton, out BoneAnimationSet own)
            && own != null && own.Skeleton.BoneCount > highest && own.Animations.Count > 0
            ? own
            : mission.PacksInLoadOrder.SelectMany(p => p.AnimationSets)
                .Where(s => s.Skeleton.BoneCount > highest && s.Animations.Count > 0)
                .OrderBy(s => s.Skeleton.BoneCount) // least bones: fewest foreign tracks
                .FirstOrDefault();
        return set == null ? null
            : new Igi1ModelAnimator(
                model, set,
                set.Skeleton.Id == rig.Skeleton ? rig.StandAnimation : -1);
    }

    /// <summary>
    /// A boneHierarchy's file as a model: the <paramref name="file"/>'s own clips,
    /// played a skinned <paramref name="model"/>.
    /// </summary>
    /// <remarks>
    /// The file's set rides a skinned model of the mission whose bones its skeleton
    /// covers. A model whose rig names this skeleton is preferred; among equals, the
    /// one weighing against the most bones, the first by name on a tie.
    /// </remarks>
    public static AnimationFilePreview? PreviewFile(
        ReadOnlyMemory<byte> file, LoadedMission mission,
        IReadOnlyDictionary<string, Igi1BodyRig> rigs)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentNullException.ThrowIfNull(rigs);

        BoneAnimationSet set = BoneAnimationSet.Read(file);
        int skeleton = set.Skeleton.Id;
        (string Name, MefModel Model, int Highest, Igi1BodyRig? Rig)?
            target = null;
        // Names are deduplicated and ordered case-insensitively so a tie always falls to the first
        // name alphabetically.
        foreach (string name in mission.LevelPack.Instances.Concat(mission.CommonPack.Instances)
            .Select(i => i.Name).Distinct().Order(StringComparer.OrdinalIgnoreCase))
            if (mission.TryGetModel(name, out MefModel model)
                && model != null && MefSkinner.IsSkinned(model))
            {
                int highest = MefSkinner.HighestBone(model);
                // A model that weighs against a bone past the file's skeleton cannot be posed by
                // it.
                if (highest >= set.Skeleton.BoneCount) continue;
                bool carriesItsOwn = rigs.TryGetValue(name, out Igi1BodyRig rig) && rig.Skeleton == skeleton;
                // A model whose rig names this skeleton always beats one that does not; between
                // two of the same kind, only strictly more bones replaces the current pick, so the
                // earlier name keeps ties.
                if (target is { } best
                    && (best.Rig != null && !carriesItsOwn
                        || (best.Rig != null) == carriesItsOwn && highest <= best.Highest))
                    continue;
                target = (name, model, highest, carriesItsOwn ? rig : null);
            }
        // The file is read and a target searched even for an empty set, but an empty set yields
        // nothing to preview.
        if (target == null || set.Animations.Count == 0) return null;

        var (targetName, targetModel, _, targetRig) = target.Value;
        var animator = new Igi1ModelAnimator(targetModel, set, targetRig?.StandAnimation ?? -1);
        return new(
            targetModel, targetName, animator, animator.StandClip,
            string.Create(CultureInfo.InvariantCulture,
                $"skeleton {skeleton}, {set.Skeleton.BoneCount} bones, "
                + $"{animator.Clips.Count} clips  •  played on {targetName}"));
    }

    /// <summary>
    /// The rig a name rides — exact name first, then the first name, in order, that
    /// shares its stem up to the last underscore.
    /// </summary>
    private static Igi1BodyRig? Find(String? name, IReadOnlyDictionary<string, Igi1BodyRig>? rigs)
    {
        if (name == null || rigs == null) return null;
        if (rigs.TryGetValue(name, out Igi1BodyRig exact)) return exact;

        int cut = name.LastIndexOf('_');
        // A name with no underscore, or one starting with it, has no stem to match.
        if (cut <= 0) return null;
        // The stem keeps the underscore, so "a_b" matches "a_c" but not "ab".
        string stem = name[..(cut + 1)];
        // Keys are sorted so the match does not depend on dictionary order.
        foreach (var (key, value) in rigs.OrderBy(r => r.Key, StringComparer.OrdinalIgnoreCase))
            if (key.StartsWith(stem, StringComparison.OrdinalIgnoreCase))
                return value;
        return null;
    }

    /// <summary>The fallback body — the rig a class grips.</summary>
    public static Igi1BodyRig Shown { get; } = new(
        HumanSoldierClass.Soldier.DefaultBoneHierarchy,
        HumanSoldierClass.Soldier.FallbackStandAnimation);
}
