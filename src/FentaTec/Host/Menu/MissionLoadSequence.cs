using FentaTec.UI.Animation;

namespace FentaTec.Host.Menu;

/// <summary>
/// The fixed beats of leaving a menu and going to a mission, as one timed sequence.
/// </summary>
/// <remarks>
/// This owns the timing and the easing, and nothing that touches a device. The captured
/// picture and the scene that replaces it arrive through <see cref="NotifyCaptured"/> and
/// <see cref="NotifyLoaded"/>. <see cref="Update"/> takes nothing from the frame clock,
/// so the sequence is testable without one.
/// </remarks>
public sealed class MissionLoadSequence
{
    /// <summary>Seconds leaving the menu: the picture's blur and letterbox ramp.</summary>
    public const float DepartSeconds = 0.6f;

    /// <summary>Seconds landing the scene: the picture's blur and opacity fade.</summary>
    public const float RevealSeconds = 1.5f;

    /// <summary>Seconds the card's own alpha takes to bring the briefing in.</summary>
    public const float CardInSeconds = 0.7f;

    /// <summary>Seconds the card takes to leave the frame once the mission has landed.</summary>
    public const float CardOutSeconds = 0.45f;

    /// <summary>
    /// Seconds the landed scene is left alone before the card begins to leave.
    /// </summary>
    public const float CardOutDelaySeconds = 0.5f;

    /// <summary>
    /// How far the card rides as it comes and goes, in surface pixels.
    /// </summary>
    public const float CardSlidePixels = 26;

    /// <summary>The cinematic bands' height, as a fraction of the window's.</summary>
    public const float LetterboxFraction = 0.1f;

    /// <summary>How far the captured frame zooms in over the run.</summary>
    private const float PushInAmount = 0.05f;

    /// <summary>Seconds the picture's slow zoom takes to settle.</summary>
    private const float PushInSeconds = 14;

    /// <summary>The picture's residual blur once the mission scene is live.</summary>
    private const float LiveBlur = 0.6f;

    /// <summary>
    /// _elapsed runs for the whole sequence, while _phaseElapsed restarts in Enter. Zoom, Sweep and
    /// the card's fade-in use the first, and the per-phase ramps use the second.
    /// </summary>
    private float _elapsed;
    private float _phaseElapsed;
    private bool _captureWanted;
    private bool _loaded;
    private bool _live;

    /// <summary>The beat this sequence is on.</summary>
    public MissionLoadPhase Phase { get; private set; }

    /// <summary>Whether the sequence is doing anything at all.</summary>
    public bool IsActive => Phase is not MissionLoadPhase.Idle;

    /// <summary>Whether the captured backdrop is available to ride.</summary>
    public bool HasPicture { get; private set; }

    /// <summary>Whether the caller has reported the old screen as torn down and the new one begun.</summary>
    public bool Loaded => _loaded;

    /// <summary>Whether the caller has reported the mission scene as on screen.</summary>
    public bool LiveScene => _live;

    /// <summary>Whether the live mission scene should be drawn under the picture.</summary>
    public bool WantsLivePicture => _live && Phase is MissionLoadPhase.Hold or MissionLoadPhase.Reveal;

    /// <summary>Whether the caller should capture the current frame now.</summary>
    public bool WantsCapture => Phase is MissionLoadPhase.Depart && _captureWanted;

    /// <summary>Whether the depart timer has passed and the caller should tear down and load.</summary>
    public bool WantsLoad =>
        Phase is MissionLoadPhase.Depart
        && !_captureWanted
        && !_loaded
        && _phaseElapsed >= DepartSeconds;

    /// <summary>The shell controls' opacity.</summary>
    public float ShellOpacity => Phase switch
    {
        MissionLoadPhase.Idle => 1,
        MissionLoadPhase.Depart => 1 - Easing.Evaluate(Ease.QuadInOut, Math.Clamp(_phaseElapsed / (DepartSeconds * 0.7f), 0f, 1f)),
        _ => 0,
    };

    /// <summary>The captured frame's blur.</summary>
    public float Blur => Phase switch
    {
        // Leaving: the blur ramps up as the menu departs.
        MissionLoadPhase.Depart => Easing.Evaluate(Ease.QuadInOut, Math.Clamp(_phaseElapsed / DepartSeconds, 0f, 1f)),

        // Holding: full blur, or the lighter residual blur once the mission is live.
        MissionLoadPhase.Hold => _live ? LiveBlur : 1,

        // Clearing: whatever remains of that blur drains off as the scene fades in.
        MissionLoadPhase.Reveal =>
            (_live ? LiveBlur : 1)
            * (1 - Easing.Evaluate(Ease.CubicInOut, Math.Clamp(_phaseElapsed / RevealSeconds, 0f, 1f))),
        _ => 0,
    };

    /// <summary>
    /// The captured frame's loss of colour, 1 for fully grey through 0 for its own colour.
    /// </summary>
    /// <remarks>Kept lower while the mission is live than while the menu leaves.</remarks>
    public float Desaturation =>
        _live && Phase is not MissionLoadPhase.Depart
            ? Blur * 0.6f
            : Blur * 0.85f;

    /// <summary>The vignette's strength.</summary>
    public float Vignette => Blur * 0.9f;

    /// <summary>The captured frame's zoom about its own centre.</summary>
    public float Zoom => 1 + (PushInAmount * Easing.Evaluate(Ease.QuadOut, Math.Clamp(_elapsed / PushInSeconds, 0f, 1f)));

