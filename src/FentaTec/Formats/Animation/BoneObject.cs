using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Animation;

/// <summary>
/// The runtime clock and output cache of one skeleton-bearing object. One tick
/// advances every started clip; posing mixes each bone from its own clip or the
/// one it inherits from its ancestors, and keeps the composed local rotations.
/// </summary>
public sealed class BoneObject
{
    private readonly BoneAnimationSet _set;
    private readonly BoneClip?[] _own;
    private readonly bool[] _propagate;
    private readonly BoneClip?[] _resolved;
    private readonly BoneClip?[] _inherited;
    private readonly Quaternion32[] _locals;
    private readonly BoneClip?[] _blendFrom;
    private readonly float[] _blendElapsed;
    private readonly float[] _blendDuration;
    private readonly BoneClip?[] _nestedFrom;
    private readonly float[] _nestedElapsed;
    private readonly float[] _nestedDuration;
    private readonly BoneClip?[] _nestedFromResolved;
    private readonly BoneClip?[] _nestedFromInherited;
    private readonly float[] _nestedWeightResolved;
    private readonly float[] _nestedWeightInherited;
    private Vector3f _blendedRootDelta;
    private Vector3f? _blendedRootPosition;
    private readonly BoneClip?[] _blendFromResolved;
    private readonly BoneClip?[] _blendFromInherited;
    private readonly float[] _blendWeightResolved;
    private readonly float[] _blendWeightInherited;
    private Quaternion32?[]? _bends;

    /// <summary>
    /// Whether the last Tick moved any clip's play head or advanced a blend.
    /// </summary>
    public bool ChangedThisTick { get; private set; }

    public BoneObject(BoneAnimationSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        // Resolve and Pose fill each bone from its parent's already computed values in one forward
        // pass. This only works if parents come first.
        if (!set.Skeleton.IsTopologicallySorted())
        {
            throw new ArgumentException(
                "The skeleton's parents are not in index order, so it cannot be posed in one pass.",
                nameof(set));
        }

        _set = set;
        int bones = set.Skeleton.BoneCount;
        _own = new BoneClip?[bones];
        _propagate = new bool[bones];
        _resolved = new BoneClip?[bones];
        _inherited = new BoneClip?[bones];
        _locals = new Quaternion32[bones];
        _blendFrom = new BoneClip?[bones];
        _blendElapsed = new float[bones];
        _blendDuration = new float[bones];
        _blendFromResolved = new BoneClip?[bones];
        _blendFromInherited = new BoneClip?[bones];
        _blendWeightResolved = new float[bones];
        _blendWeightInherited = new float[bones];
        _nestedFrom = new BoneClip?[bones];
        _nestedElapsed = new float[bones];
        _nestedDuration = new float[bones];
        _nestedFromResolved = new BoneClip?[bones];
        _nestedFromInherited = new BoneClip?[bones];
        _nestedWeightResolved = new float[bones];
        _nestedWeightInherited = new float[bones];
    }

    /// <summary>The family, geometry and motions this object plays.</summary>
    public BoneAnimationSet Set => _set;

    /// <summary>The geometry the motions are sampled on.</summary>
    public BoneSkeleton Skeleton => _set.Skeleton;

    /// <summary>
    /// How many bones one pose covers: the skeleton's bone count.
    /// </summary>
    public int BoneCount => _own.Length;

