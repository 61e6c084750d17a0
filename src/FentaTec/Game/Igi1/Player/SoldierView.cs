using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Player;
using FentaTec.Game.Saves;
namespace FentaTec.Game.Igi1.Player;
/// <summary>
/// Local human soldier state over an independent bone pose. A dead body keeps its death clip.
/// </summary>
public sealed class SoldierView : IExchangedState, ISavedState
{
    /// <summary>
    /// About 0.96 radians. The hips turn no further than this, and the spine takes the rest.
    /// </summary>
    private const float MaximumLookPitchRadians = 0.95993114f;
    private const int HipsBone = 1;
    private const int SpineBone = 4;
    private const int LadderBoundaryEvent = 8;
    BoneObject _bones;
    BonePose? _pose;
    BonePose? _unrotatedPose;
    /// <summary>The animation on the upper body layer, or minus one.</summary>
    public int UpperBodyAnimation { get; private set; } = -1;
    public SoldierView(HumanSoldierTask soldier, BoneAnimationSet set)
    {
        ArgumentNullException.ThrowIfNull(soldier);
        ArgumentNullException.ThrowIfNull(set);
        // A clip set for another skeleton is refused outright rather than posing the wrong bones.
        if (set.Skeleton.Id != soldier.BoneHierarchy)
            throw new ArgumentException(
                $"'{soldier.Name}' declares skeleton {soldier.BoneHierarchy}, but this set is skeleton {set.Skeleton.Id}.",
                nameof(set));
        Soldier = soldier;
        _bones = new BoneObject(set);
        // The declared stand clip when the set has it, else the class's fallback.
        var declared = soldier.StandAnimation;
        // A negative declared clip counts as not found and is never looked up.
        DeclaredStandAnimationFound = declared >= 0 && set.TryGet(declared, out _);
        StandAnimation = declared >= 0 && DeclaredStandAnimationFound ? declared : soldier.Class.FallbackStandAnimation;
        CurrentAnimation = StandAnimation;
        // Layer 0 carries the state clip and layer 1 the upper-body clip.
        _bones.Play(0, StandAnimation, true, false, 0f);
        Position = soldier.Position;
        Orientation = Matrix3f.FromEngineEulerAngles(0, 0, soldier.Gamma);
    }
    /// <summary>The body this view renders, for its position and health.</summary>
    public HumanSoldierTask Soldier { get; }
    /// <summary>Health and death, which outlives a respawn of the body.</summary>
    public HumanHealth Health { get; internal set; }
    /// <summary>Its pressure rate and strike-to-kill, from its weapon's class.</summary>
    public AiCombatParameters Combat { get; internal set; }
    /// <summary>Size of its detector marker, metres across.</summary>
    public float DetectorMarkerScaleMetres { get; internal set; }
    /// <summary>
    /// The body a gone soldier left behind, recorded at removal.
    /// </summary>
    internal (SoldierAgent Agent, SoldierModelGroup Group)? GoneBody { get; set; }
    public BoneObject Bones => _bones;
    /// <summary>The declared or fallback standing animation.</summary>
    public int StandAnimation { get; }
    public bool DeclaredStandAnimationFound { get; }
    /// <summary>Draw position.</summary>
    public Vector3d Position { get; private set; }
    public Matrix3f Orientation { get; private set; }
    /// <summary>Moves the body to the task's position and heading.</summary>
    public void PlaceAt(Vector3d position, Matrix3f orientation)
    {
        Position = position;
        if (Orientation != orientation)
        {
            Orientation = orientation;
            // The cached pose depends on the orientation but not the position, so a move alone
            // keeps the cache.
            _pose = null;
        }
    }
    /// <summary>Walking or standing, carrying the gait's phase across a change of clip.</summary>
    public bool SetMoving(bool walking, int walkAnimation, bool keepPhase = false)
    {
        var wanted = walking ? walkAnimation : StandAnimation;
        // The two gaits' clips are different lengths, so switching one for the other at the same
        // elapsed time puts the feet mid-way through different parts of the stride. The fraction
        // of the cycle is carried over instead and the incoming clip starts at that fraction.
        float? phase = keepPhase && wanted != CurrentAnimation
            && _bones.SourceOf(0) is { Animation.Duration: > 0 } current
                ? current.Time / current.Animation.Duration
                : null;
        // Fails on a dead body or an unknown clip. The carried phase is then dropped.
        if (!PlayStateAnimation(wanted, true)) return false;
        // For example, a phase of 0.5 taken from a clip 1.0 long puts a clip 2.0 long at time 1.0.
        if (phase is float f && _bones.SourceOf(0) is { } incoming)
            incoming.SetTime(incoming.Animation.Duration * f);
        return true;
    }
    /// <summary>
    /// The whole body on one animation. Locomotion and idling.
    /// A clip already playing at the same loop is left alone, since a tick calls this
    /// every time.
    /// </summary>
    public bool PlayStateAnimation(int animation, bool loops)
    {
        if (IsDead) return false;
        // A tick calls this every time, so the same clip with the same looping is left playing and
        // keeps its time.
        if (animation == CurrentAnimation && _bones.SourceOf(0) is { } current && current.Loops == loops)
            return true;
        // An unknown clip leaves the current one playing and the cache intact.
        if (!_bones.Set.TryGet(animation, out _)) return false;
        CurrentAnimation = animation;
        _bones.Play(0, animation, loops, false, 0f);
        _pose = null;
        _unrotatedPose = null;
        return true;
    }
    /// <summary>
    /// An upper-body animation over the state clip. A false return means there was nothing
    /// to play.
    /// </summary>
    public bool PlayUpperBodyAnimation(int animation, bool loops, float blendSeconds = 0) =>
        PlayUpperBodyAnimation(animation, loops, blendSeconds, false);
    public bool PlayUpperBodyAnimation(int animation, bool loops, float blendSeconds,
        bool restart)
    {
        if (IsDead || animation < 0 || !_bones.Set.TryGet(animation, out _)) return false;
        // Already on this clip with the same looping is left alone unless a restart is asked for.
        if (!restart && animation == UpperBodyAnimation
            && _bones.SourceOf(1) is { } current && current.Loops == loops)
            return true;
        UpperBodyAnimation = animation;
        _bones.Play(1, animation, loops, false, blendSeconds);
        _pose = null;
        _unrotatedPose = null;
        return true;
    }
    /// <summary>Takes the animation off the upper body layer.</summary>
    public void StopUpperBodyAnimation()
    {
        // Calling this with nothing on the layer does nothing and keeps the cached pose.
        if (UpperBodyAnimation < 0) return;
        UpperBodyAnimation = -1;
        _bones.Stop(1);
        _pose = null;
        _unrotatedPose = null;
    }
    /// <summary>
    /// Leaves the body on its state clip alone: the upper-body animation is stopped and the
    /// look pitch returned to zero.
    /// </summary>
    public void ReleaseUpperBody()
    {
        StopUpperBodyAnimation();
        LookAlong(0);
    }
    /// <summary>Sets the pitch the body looks along, turning its upper body.</summary>
    public void LookAlong(float pitchRadians)
    {
        // An unchanged pitch keeps both cached poses.
        if (pitchRadians == LookPitch) return;
        LookPitch = pitchRadians;
        _pose = null;
        _unrotatedPose = null;
    }
    /// <summary>Radians.</summary>
    public float LookPitch { get; private set; }
    BonePose Looked(BonePose pose, Matrix3f? root)
    {
        if (LookPitch == 0) return pose;
        // The first column of the body's orientation, or plain X for the unrotated pose.
        var up = root is { } o ? new Vector3f(o.M11, o.M21, o.M31) : new Vector3f(1, 0, 0);
        // The hips take the pitch up to its limit, the spine the rest.
        var clipped = Math.Clamp(LookPitch, -MaximumLookPitchRadians, MaximumLookPitchRadians);
        // For example, a pitch of 1.2 turns the hips by 0.96 and the spine by 0.24.
        return pose.TurnSubtree(HipsBone, up, clipped)
            .TurnSubtree(SpineBone, up, LookPitch - clipped);
    }
    /// <summary>
    /// Starts a ladder clip on the body. Returns false on an unreadable clip.
    /// </summary>
    public bool StartLadderAnimation(int animation, bool loops, bool backwards = false,
        bool paused = false)
    {
        if (IsDead || !_bones.Set.TryGet(animation, out _)) return false;
        // Ladder clips drive the whole body, so the upper-body clip and the pitch are dropped
        // first.
        ReleaseUpperBody();
        CurrentAnimation = animation;
        var playing = _bones.Play(0, animation, loops, backwards, 0f);
        if (playing is { })
        {
            playing.ArmStartEvents();
            // A paused clip waits at its start with a zero rate until a direction is set.
            if (paused) playing.Rate = 0;
        }
        _pose = null;
        _unrotatedPose = null;
        return true;
    }
    /// <summary>The active clip's read head, on whichever way it plays.</summary>
    public float LadderClipTime => _bones.SourceOf(0)?.Time ?? 0;
    /// <summary>Stops the active clip and parks its read head at the given time.</summary>
    public void HoldLadderClip(float time)
    {
        if (_bones.SourceOf(0) is not { } source) return;
        source.Rate = 0;
        source.SetTime(time);
        _pose = null;
        _unrotatedPose = null;
    }
    public void SetLadderPlaybackDirection(int direction)
    {
        // The rate is plus or minus 160, or zero when the direction is zero.
        if (_bones.SourceOf(0) is { } source) source.Rate = Math.Sign(direction) * 160f;
    }
    /// <summary>The boundary whose event crossed this tick, as a read head on the clip. Event 8
    /// only.</summary>
    public float? LadderBoundaryTime =>
        _bones.SourceOf(0) is { } source
        && source.TryGetCrossedEvent(LadderBoundaryEvent, out var time)
            ? time : null;
    /// <summary>Whether an animation event fired this tick.</summary>
    public bool CrossedEvent(int eventId) => _bones.SourceOf(0)?.CrossedEvent(eventId) ?? false;
    /// <summary>0 at the start of a clip, 1 at its end, whichever way it plays: a handling
    /// clip is played backwards to go back, and a read head past its end never returns.</summary>
    public float ClipProgress =>
        _bones.SourceOf(0) is not { } source || source.Animation.Duration <= 0
            ? 1
            : (source.Rate is < 0 || (source.Rate == 0 && source.Backwards)
                ? 1 - Math.Clamp(source.Time / source.Animation.Duration, 0f, 1f)
                : Math.Clamp(source.Time / source.Animation.Duration, 0f, 1f));
    /// <summary>Whether the active clip reached its end during the advance that just ran.</summary>
    public bool ClipEndedThisTick => _bones.SourceOf(0)?.EndedThisTick ?? false;
    /// <summary>The active clip's root motion delta.</summary>
    public Vector3f RootMotion() => _bones.RootMotionDelta();
    public bool IsDead { get; private set; }
    /// <summary>What the body plays, so a save can put it back.</summary>
    public int CurrentAnimation { get; private set; }
    /// <summary>Advances one fixed update and invalidates the pose only on a change.</summary>
    public void Tick()
    {
        // The poses are rebuilt only when the advance changed something.
        _bones.Tick();
        if (_bones.ChangedThisTick)
        {
            _pose = null;
            _unrotatedPose = null;
        }
    }
    /// <summary>The root delta a tick's advance earned, still in the clip's own frame.
    ///  It is the caller that turns it about the body's heading.</summary>
    public Vector3f RootSample => _bones.SampleRootMotion();
    /// <summary>Ends a live body in a death clip.</summary>
    public void Kill(int deathAnimation)
    {
        // A second kill is ignored, so the death clip is not restarted.
        if (IsDead) return;
        ReleaseUpperBody();
        IsDead = true;
        // The task is marked as well, so the body and its view agree.
        Soldier.IsDead = true;
        // Without a readable death clip the body dies on whatever clip it was playing.
        if (deathAnimation >= 0 && _bones.Set.TryGet(deathAnimation, out _))
        {
            CurrentAnimation = deathAnimation;
            _bones.Play(0, deathAnimation, false, false, 0f);
            _pose = null;
            _unrotatedPose = null;
        }
    }
    /// <summary>Fresh bones on the standing clip, back at the task's position and heading.</summary>
    public void Respawn()
    {
        var set = _bones.Set;
        // New bones drop every layer and all playback state of the old ones.
        _bones = new BoneObject(set);
        _bones.Play(0, StandAnimation, true, false, 0f);
        IsDead = false;
        CurrentAnimation = StandAnimation;
        Position = Soldier.Position;
        Orientation = Matrix3f.FromEngineEulerAngles(0, 0, Soldier.Gamma);
        _pose = null;
        _unrotatedPose = null;
    }
    void IExchangedState.Exchange(StateExchange exchange)
    {
        // Read first on a load, so the pose is the saved one and not a respawn's.
        var position = exchange.Position(Position);
        var orientation = exchange.Frame(Orientation);
        var dead = exchange.Bool(IsDead);
        var animation = exchange.Int(CurrentAnimation);
        var clip = _bones.SourceOf(0);
        // Reads and writes go in the same order, so a save and a load stay aligned.
        var loops = exchange.Bool(clip?.Loops ?? true);
        var time = exchange.Real(clip?.Time ?? 0);
        // Writing a save ends here. Only a load goes on to apply the values.
        if (!exchange.IsReading) return;
        PlaceAt(position, orientation);
        // A body saved while dying is restored on the clip it was falling on.
        if (dead && !loops)
        {
            // A death clip that does not loop is played again, then set back to its saved time
            // below.
            Kill(animation);
        }
        else if (dead)
        {
            // PlayStateAnimation refuses a dead body, so the looping clip is set before Kill(-1)
            // marks the body dead without changing the clip.
            ReleaseUpperBody();
            PlayStateAnimation(animation, true);
            Kill(-1);
        }
        else
        {
            // The upper-body clips are never saved.
            ReleaseUpperBody();
            PlayStateAnimation(animation, loops);
        }
        // And the clip's phase, even when the clip is the same.
        if (CurrentAnimation == animation) _bones.SourceOf(0)?.SetTime(time);
        _pose = null;
        _unrotatedPose = null;
    }
    /// <summary>The pose turned by the body's orientation, cached until something changes.</summary>
    public BonePose Pose() =>
        _pose ??= Looked(_bones.Pose(Orientation), Orientation);
    /// <summary>
    /// The pose without the body's orientation, cached until something changes.
    /// </summary>
    public BonePose UnrotatedPose() =>
        _unrotatedPose ??= Looked(_bones.Pose(), null);
    /// <summary>The pose one step ahead, turned by the body's orientation.</summary>
    public BonePose PoseAhead() =>
        Looked(_bones.PoseAhead(Orientation), Orientation);
    public BonePose UnrotatedPoseAhead() => Looked(_bones.PoseAhead(), null);
    /// <summary>Death animations played as they are.</summary>
    public static IReadOnlyList<int> LiteralDeathAnimations { get; } = [24, 25];
}
