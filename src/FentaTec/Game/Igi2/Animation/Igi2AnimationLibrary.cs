using System.Buffers;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Animation;

/// <summary>A mission's animation clips, grouped by rig</summary>
public sealed class Igi2AnimationLibrary
{
    readonly Dictionary<string, Dictionary<string, Igi2AnimationClip>> _rigs = new(StringComparer.Ordinal);

    /// <summary>Rigs that own at least one clip</summary>
    public int RigCount => _rigs.Count;

    /// <summary>Clips across all rigs</summary>
    public int ClipCount => _rigs.Values.Sum(rig => rig.Count);

    /// <summary>
    /// Reads the clips of every set a mission's packs name
    /// </summary>
    public static Igi2AnimationLibrary Load(
        IEnumerable<LoadedPack> packs,
        ResourceRegistry resources)
    {
        ArgumentNullException.ThrowIfNull(packs);
        ArgumentNullException.ThrowIfNull(resources);
        var library = new Igi2AnimationLibrary();
        MefModel? model = null;
        ReadOnlyMemory<byte> data = default;
        foreach (var pack in packs)
        {
            // Rigs are registered before a pack's clips, because Register drops any clip whose rig
            // has no table yet.
            foreach (var name in pack.Pack.ModelNames)
                if (pack.TryGetArchiveModel(name, out model))
                    if (model?.BoneHierarchy is { } bones)
                        library.RegisterRig(bones);
            foreach (var clip in pack.Pack.AnimationSetNames)
            {
                // The same buffer is passed by ref and reused for every clip; a clip with no
                // resource is skipped.
                if (resources.TryLoad(ClipResourceName(clip), out data))
                    library.Register(Igi2AnimationClip.Read(data));
            }
        }
        return library;
    }

    /// <summary>The resource name one clip's banks are stored under</summary>
    public static string ClipResourceName(string clip) => $"LOCAL:anims/{clip}.iff";

    /// <summary>
    /// Prepares the clip table a model's skeleton will be looked up in
    /// </summary>
    public void RegisterRig(Igi2BoneHierarchy rig)
    {
        ArgumentNullException.ThrowIfNull(rig);
        _rigs.TryAdd(Key(rig), new Dictionary<string, Igi2AnimationClip>(StringComparer.Ordinal));
    }

    /// <summary>Registers a clip, keeping an earlier clip of the same name</summary>
    /// <remarks>Returns false when the clip's rig has no prepared table</remarks>
    public bool Register(Igi2AnimationClip clip)
    {
        ArgumentNullException.ThrowIfNull(clip);
        // Returns false either when the rig is unknown or when the name is already present; the
        // earlier clip wins.
        return _rigs.TryGetValue(Key(clip.Hierarchy), out var clips) && clips.TryAdd(clip.Name, clip);
    }

    /// <summary>A clip by rig and name</summary>
    public Igi2AnimationClip? Find(Igi2BoneHierarchy rig, string name)
    {
        ArgumentNullException.ThrowIfNull(rig);
        ArgumentNullException.ThrowIfNull(name);
        return _rigs.TryGetValue(Key(rig), out var clips) && clips.TryGetValue(name, out var clip) ? clip : null;
    }

    /// <summary>All of a rig's clips, ordered by name</summary>
    public IReadOnlyList<Igi2AnimationClip> ClipsOf(Igi2BoneHierarchy rig)
    {
        ArgumentNullException.ThrowIfNull(rig);
        if (!_rigs.TryGetValue(Key(rig), out var clips))
            return [];
        var sorted = new List<Igi2AnimationClip>();
        // The sort ignores case even though lookup keys are case-sensitive, so names differing
        // only in case keep an unspecified relative order.
        sorted.AddRange(clips.OrderBy(clip => clip.Key, StringComparer.OrdinalIgnoreCase).Select(clip => clip.Value));
        return sorted;
    }

    /// <summary>
    /// A rig is keyed by its child-count sequence, so skeletons with the same shape share one clip
    /// table.
    /// </summary>
    static string Key(Igi2BoneHierarchy rig) => Convert.ToHexString(rig.ChildCounts.ToArray());
}