    /// <summary>
    /// Sets an extra rotation applied to a bone after its animation. The turn is
    /// taken in the bone's own frame and carries every bone below it; null
    /// removes it.
    /// </summary>
    public void Bend(int bone, Quaternion32? rotation)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bone);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(bone, _own.Length);

        if (_bends is null)
        {
            if (rotation is null)
            {
                return;
            }

            // The bend array is allocated on the first non-null bend. Clearing a bend before any
            // was set allocates nothing.
            _bends = new Quaternion32?[_own.Length];
        }

        _bends[bone] = rotation;
    }

    /// <summary>
    /// The extra rotation set on a bone, or null when it has none.
    /// </summary>
    public Quaternion32? BendOf(int bone)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bone);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(bone, _own.Length);
        return _bends?[bone];
    }

    /// <summary>
    /// Plays one motion on one bone and hands the bone to it at once, together
    /// with the descendants that inherit from it. A bone can play only one
    /// motion, so the one it was playing is replaced. Null when the object has
    /// no motion with this id.
    /// </summary>
    /// <remarks>
    /// A bone that was already playing blends into the new motion over
    /// <paramref name="blendSeconds"/>, counted at 30 frames per second; a blend
    /// shorter than one frame starts the new motion at once. A blend that had
    /// not finished is kept as the start of the new one.
    /// </remarks>
    public BoneClip? Play(int bone, int animationId, bool loops = false, bool backwards = false,
        float blendSeconds = 0f)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bone);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(bone, _own.Length);
        if (!_set.TryGet(animationId, out BoneAnimation? animation))
        {
            return null;
        }

        var clip = new BoneClip(animation!, bone, loops, backwards);
        // Blend length is counted in Ticks, and each Tick adds one frame of progress. For example,
        // 0.5 s gives 15 frames, so the blend completes on the fifteenth Tick.
        float frames = blendSeconds * 30f;
        var previous = _own[bone];
        // With nothing playing, or a blend under one frame, the new clip takes over at once and
        // all blend state is dropped.
        bool interrupt = previous != null && frames >= 1f;
        if (interrupt)
        {
            // The current clip becomes the outgoing motion of the new blend. If
            // a blend was still running, its outgoing motion is kept as the
            // overlap the outgoing pose is blended from.
            if (_blendDuration[bone] > 0f && _blendFrom[bone] is { } carried)
            {
                _nestedFrom[bone] = carried;
                _nestedElapsed[bone] = _blendElapsed[bone];
                _nestedDuration[bone] = _blendDuration[bone];
            }
            else
            {
                ClearNested(bone);
            }

            _blendFrom[bone] = previous;
            _blendElapsed[bone] = 0f;
            _blendDuration[bone] = frames;
        }
        else
        {
            _blendFrom[bone] = null;
            _blendElapsed[bone] = 0f;
            _blendDuration[bone] = 0f;
            ClearNested(bone);
        }

        _own[bone] = clip;
        // Marks this bone's clip as the one its descendants inherit.
        _propagate[bone] = true;
        return clip;
    }

    /// <summary>
    /// Stops whatever this bone plays. The bone goes back to the motion it
    /// inherits from its ancestors until a motion of its own is played.
    /// </summary>
    public void Stop(int bone)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bone);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(bone, _own.Length);
        _own[bone] = null;
        _propagate[bone] = false;
        _blendFrom[bone] = null;
        _blendElapsed[bone] = 0f;
        _blendDuration[bone] = 0f;
        ClearNested(bone);
    }

    private void ClearNested(int bone)
    {
        _nestedFrom[bone] = null;
        _nestedElapsed[bone] = 0f;
        _nestedDuration[bone] = 0f;
    }

    /// <summary>
    /// The root movement of the blend's outgoing motion, itself blended from the
    /// older overlapping motion while that overlap is still in progress.
    /// </summary>
    private Vector3f OutgoingRoot(BoneClip from)
    {
        // Only bone 0 carries root motion, so only its nested blend state is read here.
        BoneClip? overlap = _nestedFrom[0];
        if (overlap is null || _nestedDuration[0] <= 0f)
        {
            return from.SampleRoot();
        }

        return Vector3f.Lerp(overlap.SampleRoot(), from.SampleRoot(), _nestedElapsed[0] / _nestedDuration[0]);
    }

    /// <summary>
    /// The clip a bone plays itself, or null when it has none.
    /// </summary>
    public BoneClip? SourceOf(int bone)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bone);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(bone, _own.Length);
        return _own[bone];
    }

    /// <summary>
    /// The motion that actually drives a bone's pose now: its own motion when it
    /// has started one, otherwise the one it inherits from its ancestors.
    /// SourceOf reports only the bone's own motion.
    /// </summary>
    public BoneClip? EffectiveSourceOf(int bone)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bone);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(bone, _own.Length);
        Resolve();
        return _resolved[bone];
    }

    /// <summary>
    /// The root position as the current blend gives it: the root bone's own
    /// motion, or while a blend on the root is in progress, the outgoing
    /// motion's root interpolated toward it by the blend's progress. None when
    /// the root bone plays nothing.
    /// </summary>
    public Vector3f SampleRootMotion()
    {
        BoneClip? from = _own[0];
        if (from is null)
        {
            return default;
        }

        Vector3f current = from.SampleRoot();
        BoneClip? old;
        if (_blendDuration[0] <= 0f || (old = _blendFrom[0]) is null)
        {
            return current;
        }

        // The weight runs from 0 at the start of the blend toward 1. For example, 5 elapsed of 15
        // gives one third of the way to the new motion.
        float weight = _blendElapsed[0] / _blendDuration[0];
        Vector3f start = OutgoingRoot(old);
        return new Vector3f(
            start.X + ((current.X - start.X) * weight),
            start.Y + ((current.Y - start.Y) * weight),
            start.Z + ((current.Z - start.Z) * weight));
    }

    /// <summary>
    /// The root movement the root bone's own clip made in the last Tick, without
    /// any blending.
    /// </summary>
    public Vector3f RootMotionDelta() => _own[0]?.RootDelta ?? default;

    /// <summary>
    /// The root motion delta for the last Tick under the current blend window.
    /// </summary>
    public Vector3f BlendedRootMotionDelta() => _blendedRootDelta;

    /// <summary>
    /// The root position for the last Tick under the current blend window.
    /// </summary>
    public Vector3f BlendedRootPosition() => _blendedRootPosition ?? SampleRootMotion();

    /// <summary>
    /// Advances every clip once, along with the motions being blended out and
    /// their blend timers. Blends that reach their length finish.
    /// </summary>
    public void Tick()
    {
        ChangedThisTick = false;
        // The root's blend state before this tick advances it, used for the
        // blended root motion.
        float progress = _blendDuration.Length == 0 || _blendDuration[0] <= 0f
            ? 1f
            : _blendElapsed[0] / _blendDuration[0];
        BoneClip? from = _blendFrom.Length == 0 ? null : _blendFrom[0];
        BoneClip? overlap = _nestedFrom.Length == 0 || _nestedDuration[0] <= 0f ? null : _nestedFrom[0];
        float nestedProgress = overlap is null ? 1f : _nestedElapsed[0] / _nestedDuration[0];
        for (int bone = 0; bone < _own.Length; bone++)
        {
            var clip = _own[bone];
            if (clip is not null)
            {
                float before = clip.Time;
                clip.Tick();
                // Only a moving play head counts as a change, so a frozen or clamped clip leaves
                // the flag as it was.
                ChangedThisTick |= before != clip.Time;
            }

            // Bones with no blend in progress have no outgoing clip or timers to advance.
            if (_blendDuration[bone] <= 0f)
            {
                continue;
            }

            // The outgoing motion keeps playing during the blend, so the pose being faded out
            // stays alive.
            _blendFrom[bone]?.Tick();
            _blendElapsed[bone] += 1f;
            ChangedThisTick = true;
            if (_nestedDuration[bone] > 0f)
            {
                _nestedFrom[bone]?.Tick();
                _nestedElapsed[bone] += 1f;
                // The nested overlap can finish before the outer blend. From then on, the outgoing
                // motion is used on its own.
                if (_nestedElapsed[bone] >= _nestedDuration[bone])
                {
                    ClearNested(bone);
                }
            }

            // When the outer blend finishes, the overlap is discarded with it, even if the overlap
            // had not finished.
            if (_blendElapsed[bone] >= _blendDuration[bone])
            {
                _blendFrom[bone] = null;
                _blendElapsed[bone] = 0f;
                _blendDuration[bone] = 0f;
                ClearNested(bone);
            }
        }

        // Both root values are read after the clips ticked, so they describe where this tick
        // ended.
        Vector3f rootDelta = _own.Length == 0 ? default : _own[0]?.RootDelta ?? default;
        Vector3f rootPosition = _own.Length == 0 ? default : _own[0]?.SampleRoot() ?? default;
        if (progress >= 1f || from is null)
        {
            _blendedRootDelta = rootDelta;
            _blendedRootPosition = rootPosition;
            return;
        }

        // The outgoing motion, itself blended from the overlap while one is in
        // progress.
        Vector3f fromDelta = overlap is null ? from.RootDelta : Vector3f.Lerp(overlap.RootDelta, from.RootDelta, nestedProgress);
        Vector3f fromPosition = overlap is null ? from.SampleRoot() : Vector3f.Lerp(overlap.SampleRoot(), from.SampleRoot(), nestedProgress);
        // progress is the weight from before this tick. It reaches 1 only through the early return
        // above.
        _blendedRootDelta = Vector3f.Lerp(fromDelta, rootDelta, progress);
        _blendedRootPosition = Vector3f.Lerp(fromPosition, rootPosition, progress);
    }

    /// <summary>
    /// Rebuilds the hierarchy from the current poses. Each bone carries its own
    /// motion, or the one it inherits, and while a transition is still in
    /// progress that motion is blended from the one the bone was already
    /// playing. A bone's bend, when set, is applied on top.
    /// </summary>
    /// <remarks>
    /// Parents come before their children in the skeleton, so one pass carries
    /// a motion from the root to the tip.
    /// </remarks>
    public BonePose Pose(Matrix3f? rootRotation = null, Vector3f rootPosition = default)
    {
        Resolve();
        for (int bone = 0; bone < _locals.Length; bone++)
        {
            var clip = _resolved[bone];
            // Bones beyond the animation's bone count stay at the identity rotation.
            Quaternion32 rotation = clip is null || bone >= clip.Animation.BoneCount
                ? new Quaternion32(0, 0, 0, 1)
                : clip.SampleRotation(bone);
            var from = _blendFromResolved[bone];
            float weight = _blendWeightResolved[bone];
            // A weight of 1 means the blend is done, so the outgoing motion is not sampled.
            if (from is not null && weight < 1f && bone < from.Animation.BoneCount)
            {
                Quaternion32 was = from.SampleRotation(bone);
                var nested = _nestedFromResolved[bone];
                if (nested is not null && bone < nested.Animation.BoneCount)
                {
                    // The overlap is first faded into the outgoing pose. The result is then faded
                    // into the new motion.
                    was = BoneRotationSampler.Slerp(nested.SampleRotation(bone), was, _nestedWeightResolved[bone]);
                }

                rotation = BoneRotationSampler.Slerp(was, rotation, weight);
            }

            // The bend multiplies on the right, so it is taken in the bone's own frame.
            _locals[bone] = _bends?[bone] is { } turn ? rotation * turn : rotation;
        }

        return BonePose.Evaluate(_set.Skeleton, _locals, rootPosition, rootRotation);
    }

    /// <summary>
    /// The pose the bones would take after the next Tick, without ticking
    /// anything: every clip and blend timer is stepped ahead, the pose is
    /// built, and everything is put back.
    /// </summary>
    public BonePose PoseAhead(Matrix3f? rootRotation = null)
    {
        List<(BoneClip clip, float time)> touched = [];
        // Blend timers are copied so they can be restored exactly after the preview.
        float[] elapsed = (float[])_blendElapsed.Clone();
        void Step(BoneClip? clip)
        {
            // One clip can appear in several slots or on several bones. It is stepped, and its
            // time saved, only once, so restoring puts back its true original time.
            if (clip is null || touched.Exists(saved => ReferenceEquals(saved.clip, clip)))
            {
                return;
            }

            touched.Add((clip, clip.Time));
            clip.SetTime(clip.TimeAfterTick());
        }

        for (int bone = 0; bone < _own.Length; bone++)
        {
            Step(_own[bone]);
            Step(_blendFrom[bone]);
            Step(_nestedFrom[bone]);
            if (_blendDuration[bone] > 0f)
            {
                // Elapsed time is clamped at the blend's length, so a weight above 1 is never
                // previewed.
                _blendElapsed[bone] = Math.Min(_blendElapsed[bone] + 1f, _blendDuration[bone]);
            }
        }

        // Clip times and timers are restored even if posing throws.
        try
        {
            return Pose(rootRotation: rootRotation);
        }
        finally
        {
            foreach ((BoneClip clip, float time) in touched)
            {
                clip.SetTime(time);
            }

            Array.Copy(elapsed, _blendElapsed, elapsed.Length);
        }
    }

    private void Resolve()
    {
        ReadOnlySpan<int> parents = _set.Skeleton.Parents;
        for (int bone = 0; bone < _resolved.Length; bone++)
        {
            int parent = parents[bone];
            // A root inherits nothing. Weights of 1 mean "no blend".
            if (parent == -1)
            {
                _inherited[bone] = null;
                _blendFromInherited[bone] = null;
                _blendWeightInherited[bone] = 1f;
                _nestedFromInherited[bone] = null;
                _nestedWeightInherited[bone] = 1f;
            }
            else if (_propagate[parent])
            {
                // A propagating parent hands down what it actually shows, including its own blend.
                _inherited[bone] = _resolved[parent];
                _blendFromInherited[bone] = _blendFromResolved[parent];
                _blendWeightInherited[bone] = _blendWeightResolved[parent];
                _nestedFromInherited[bone] = _nestedFromResolved[parent];
                _nestedWeightInherited[bone] = _nestedWeightResolved[parent];
            }
            else
            {
                // A parent that does not propagate is passed through. Its child inherits whatever
                // reached that parent from above.
                _inherited[bone] = _inherited[parent];
                _blendFromInherited[bone] = _blendFromInherited[parent];
                _blendWeightInherited[bone] = _blendWeightInherited[parent];
                _nestedFromInherited[bone] = _nestedFromInherited[parent];
                _nestedWeightInherited[bone] = _nestedWeightInherited[parent];
            }

            // A bone's own clip overrides anything it inherits, together with that clip's blend
            // state.
            if (_own[bone] is { } own)
            {
                _resolved[bone] = own;
                bool blending = _blendDuration[bone] > 0f;
                _blendFromResolved[bone] = blending ? _blendFrom[bone] : null;
                _blendWeightResolved[bone] = blending ? _blendElapsed[bone] / _blendDuration[bone] : 1f;
                bool nestedBlend = blending && _nestedDuration[bone] > 0f;
                _nestedFromResolved[bone] = nestedBlend ? _nestedFrom[bone] : null;
                _nestedWeightResolved[bone] = nestedBlend ? _nestedElapsed[bone] / _nestedDuration[bone] : 1f;
            }
            else
            {
                _resolved[bone] = _inherited[bone];
                _blendFromResolved[bone] = _blendFromInherited[bone];
                _blendWeightResolved[bone] = _blendWeightInherited[bone];
                _nestedFromResolved[bone] = _nestedFromInherited[bone];
                _nestedWeightResolved[bone] = _nestedWeightInherited[bone];
            }
        }
    }
}
