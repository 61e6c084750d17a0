/*
 * Times the fade from the menu into a mission as a small state machine of Idle, Depart, Hold and
 * Reveal. Every visual value the screen needs is a property computed from the current phase and
 * the elapsed time. The caller calls Begin, then each frame calls Update and polls WantsCapture
 * and WantsLoad to learn when to grab a screenshot and when to build the level. It reports back
 * through NotifyCaptured, NotifyLiveScene and NotifyLoaded. Depart gives way to Hold only after
 * the load is done and the full 0.6 s has passed; Hold gives way to Reveal when Update is passed
 * ready; Reveal returns to Idle after 1.5 s.
 */
using GarnoVik.UI.Animation;

namespace GarnoVik.Host.Menu;

/// <summary>
/// The fader into a mission, and the card that names it.
/// </summary>
/// <remarks>
/// <para>
/// Choosing a mission fades the screen down, the level loads behind it, the mission's card slides in, and the
/// level opens by fading back up.
/// </para>
/// <para>
/// <list type="bullet">
/// <item><description>
/// <b>Departure</b> (0.6s) - the backdrop desaturates, blurs and vignettes. It lasts at least its full length,
/// and until the load has finished.
/// </description></item>
/// <item><description>
/// <b>Hold</b> - the picture standing in for the backdrop while the level loads. Shown until the work is done.
/// </description></item>
/// <item><description>
/// <b>Reveal</b> (1.5s) - the blur, the letterbox and the card fading away: the level opening on screen.
/// </description></item>
/// </list>
/// </para>
/// </remarks>
public sealed class MissionLoadSequence
{
    /// <summary>Departure lasts this long.</summary>
    public const float DepartSeconds = 0.6f;

    /// <summary>Reveal lasts this long.</summary>
    public const float RevealSeconds = 1.5f;

    /// <summary>The card slides in over this long.</summary>
    public const float CardInSeconds = 0.7f;

    /// <summary>The card dissolves over this long.</summary>
    public const float CardOutSeconds = 0.45f;

    /// <summary>How long the card stays up before it starts to go.</summary>
    public const float CardOutDelaySeconds = 0.5f;

    /// <summary>How far the card travels from its rest position.</summary>
    public const float CardSlidePixels = 26f;

    /// <summary>The longest step, in seconds, that a single update advances the sequence by.</summary>
    public const float LetterboxFraction = 0.1f;

    // How far the frozen picture pushes in, and over how long.
    private const float PushInAmount = 0.05f;
    /// <summary>
    /// Zoom only reaches its full 1.05 after 14 s of sequence time, so a shorter sequence ends
    /// partway up the curve. For example, at 2.1 s elapsed the zoom is 1 + 0.05 × OutQuad(0.15).
    /// </summary>
    private const float PushInSeconds = 14f;

    // What a live picture shows in place of its own blur: enough depth behind the card to read as the level's,
    // not enough to be the thing you look at.
    private const float LiveBlur = 0.6f;

    /// <summary>
    /// _elapsed runs from Begin and drives zoom, sweep and the card's entry. The card starts rising
    /// 0.27 s in and is fully in by 0.97 s.
    /// </summary>
    private float _elapsed;
    /// <summary>
    /// Reset on every phase change; this drives the per-phase fades.
    /// </summary>
    private float _phaseElapsed;
    /// <summary>
    /// Set by Begin when a screenshot is wanted. While it is set, WantsLoad stays false, so the
    /// capture always comes before the level build.
    /// </summary>
    private bool _captureWanted;
    private bool _loaded;
    /// <summary>
    /// Set by NotifyLiveScene. It switches Hold and Reveal to the lighter LiveBlur and scales
    /// desaturation by LiveBlur instead of 0.85.
    /// </summary>
    private bool _live;

    /// <summary>Where the sequence is.</summary>
    public MissionLoadPhase Phase { get; private set; }

    /// <summary>True while the screen is covered and the level behind it.</summary>
    public bool IsActive => Phase != MissionLoadPhase.Idle;

    /// <summary>True once a picture of the level is standing in for the backdrop.</summary>
    public bool HasPicture { get; private set; }