    /// <summary>The captured frame's opacity.</summary>
    public float Opacity => Phase switch
    {
        MissionLoadPhase.Depart or MissionLoadPhase.Hold => 1,
        MissionLoadPhase.Reveal => 1 - Easing.Evaluate(Ease.CubicInOut, Math.Clamp(_phaseElapsed / RevealSeconds, 0f, 1f)),
        _ => 0,
    };

    /// <summary>The cinematic bands' coverage, in <c>[0, 1]</c>.</summary>
    public float Letterbox => Phase switch
    {
        MissionLoadPhase.Depart => Easing.Evaluate(Ease.QuadInOut, Math.Clamp(_phaseElapsed / DepartSeconds, 0f, 1f)),
        MissionLoadPhase.Hold => 1,
        MissionLoadPhase.Reveal => 1 - Easing.Evaluate(Ease.CubicInOut, Math.Clamp(_phaseElapsed / 1.2f, 0f, 1f)),
        _ => 0,
    };

    /// <summary>The briefing card's opacity.</summary>
    public float Card => Phase switch
    {
        MissionLoadPhase.Depart or MissionLoadPhase.Hold => Easing.Evaluate(Ease.QuadInOut, Math.Clamp((_elapsed - 0.27f) / CardInSeconds, 0f, 1f)),
        MissionLoadPhase.Reveal => 1 - Easing.Evaluate(Ease.QuadIn, Math.Clamp((_phaseElapsed - CardOutDelaySeconds) / CardOutSeconds, 0f, 1f)),
        _ => 0,
    };

    /// <summary>
    /// The card's slide, in pixels from centre. It settles into place rather than snapping.
    /// </summary>
    public float CardSlide => Phase is MissionLoadPhase.Reveal
        ? -((1 - Card) * CardSlidePixels)
        : (1 - Card) * CardSlidePixels;

    /// <summary>Where the ring sweep is, as a fraction of the mission button's extent.</summary>
    public float Sweep => -0.4f + ((_elapsed * 0.06f) % 2.2f);

    /// <summary>Seconds since the sequence began.</summary>
    public float Elapsed => _elapsed;

    /// <summary>Begins the sequence.</summary>
    public void Begin(bool capturePicture)
    {
        // Every field is reset, so one instance can run many sequences in turn.
        Phase = MissionLoadPhase.Depart;
        _elapsed = 0;
        _phaseElapsed = 0;
        _captureWanted = capturePicture;
        HasPicture = false;
        _loaded = false;
        _live = false;
    }

    /// <summary>Reports that the captured frame is available.</summary>
    public void NotifyCaptured()
    {
        // Clearing the request ends WantsCapture, and WantsLoad can only turn true once it is
        // clear.
        _captureWanted = false;
        HasPicture = true;
    }

    /// <summary>Reports that the old screen is torn down and the new one has begun.</summary>
    public void NotifyLoaded() => _loaded = true;

    /// <summary>Reports that the mission is on screen.</summary>
    public void NotifyLiveScene()
    {
        _live = true;
        // A live scene counts as a picture even if no frame was captured.
        HasPicture = true;
    }

    /// <summary>Aborts the sequence without decaying. For when the flow vetoes the screen change.</summary>
    public void Cancel()
    {
        // HasPicture and both clocks are left as they are. Begin resets them before the next run.
        Phase = MissionLoadPhase.Idle;
        _captureWanted = false;
        _loaded = false;
        _live = false;
    }

    /// <summary>
    /// Advances the clock by <paramref name="elapsedSeconds"/> and steps the beats.
    /// </summary>
    /// <param name="elapsedSeconds">
    /// Seconds to advance. Clamped to at most a tenth of a second, so a stall does not skip the run.
    /// </param>
    /// <param name="ready">
    /// True once the renderer has a background to reveal. The beats do not
    /// advance past <see cref="MissionLoadPhase.Hold"/> without it.
    /// </param>
    public void Update(float elapsedSeconds, bool ready)
    {
        // While idle the clock does not advance, so Zoom and Sweep hold their last values.
        if (Phase is MissionLoadPhase.Idle)
        {
            return;
        }

        // The step is clamped to between 0 and 0.1 s, the value of LetterboxFraction. A 0.5 s
        // stall advances only 0.1 s, and a negative step advances nothing.
        float dt = Math.Clamp(elapsedSeconds, 0, LetterboxFraction);
        _elapsed += dt;
        _phaseElapsed += dt;

        switch (Phase)
        {
            case MissionLoadPhase.Depart:
                // Both conditions must hold. A load reported early still waits out the 0.6 s
                // depart, and a depart that has run its time waits for the load.
                if (_loaded && _phaseElapsed >= DepartSeconds)
                {
                    Enter(MissionLoadPhase.Hold);
                }

                break;

            case MissionLoadPhase.Hold:
                // Hold has no timeout. It stays until the caller reports ready and the load has
                // been reported.
                if (ready && _loaded)
                {
                    Enter(MissionLoadPhase.Reveal);
                }

                break;

            case MissionLoadPhase.Reveal:
                // After 1.5 s the sequence is idle, and Opacity, Blur, Letterbox and Card all read
                // 0.
                if (_phaseElapsed >= RevealSeconds)
                {
                    Enter(MissionLoadPhase.Idle);
                }

                break;
        }
    }

    /// <summary>Enters <paramref name="phase"/> and restarts its clock.</summary>
    private void Enter(MissionLoadPhase phase)
    {
        Phase = phase;
        // Only the phase clock restarts. Ramps that use _elapsed carry on across the change.
        _phaseElapsed = 0;
    }
}