/// <summary>The crossfade one human state runs over another</summary>
public sealed class Igi2AnimBlend : IIgi2PoseSource
{
    /// <summary>Ticks added each game frame</summary>
    public const int TicksPerFrame = 160;

    Igi2BoneBuffer? _old;
    Igi2BoneBuffer? _new;

    // scratch masks reused between calls
    bool[] _onlyMask = [];
    bool[] _ownMask = [];

    /// <summary>Game ticks since it began</summary>
    public int Elapsed { get; private set; }

    /// <summary>Its length in game ticks; a blend starts finished</summary>
    public int Length { get; private set; }

    /// <summary>The pose being faded out of</summary>
    public IIgi2PoseSource? Source0 { get; private set; }

    /// <summary>The pose being faded into</summary>
    public IIgi2PoseSource? Source1 { get; private set; }

    /// <summary>Which bones the result is allowed to touch</summary>
    public bool[] Mask { get; set; } = Igi2AnimController.EveryBone;

    /// <summary>Whether the transition has ended</summary>
    public bool IsFinished { get; private set; } = true;

    /// <summary>Whether the old source's clip is dropped once the blend finishes</summary>
    public bool DropsOldSource { get; set; }

    /// <summary>Always false</summary>
    public bool IsNoClip => false;

    /// <summary>Sets both sources without a transition</summary>
    public void Create(IIgi2PoseSource source0, IIgi2PoseSource source1)
    {
        Source0 = source0 ?? throw new ArgumentNullException(nameof(source0));
        Source1 = source1 ?? throw new ArgumentNullException(nameof(source1));
        Elapsed = 0;
        Length = 0;
        IsFinished = true;
    }

    /// <summary>Blends now: from <paramref name="from"/> into <paramref name="to"/> over <paramref name="length"/> game ticks</summary>
    public void Blend(int length, IIgi2PoseSource to, IIgi2PoseSource from)
    {
        Source0 = from ?? throw new ArgumentNullException(nameof(from));
        Source1 = to ?? throw new ArgumentNullException(nameof(to));
        Elapsed = 0;
        Length = length;
        // A zero-length blend finishes at once and drops the old clip straight away instead of
        // waiting for Run.
        IsFinished = length == 0;
        if (IsFinished)
            DropOld();
    }

    /// <summary>Advances one game frame</summary>
    public void Run()
    {
        // Elapsed goes up by 160 per frame, so a length of 480 finishes on the fourth Run, the one
        // after Elapsed reaches 480.
        if (Elapsed < Length)
        {
            Elapsed += TicksPerFrame;
            return;
        }
        IsFinished = true;
        DropOld();
    }