    /// <summary>True once the level behind the sequence is finished.</summary>
    public bool Loaded => _loaded;

    /// <summary>True when the backdrop's own 3D scene is standing in for a screenshot.</summary>
    public bool LiveScene => _live;

    /// <summary>True while the live picture is the backdrop, through hold and reveal.</summary>
    public bool WantsLivePicture => _live && Phase is MissionLoadPhase.Hold or MissionLoadPhase.Reveal;

    /// <summary>True while the current screenshot request should be captured before the level load begins.</summary>
    public bool WantsCapture => Phase == MissionLoadPhase.Depart && _captureWanted;

    /// <summary>True when the caller may start building the level behind the sequence.</summary>
    public bool WantsLoad => Phase == MissionLoadPhase.Depart && !_captureWanted && !_loaded && _phaseElapsed >= DepartSeconds;

    /// <summary>How much of the shell the level is drawn over.</summary>
    public float ShellOpacity => Phase switch
    {
        MissionLoadPhase.Idle => 1f,
        MissionLoadPhase.Depart => 1f - Easing.Evaluate(Ease.OutCubic, Math.Clamp(_phaseElapsed / (DepartSeconds * 0.7f), 0f, 1f)),
        _ => 0f,
    };

    /// <summary>The frozen picture's blur, heavy at the menu and nothing in the level.</summary>
    /// <remarks>
    /// Departure settles onto the blur and reveal falls off it. A live backdrop holds a lighter blur through
    /// hold and reveal.
    /// </remarks>
    public float Blur => Phase switch
    {
        MissionLoadPhase.Depart => Easing.Evaluate(Ease.OutCubic, Math.Clamp(_phaseElapsed / DepartSeconds, 0f, 1f)),
        MissionLoadPhase.Hold => _live ? LiveBlur : 1f,
        MissionLoadPhase.Reveal => (_live ? LiveBlur : 1f) * (1f - Easing.Evaluate(Ease.InOutCubic, Math.Clamp(_phaseElapsed / RevealSeconds, 0f, 1f))),
        _ => 0f,
    };

    /// <summary>The frozen picture's desaturation, following the blur; a live picture keeps more of its colour.</summary>
    public float Desaturation => !_live || Phase == MissionLoadPhase.Depart
        ? Blur * 0.85f
        : Blur * (LiveBlur / 1f);

    /// <summary>The vignette, following the blur.</summary>
    public float Vignette => Blur * 0.9f;

    /// <summary>
    /// The camera pushing in on the frozen picture, easing out over the sequence.
    /// </summary>
    public float Zoom => 1f + PushInAmount * Easing.Evaluate(Ease.OutQuad, Math.Clamp(_elapsed / PushInSeconds, 0f, 1f));

    /// <summary>The picture's opacity: full through departure and hold, fading out on reveal.</summary>
    public float Opacity => Phase switch
    {
        MissionLoadPhase.Depart or MissionLoadPhase.Hold => 1f,
        MissionLoadPhase.Reveal => 1f - Easing.Evaluate(Ease.InOutCubic, Math.Clamp(_phaseElapsed / RevealSeconds, 0f, 1f)),
        _ => 0f,
    };

    /// <summary>The letterbox bars: closing on departure, held, and opening again on reveal.</summary>
    public float Letterbox => Phase switch
    {
        MissionLoadPhase.Depart => Easing.Evaluate(Ease.OutCubic, Math.Clamp(_phaseElapsed / DepartSeconds, 0f, 1f)),
        MissionLoadPhase.Hold => 1f,
        MissionLoadPhase.Reveal => 1f - Easing.Evaluate(Ease.InOutCubic, Math.Clamp(_phaseElapsed / (RevealSeconds * 0.8f), 0f, 1f)),
        _ => 0f,
    };

    /// <summary>The card's opacity.</summary>
    public float Card => Phase switch
    {
        MissionLoadPhase.Depart or MissionLoadPhase.Hold => Easing.Evaluate(Ease.OutCubic, Math.Clamp((_elapsed - 0.27f) / CardInSeconds, 0f, 1f)),
        MissionLoadPhase.Reveal => 1f - Easing.Evaluate(Ease.InCubic, Math.Clamp((_phaseElapsed - CardOutDelaySeconds) / CardOutSeconds, 0f, 1f)),
        _ => 0f,
    };

