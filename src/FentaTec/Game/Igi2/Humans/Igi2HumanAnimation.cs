/*
 * Drives a human's skeleton from two animation layers: a whole-body layer that cross-fades between
 * two controllers, and an upper-body layer with its own pair of controllers, laid over the
 * whole-body result by a root blend. Play calls resolve a state number to a clip through the
 * state-to-clip table and the weapon's clip list, falling back to the library when the weapon list
 * is null. They then start the clip on the idle controller of a pair and blend from the playing
 * one. AutoStep advances the blends and controllers each frame, and Pose writes the root blend
 * into a bone buffer.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game.Igi2.Animation;

namespace FentaTec.Game.Igi2.Humans;

/// <summary>
/// The human's animation half - the controllers, the blends and the clip state.
/// </summary>
/// <remarks>
/// There are two whole-body controllers so that starting a new animation does
/// not cut the old one dead; the blend runs between them. Likewise for the two
/// upper body ones.
/// </remarks>
public sealed class Igi2HumanAnimation : IIgi2HumanAnimation
{
    /// <summary>
    /// The number of blend ticks in one second of blend time.
    /// </summary>
    public const float BlendTicksPerSecond = 4800f;

    /// <summary>
    /// Looked up in the library whenever the weapon clip list is null.
    /// </summary>
    public const string UnarmedClip = "stand";

    /// <summary>
    /// The state recorded when a named clip matches no state.
    /// </summary>
    public const int NamedStateFallback = 2;

    // The controllers the pose is built on.
    private readonly Igi2AnimController _first = new() { Flags = Igi2AnimControllerBits.AutoStep | Igi2AnimControllerBits.NoClip };
    /// <summary>
    /// The main pair is _first and _second, and Main starts as _second, so the first SetAnimation
    /// plays on _first and fades out _second.
    /// </summary>
    private readonly Igi2AnimController _second = new() { Flags = Igi2AnimControllerBits.NoClip };
    /// <summary>
    /// The upper-body pair; SetBranches gives both of them the lower-body mask.
    /// </summary>
    private readonly Igi2AnimController _third = new() { Flags = Igi2AnimControllerBits.AutoStep | Igi2AnimControllerBits.NoClip };
    private readonly Igi2AnimController _fourth = new() { Flags = Igi2AnimControllerBits.AutoStep | Igi2AnimControllerBits.NoClip };

    // The blends the pose is posed from.
    private readonly Igi2AnimBlend _mainBlend = new() { DropsOldSource = true };
    /// <summary>
    /// Blends between the two upper-body controllers; _upperBlend is the root that mixes this blend
    /// over _mainBlend, and it is the only node Pose interpolates.
    /// </summary>
    private readonly Igi2AnimBlend _upperSwapBlend = new() { DropsOldSource = true };
    private readonly Igi2AnimBlend _upperBlend = new();

    private readonly Igi2BoneHierarchy? _rig;
    private readonly Igi2AnimationLibrary? _library;
    private readonly IReadOnlyList<int> _stateAnimations;
    /// <summary>
    /// Called on every state lookup, so a weapon change is seen at once; a null list selects the
    /// unarmed path.
    /// </summary>
    private readonly Func<IReadOnlyList<Igi2AnimationClip>> _weaponClips;

    public Igi2HumanAnimation(Igi2AnimationLibrary? library, Igi2BoneHierarchy? rig, IReadOnlyList<int> stateAnimations, Func<IReadOnlyList<Igi2AnimationClip>> weaponClips)
    {
        _library = library;
        _rig = rig;
        _stateAnimations = stateAnimations ?? throw new ArgumentNullException(nameof(stateAnimations));
        _weaponClips = weaponClips ?? throw new ArgumentNullException(nameof(weaponClips));

        Main = _second;

        _mainBlend.Create(_first, _second);
        _upperSwapBlend.Create(_third, _fourth);
        // The root's sources are the upper-body swap blend and the main blend, so both layers feed
        // one interpolation.
        _upperBlend.Create(_upperSwapBlend, _mainBlend);
    }

    /// <summary>
    /// Marks the centre and lower-body branches of the rig from the bone names.
    /// </summary>
    public void SetBranches(IReadOnlyList<string> boneNames)
    {
        ArgumentNullException.ThrowIfNull(boneNames);
        // Without a rig the masks stay unset, and Pose does nothing either.
        if (_rig is null)
        {
            return;
        }

        // The branch found from "center" becomes the mask of the main and root blends, and the
        // "lower body" branch becomes the mask of the upper-body pair and its blend.
        var upper = Igi2BoneBranches.Mark(_rig, Igi2BoneBranches.IndexOf(boneNames, "center"), true);
        var lower = Igi2BoneBranches.Mark(_rig, Igi2BoneBranches.IndexOf(boneNames, "lower body"), true);

        _mainBlend.Mask = upper;
        _upperBlend.Mask = upper;
        _upperSwapBlend.Mask = lower;
        _third.Mask = lower;
        _fourth.Mask = lower;
    }

    public void Pose(Igi2BoneBuffer bones, IIgi2BoneCallbacks callbacks)
    {
        ArgumentNullException.ThrowIfNull(bones);
        if (_rig is null)
        {
            return;
        }

        _upperBlend.Interpolate(bones, _upperBlend.Mask);
        Igi2BoneMath.UpdateHierarchy(_rig, bones, callbacks);
    }

    /// <summary>The clip and time a weapon- or glove-attach point follows.</summary>
    /// <remarks>
    /// While the upper body plays a clip, its clip and time are used.
    /// </remarks>
    public (Igi2AnimationClip? Clip, int Time) AttachSource
    {
        get
        {
            // Falls back to Main when no upper body is set or it has no clip.
            var upper = UpperBody;
            if (upper?.Clip is { } clip)
            {
                return (clip, upper.Time);
            }

            return (Main.Clip, Main.Time);
        }
    }

    public Igi2AnimController Main { get; private set; }

    public Igi2AnimController? UpperBody { get; private set; }

    public int UpperBodyBlendTicks { get; private set; }

    public int BlendTicks { get; private set; }

    public IIgi2AnimTriggerTarget? TriggerTarget
    {
        set
        {
            // Every controller delivers to the character whether it is the one
            // being blended in or out.
            _first.Target = value;
            _second.Target = value;
            _third.Target = value;
            _fourth.Target = value;
        }
    }

    public Igi2BoneHierarchy? Rig => _rig;

    /// <summary>
    /// Stays -1 until a play call records a state.
    /// </summary>
    public int LastState { get; private set; } = -1;

    /// <summary>The upper-body state played last.</summary>
    public int LastUpperBodyState { get; set; } = -1;

    public int MainTime => Main.Time;

    public int MainTotalTime => Main.Clip?.TotalTime ?? 0;

    public int MainTimeStep
    {
        get => Main.TimeStep;
        // This reaches only the controller that is Main now; the next play call moves Main to the
        // other controller, whose step is separate.
        set => Main.TimeStep = value;
    }

    public bool MainEnded => Main.IsEnded;

    public void LoopMain() => Main.Flags |= Igi2AnimControllerBits.Loop;

    /// <summary>
    /// The clear is applied before the raise, so a bit given in both ends up set.
    /// </summary>
    public void SetMainFlags(Igi2AnimControllerBits raise, Igi2AnimControllerBits clear) => Main.Flags = (Main.Flags & ~clear) | raise;

    public void StepMain() => Main.Step(Main.Time + Main.TimeStep);

    public void PlayClip(Igi2AnimationClip clip, int time, float blendSeconds, int state)
    {
        SetAnimation(clip, time, blendSeconds);
        LastState = state;
    }

    public void PlayNamed(string name, int time, float blendSeconds)
    {
        // The state defaults to NamedStateFallback. When a clip is found, its name is looked up in
        // the weapon clips, and the first state mapped to that clip index is recorded.
        var clip = _rig is null ? null : _library?.Find(_rig, name);
        SetAnimation(clip, time, blendSeconds);

        LastState = NamedStateFallback;
        if (clip is null)
        {
            return;
        }

        var clips = _weaponClips();
        if (clips is null)
        {
            return;
        }

        var index = 0;
        // The search covers at most the first 239 entries. An unmatched name leaves index 0, so
        // the first state mapped to clip 0 is taken.
        for (var weaponState = 0; weaponState < clips.Count && weaponState < 239; weaponState++)
        {
            if (clips[weaponState] is { } named && string.Equals(named.Name, clip.Name, StringComparison.Ordinal))
            {
                index = weaponState;
                break;
            }
        }

        for (var state = 0; state < _stateAnimations.Count; state++)
        {
            if (_stateAnimations[state] == index)
            {
                LastState = state;
                return;
            }
        }
    }

    public void PlayUpperBodyNamed(string name, int time, float blendSeconds)
    {
        SetUpperBody(_rig is null ? null : _library?.Find(_rig, name), time, blendSeconds);
    }

    public bool HasUpperBodyClipForState(int state)
    {
        // A negative or out-of-range state reads as clip index 0, because the uint cast turns
        // negatives into large values. A null entry, or one named "stand_lowerbody", counts as no
        // upper-body clip.
        var index = (uint)state < (uint)_stateAnimations.Count ? _stateAnimations[state] : 0;
        var clips = _weaponClips();
        return clips is not null && (uint)index < (uint)clips.Count && clips[index] is { Name: not "stand_lowerbody" };
    }

    public bool UpperBodyEnded => UpperBody?.IsEnded == true;

    /// <summary>
    /// Null means no upper body is set; 0 means one is set but has no clip.
    /// </summary>
    public int? UpperBodyTotalTime => UpperBody is { } upper ? upper.Clip?.TotalTime ?? 0 : null;

    public bool IsBlendFinished => _mainBlend.IsFinished && _upperSwapBlend.IsFinished && _upperBlend.IsFinished;

    public int UpperBodyTimeStep
    {
        get => UpperBody?.TimeStep ?? 0;
        set
        {
            if (UpperBody is { } upper)
            {
                upper.TimeStep = value;
            }
        }
    }

    public void ClearUpperBody(float blendSeconds)
    {
        if (UpperBody is not null)
        {
            UpperBodyBlendTicks = BlendTicksFor(blendSeconds);
            // Fades the root back toward the main blend; the upper controllers keep their clips.
            _upperBlend.Blend(UpperBodyBlendTicks, _mainBlend, _upperSwapBlend);
            UpperBody = null;
        }
    }

    public void SetUpperBody(Igi2AnimationClip? clip, int time, float blendSeconds)
    {
        // With an upper body already playing, the new clip goes on the idle controller of the
        // pair, and the swap blend fades from the playing one. The playing controller's triggers
        // are suppressed while it fades out.
        if (UpperBody is { } shared && (ReferenceEquals(shared, _third) || ReferenceEquals(shared, _fourth)))
        {
            // A clip change while the upper body plays swaps to the other
            // controller and blends from the one that was playing.
            var current = shared;
            var other = ReferenceEquals(current, _third) ? _fourth : _third;

            current.Flags |= Igi2AnimControllerBits.SuppressTriggers;

            other.SetAnimationAndTime(clip, time);
            UpperBody = other;
            UpperBodyBlendTicks = BlendTicksFor(blendSeconds);
            _upperSwapBlend.Blend(UpperBodyBlendTicks, other, current);
        }
        else
        {
            _third.SetAnimationAndTime(clip, time);
            UpperBody = _third;
            UpperBodyBlendTicks = BlendTicksFor(blendSeconds);

            // A zero-tick blend snaps the swap blend fully onto _third, so only the root blend
            // fades the upper body in.
            _upperSwapBlend.Blend(0, _third, _fourth);
            _upperBlend.Blend(UpperBodyBlendTicks, _upperSwapBlend, _mainBlend);
        }

        // When the upper body plays the same clip object as Main, its triggers are suppressed so
        // that clip's triggers come only from Main; otherwise suppression is lifted.
        UpperBody.Flags = ReferenceEquals(Main.Clip, clip)
            ? UpperBody.Flags | Igi2AnimControllerBits.SuppressTriggers
            : UpperBody.Flags & ~Igi2AnimControllerBits.SuppressTriggers;
    }

    public void PlayUpperBodyState(int state, int time, float blendSeconds)
    {
        var index = (uint)state < (uint)_stateAnimations.Count ? _stateAnimations[state] : 0;
        var clips = _weaponClips();
        if (clips is not null)
        {
            var clip = (uint)index < (uint)clips.Count ? clips[index] : null;
            // Clip indices 233 and 235 start at TotalTime minus time and step -160. For a clip of
            // 4800 with time 0, playback starts at 4800 and counts down.
            if (index == 233 || index == 235)
            {
                // These states play backwards from the end of the clip.
                SetUpperBody(clip, (clip?.TotalTime ?? 0) - time, blendSeconds);
                UpperBodyTimeStep = -160;
                LastUpperBodyState = state;
                return;
            }

            SetUpperBody(clip, time, blendSeconds);
        }
        else
        {
            // With no weapon clips, the library's unarmed clip plays instead.
            SetUpperBody(_rig is null ? null : _library?.Find(_rig, UnarmedClip), time, blendSeconds);
        }

        LastUpperBodyState = state;
    }

    public void AutoStep()
    {
        // Each blend runs before the controllers it mixes step, and the upper-body tree is handled
        // before the main pair.
        _upperBlend.Run();
        _upperSwapBlend.Run();
        _third.AutoStep();
        _fourth.AutoStep();
        _mainBlend.Run();
        _first.AutoStep();
        _second.AutoStep();
    }

    public int StateTotalTime(int state)
    {
        var index = (uint)state < (uint)_stateAnimations.Count ? _stateAnimations[state] : 0;
        var clips = _weaponClips();

        // Unlike PlayState, this has no unarmed fallback: a null list, an out-of-range index or a
        // null entry gives 0.
        if (clips is null || (uint)index >= (uint)clips.Count)
        {
            return 0;
        }

        return clips[index]?.TotalTime ?? 0;
    }

    public void PlayState(int state, int time, float blendSeconds)
    {
        var index = (uint)state < (uint)_stateAnimations.Count ? _stateAnimations[state] : 0;
        var clips = _weaponClips();

        if (clips is not null)
        {
            var clip = (uint)index < (uint)clips.Count ? clips[index] : null;

            // These states play backwards from the end of the clip.
            if (index == 233 || index == 235)
            {
                // The same reversed start as in PlayUpperBodyState, set on the new Main.
                SetAnimation(clip, (clip?.TotalTime ?? 0) - time, blendSeconds);
                Main.TimeStep = -160;
                LastState = state;
                return;
            }

            SetAnimation(clip, time, blendSeconds);
        }
        else
        {
            SetAnimation(_rig is null ? null : _library?.Find(_rig, UnarmedClip), time, blendSeconds);
        }

        LastState = state;
    }

    public void PlayStateAtEnd(int state, float blendSeconds)
    {
        var index = (uint)state < (uint)_stateAnimations.Count ? _stateAnimations[state] : 0;
        var clips = _weaponClips();
        var clip = clips is not null
            ? ((uint)index < (uint)clips.Count ? clips[index] : null)
            : (_rig is null ? null : _library?.Find(_rig, UnarmedClip));
        // Starts at the clip's last frame; a null clip starts at 0.
        SetAnimation(clip, clip?.TotalTime ?? 0, blendSeconds);
        LastState = state;
    }

    public Igi2AnimationClip? FindClip(string name) => _rig is null ? null : _library?.Find(_rig, name);

    public void SetClip(Igi2AnimationClip? clip, int time, float blendSeconds) => SetAnimation(clip, time, blendSeconds);

    private void SetAnimation(Igi2AnimationClip? clip, int time, float blendSeconds)
    {
        // The controller that is not Main takes the new clip.
        var moving = ReferenceEquals(Main, _first) ? _second : _first;

        // The outgoing Main keeps stepping itself while it fades, but its triggers stop.
        Main.Flags |= Igi2AnimControllerBits.AutoStep | Igi2AnimControllerBits.SuppressTriggers;
        moving.Flags &= ~Igi2AnimControllerBits.SuppressTriggers;

        moving.SetAnimationAndTime(clip, time);

        // For blendSeconds 0.25 this is 0.25 × 4800 = 1200 ticks. Main swaps only after the blend
        // is started from the old one, and then NoClip is cleared on the new Main.
        BlendTicks = BlendTicksFor(blendSeconds);
        _mainBlend.Blend(BlendTicks, moving, Main);
        Main = moving;
        Main.Flags &= ~Igi2AnimControllerBits.NoClip;
    }

    /// <summary>Converts a blend length in seconds to blend ticks.</summary>
    private static int BlendTicksFor(float blendSeconds) => X87Single.ToInt32((X87Single)blendSeconds * (X87Single)BlendTicksPerSecond);
}