    /// <summary>Writes the blend of the two sources into a bone buffer under a mask</summary>
    public void Interpolate(Igi2BoneBuffer bones, bool[] mask)
    {
        ArgumentNullException.ThrowIfNull(bones);
        ArgumentNullException.ThrowIfNull(mask);
        if (Source0 is not { } old || Source1 is not { } fresh)
            return;

        var boneCount = Math.Min(bones.BoneCount, mask.Length);
        // When the target has no clip, every masked bone is reset to identity with op 0, and the
        // old source is ignored.
        if (fresh.IsNoClip)
        {
            for (var bone = 0; bone < boneCount; bone++)
            {
                if (!mask[bone])
                    continue;
                bones.Orientations[bone] = Quaternion32.Identity;
                bones.Ops[bone] = 0;
            }
            return;
        }

        var root = bones.Root;

        // A finished blend, or one whose old source has no clip, is a hard cut: the new source
        // writes its bones, and the old source writes only the bones the new one leaves out.
        if (Elapsed >= Length || old.IsNoClip)
        {
            var rootBefore = root;
            var rootAfter = root;
            if (old.Mask != fresh.Mask && !old.IsNoClip)
            {
                // the clip's bones not overwritten afterwards keep it
                if (_onlyMask.Length != boneCount)
                    _onlyMask = new bool[boneCount];
                var onlyMask = _onlyMask;
                var any = false;
                for (var bone = 0; bone < boneCount; bone++)
                {
                    // A bone is kept from the old clip only if the old clip covers it, the new
                    // clip does not, and the caller's mask allows it.
                    onlyMask[bone] = At(old.Mask, bone) && !At(fresh.Mask, bone) && mask[bone];
                    any |= onlyMask[bone];
                }
                if (any)
                {
                    // Each source starts from the root value it should build on, so the old clip's
                    // root change does not leak into the new clip's.
                    bones.Root = rootBefore;
                    old.Interpolate(bones, onlyMask);
                    rootBefore = bones.Root;
                }
            }

            // the new source writes the bones it covers
            if (_ownMask.Length != boneCount)
                _ownMask = new bool[boneCount];
            var ownMask = _ownMask;
            for (var bone = 0; bone < boneCount; bone++)
                ownMask[bone] = At(fresh.Mask, bone) && mask[bone];
            bones.Root = rootAfter;
            fresh.Interpolate(bones, ownMask);
            rootAfter = bones.Root;
            // The root comes from the new clip if it covers bone 0, otherwise from the old clip's
            // result, and stays unchanged when the caller masks bone 0 out.
            bones.Root = boneCount > 0 && mask[0] ? At(fresh.Mask, 0) ? rootAfter : rootBefore : root;
            return;
        }

        // The weight is Elapsed over Length clamped to 0..1, so 320 of 480 ticks gives about
        // 0.667.
        var ratio = (X87Single)(double)Elapsed / (X87Single)(float)Length;
        var weight = ratio.Value < 0d ? 0f : ratio.Value > 1d ? 1f : ratio.F;

        // Scratch buffers are rebuilt only when the bone count changes; each source fills its own
        // under its own mask.
        _old = Buffer(_old, bones.BoneCount);
        _new = Buffer(_new, bones.BoneCount);
        _old.Root = root;
        _new.Root = root;
        old.Interpolate(_old, old.Mask);
        fresh.Interpolate(_new, fresh.Mask);
        if (boneCount > 0 && mask[0])
        {
            var oldRoot = _old.Root;
            var newRoot = _new.Root;
            // The root is lerped only when both clips cover bone 0; otherwise it is taken whole
            // from the clip that does cover it.
            bones.Root = !At(old.Mask, 0) ? newRoot
                : !At(fresh.Mask, 0) ? oldRoot
                : new Vector3f(
                    (((X87Single)newRoot.X - (X87Single)oldRoot.X) * (X87Single)weight
                        + (X87Single)oldRoot.X).F,
                    (((X87Single)newRoot.Y - (X87Single)oldRoot.Y) * (X87Single)weight
                        + (X87Single)oldRoot.Y).F,
                    (((X87Single)newRoot.Z - (X87Single)oldRoot.Z) * (X87Single)weight
                        + (X87Single)oldRoot.Z).F);
        }
        for (var bone = 0; bone < boneCount; bone++)
        {
            if (!mask[bone])
                continue;
            // A bone one clip lacks is copied whole from the other, ops included; only bones both
            // clips cover are slerped, and their ops are left as they were.
            if (!At(fresh.Mask, bone))
            {
                bones.Orientations[bone] = _old.Orientations[bone];
                bones.Ops[bone] = _old.Ops[bone];
                continue;
            }
            if (!At(old.Mask, bone))
            {
                bones.Orientations[bone] = _new.Orientations[bone];
                bones.Ops[bone] = _new.Ops[bone];
                continue;
            }
            bones.Orientations[bone] = Igi2Pose.Slerp(_old.Orientations[bone], _new.Orientations[bone], weight);
        }
    }

    /// <summary>
    /// Out-of-range bones count as unmasked, so masks shorter than the buffer are allowed.
    /// </summary>
    static bool At(bool[] mask, int bone) => bone >= 0 && bone < mask.Length && mask[bone];

    static Igi2BoneBuffer Buffer(Igi2BoneBuffer? buffer, int count)
        => buffer is not null && buffer.BoneCount == count ? buffer : new Igi2BoneBuffer(count);

    void DropOld()
    {
        if (DropsOldSource && Source0 is Igi2AnimController controller)
            controller.DropClip();
    }
}