    /// <summary>How far the card is below (departure and hold) or above (reveal) its rest position.</summary>
    public float CardSlide => Phase == MissionLoadPhase.Reveal
        ? -(1f - Card) * CardSlidePixels
        : (1f - Card) * CardSlidePixels;

    /// <summary>How far the screen's faint diagonal sweep has moved, in screens.</summary>
    public float Sweep => -0.4f + (_elapsed * 0.06f) % 2.2f;

    /// <summary>Seconds since departure began.</summary>
    public float Elapsed => _elapsed;

    /// <summary>Starts a load.</summary>
    public void Begin(bool capturePicture)
    {
        // Resets every flag, so Begin may be called again mid-sequence to restart from a clean
        // Depart with no picture and no load recorded.
        Phase = MissionLoadPhase.Depart;
        _elapsed = 0f;
        _phaseElapsed = 0f;
        _captureWanted = capturePicture;
        HasPicture = false;
        _loaded = false;
        _live = false;
    }

    /// <summary>Records that the current request has been captured.</summary>
    public void NotifyCaptured()
    {
        // Clearing the request is what lets WantsLoad turn true once departure has run its 0.6 s.
        _captureWanted = false;
        HasPicture = true;
    }

    /// <summary>Records that the level load has finished.</summary>
    public void NotifyLoaded() => _loaded = true;

    /// <summary>Records that the backdrop scene is standing in for the captured screenshot.</summary>
    public void NotifyLiveScene()
    {
        // A live scene also counts as a picture, so HasPicture is true whichever way the backdrop
        // was supplied.
        _live = true;
        HasPicture = true;
    }

    /// <summary>Ends the sequence without revealing - the menu the player came from is the one they get back.</summary>
    public void Cancel()
    {
        // HasPicture is left as it was; Begin clears it on the next load.
        Phase = MissionLoadPhase.Idle;
        _captureWanted = false;
        _loaded = false;
        _live = false;
    }

    /// <summary>Advances the sequence.</summary>
    public void Update(float elapsedSeconds, bool ready)
    {
        // Idle ignores time entirely, so both elapsed counters stay frozen until Begin.
        if (Phase == MissionLoadPhase.Idle)
            return;

        // Each step is clamped between 0 and LetterboxFraction (0.1 s). A 0.5 s frame hitch
        // advances the sequence by only 0.1 s, and a negative delta never runs it backwards.
        float step = Math.Clamp(elapsedSeconds, 0f, LetterboxFraction);
        _elapsed += step;
        _phaseElapsed += step;

        // At most one transition happens per Update. A phase whose condition isn't met just keeps
        // accumulating time.
        switch (Phase)
        {
            // Depart needs both conditions. A load that finishes at 0.3 s still waits for 0.6 s,
            // and a slow load holds Depart past 0.6 s with Blur and Letterbox already clamped at
            // full.
            case MissionLoadPhase.Depart when _loaded && _phaseElapsed >= DepartSeconds:
                Enter(MissionLoadPhase.Hold);
                break;
            // The caller passes ready each frame. The _loaded check keeps Hold from opening onto
            // an unfinished level.
            case MissionLoadPhase.Hold when ready && _loaded:
                Enter(MissionLoadPhase.Reveal);
                break;
            // Letterbox reaches zero at 1.2 s, the card at 0.95 s, and Opacity and Blur at 1.5 s,
            // so returning to Idle causes no visible jump.
            case MissionLoadPhase.Reveal when _phaseElapsed >= RevealSeconds:
                Enter(MissionLoadPhase.Idle);
                break;
        }
    }

    /// <summary>
    /// Resetting _phaseElapsed here restarts each phase's fades from their start, while _elapsed
    /// keeps running.
    /// </summary>
    private void Enter(MissionLoadPhase phase)
    {
        Phase = phase;
        _phaseElapsed = 0f;
    }
}
