using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;

namespace FentaTec.Game.Player;

/// <summary>
/// One figure's current locomotion animation — the state the per-frame update reads to
/// decide where the body is and what the rendered pose is.
/// </summary>
/// <remarks>
/// The figure plays one locomotion track at a time, on the bone object's first slot.
/// </remarks>
public sealed class HumanLocomotionAnimator
{
    /// <summary>
    /// The length of one game tick in the player's tick domain.
    /// </summary>
    /// <remarks>
    /// The track rate is this constant times the caller's scale, as set by
    /// <see cref="SetSpeed"/>.
    /// </remarks>
    public const float TimePerTick = 160f;

    /// <summary>The animator's bound bone-transform object.</summary>
    private readonly BoneObject _bones;

    /// <summary>
    /// Whether the current track loops. Fixed at <see cref="Play"/> time from the
    /// state's binding.
    /// </summary>
    /// <remarks>
    /// A non-looped track that reaches its end stays at its end frame; the owner polls
    /// <see cref="HasFinished"/> to clear the state.
    /// </remarks>
    public bool Loops { get; private set; } = true;

    /// <summary>
    /// Create an animator over a set of bone animations.
    /// </summary>
    /// <exception cref="ArgumentNullException">The set is null.</exception>
    public HumanLocomotionAnimator(BoneAnimationSet set)
    {
        // Checked before the bone object is built, so a null set fails here rather than inside the
        // bone object.
        ArgumentNullException.ThrowIfNull(set);
        _bones = new BoneObject(set);
    }

    /// <summary>
    /// The locomotion state last entered.
    /// </summary>
    /// <remarks>
    /// Zero before the first <see cref="Enter"/> or <see cref="Play"/>.
    /// </remarks>
    public int State { get; private set; }

    /// <summary>
    /// The animation number the current track plays, or zero when there is none.
    /// </summary>
    public int AnimationId { get; private set; }

    /// <summary>
    /// The current track's playback time.
    /// </summary>
    /// <remarks>
    /// Zero when there is no playable locomotion source.
    /// </remarks>
    public float Time => Clip?.Time ?? 0f;

    /// <summary>
    /// Whether a track has been selected.
    /// </summary>
    /// <remarks>
    /// False before the first <see cref="Enter"/> or <see cref="Play"/>.
    /// </remarks>
    public bool HasStarted { get; private set; }

    /// <summary>
    /// The track's position as a fraction of its own duration.
    /// </summary>
    /// <remarks>
    /// Zero when there is no playable track or the track's duration is zero.
    /// </remarks>
    public float Phase
    {
        get
        {
            // The clip is read once so the time and the duration come from the same source.
            var clip = Clip;
            // A zero-length track would divide by zero, so it reports phase 0 instead.
            return clip is { Animation.Duration: > 0 } ? clip.Time / clip.Animation.Duration : 0f;
        }
    }

    /// <summary>
    /// The root bone's animated height.
    /// </summary>
    public float RootHeight => _bones.BlendedRootPosition().Z;

    /// <summary>
    /// Whether the current track resolves to an animation that exists.
    /// </summary>
    public bool HasClip => Clip is not null;

    /// <summary>The currently-playing locomotion clip, or null when there is none.</summary>
    private BoneClip? Clip => _bones.SourceOf(0);

    /// <summary>
    /// Select the track for a state without resetting playback.
    /// </summary>
    /// <remarks>
    /// If <paramref name="state"/> is the state already playing, this is a no-op — the
    /// track keeps its current time. A changed state goes through <see cref="Play"/> with
    /// a zero blend and phase preservation off, so the new track starts from its own
    /// start frame.
    /// </remarks>
    /// <param name="state">The locomotion state.</param>
    public void Enter(int state)
    {
        // All three conditions are needed: on a fresh animator State is already 0 before anything
        // plays, and a state with no track must still go through Play so the slot gets stopped.
        if (HasStarted && state == State && AnimationId != 0) return;
        Play(state, 0f, false);
    }

    /// <summary>
    /// Bind and restart the track for a state, blending toward it or preserving
    /// playback position.
    /// </summary>
    /// <remarks>
    /// Throws if <paramref name="state"/> is outside [0,49).
    /// </remarks>
    /// <param name="state">The locomotion state; must be in [0,49).</param>
    /// <param name="blendSeconds">
    /// The cross-blend length handed to the bone object, in seconds. Zero makes the
    /// switch instant.
    /// </param>
    /// <param name="keepPhase">
    /// Whether to resume the new track at the previous track's fractional
    /// position rather than at its start.
    /// </param>
    public void Play(int state, float blendSeconds, bool keepPhase)
    {
        // The phase is captured before the new track replaces the slot; afterwards it would read
        // the new track's position.
        float phase = Phase;
        State = state;
        HasStarted = true;
        var definition = HumanLocomotionStates.For(state);
        AnimationId = definition.AnimationId;
        // Only mode 1 loops; modes 0 and 2 both play once and then hold their end frame.
        Loops = definition.Mode == 1;

        BoneClip? clip;
        if (AnimationId != 0)
        {
            // Slot 0 is the one locomotion slot; blendSeconds is passed straight through, so zero
            // gives an instant switch.
            clip = _bones.Play(0, AnimationId, Loops, false, blendSeconds);
            // An animation number that does not resolve leaves no clip, so the slot is stopped and
            // Clip, Time and Phase fall back to their empty values.
            if (clip is null)
            {
                _bones.Stop(0);
                return;
            }
        }
        else
        {
            // A state with no track stops the slot instead of holding the previous track's pose.
            _bones.Stop(0);
            return;
        }
        // Example: with phase 0.5 carried over and a new duration of 3200, playback resumes at
        // 1600.
        float time = keepPhase ? clip.Animation.Duration * phase : 0f;
        // Pre-charge the step the next advance adds, so after that advance the track
        // sits exactly at `time` — its start frame, or the preserved fractional
        // position.
        clip.SetTime(time - clip.Rate);
    }

    /// <summary>
    /// Set the current track's playback rate from a tick-domain speed scale.
    /// </summary>
    /// <remarks>
    /// The track's rate is <c>TimePerTick × speed</c>. Does nothing when no track is bound.
    /// </remarks>
    public void SetSpeed(float speed)
    {
        // Calls made before a track is bound are dropped; the rate has to be set again after each
        // Play that binds a new clip.
        var clip = Clip;
        if (clip is not null) clip.Rate = TimePerTick * speed;
    }

    /// <summary>
    /// Advance one game tick and return the tick's root translation.
    /// </summary>
    /// <returns>
    /// The blended root-motion delta, read after the bone object has ticked.
    /// </returns>
    public Vector3f Advance()
    {
        // The tick runs first so the delta read afterwards belongs to this tick and not the
        // previous one.
        _bones.Tick();
        return _bones.BlendedRootMotionDelta();
    }

    /// <summary>
    /// Whether the track just crossed a particular event.
    /// </summary>
    /// <remarks>
    /// Returns false when no track is bound.
    /// </remarks>
    public bool CrossedEvent(int eventId) => Clip?.CrossedEvent(eventId) ?? false;

    /// <summary>
    /// Whether a non-looped track has played through to its end.
    /// </summary>
    /// <remarks>
    /// False for every looped state and false when no track is bound.
    /// </remarks>
    public bool HasFinished
    {
        get
        {
            // Only non-looped tracks can finish; a looping clip wraps around and never counts as
            // done.
            if (!Loops && Clip is { } clip) return clip.Time >= clip.Animation.Duration;
            return false;
        }
    }
}
