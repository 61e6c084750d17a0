using System.Numerics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.UI.Animation;

namespace FentaTec.Presentation.Cameras;

/// <summary>
/// Carries the camera from the menu showcase into a mission.
///
/// It rises over the showcase, travels across to the spawn, holds above it until the mission
/// has been promoted and is ready, then descends to the player's eye — or stops at the apex —
/// while the letterbox, the title and the motion blur play over it.
/// </summary>
public sealed class MissionEntryCamera
{
    /// <summary>
    /// Reveal's length. It also sets how fast the shell fades and the letterbox comes in, and it
    /// scales the title's fade at the start of Descend.
    /// </summary>
    public const float RevealSeconds = 0.50f;

    /// <summary>
    /// A fixed seed, so the shake follows the same path on every entry.
    /// </summary>
    private readonly HandheldShake _shake = new(0x0016_114D);

    public const float AscendSeconds = 1.60f;

    public const float TravelSeconds = 1.20f;

    public const float HoldSeconds = 0.15f;

    public const float DescendSeconds = 1.20f;

    public const float ChromeSeconds = 0.25f;

    /// <summary>
    /// The apex's pitch, negative looking down: 85° below the horizon.
    /// </summary>
    public const float ApexPitch = -1.4835f;

    /// <summary>
    /// The apex's rise over the highest of the ground, the start and the spawn — 0.55 of the
    /// horizontal distance between start and spawn, bounded so a near start still rises
    /// somewhere and a distant one does not look down from orbit.
    /// </summary>
    public const double MinimumApexRise = 90.0;

    /// <summary>
    /// Together with MinimumApexRise, this bounds the rise at 0.55 of the distance. For example,
    /// 100 m gives a rise of 90 m (the floor), 300 m gives 165 m, and 1000 m gives 320 m.
    /// </summary>
    public const double MaximumApexRise = 320.0;

    /// <summary>
    /// How long Ascend takes to hand over from the live showcase camera to its own climb.
    /// </summary>
    private const float OrbitBlendSeconds = 0.45f;

    /// <summary>How far behind the landing the descent's curve bends through, metres.</summary>
    private const double ApproachBehind = 2.4;

    /// <summary>How far above the landing the descent's curve bends through, metres.</summary>
    private const double ApproachAbove = 0.9;

    /// <summary>How near the landing the eye comes before the player's body is hidden, metres.</summary>
    private const double BodyHiddenWithin = 6.0;

    /// <summary>How long Hold waits for the mission to be promoted and ready before going on anyway.</summary>
    public const float HoldPatienceSeconds = 30f;

    private CameraPose _start;

    private CameraPose _apexOverStart;

    private CameraPose _apexOverSpawn;

    private CameraPose _landing;

    /// <summary>Direction of travel, frozen at the start of the entry, radians.</summary>
    private float _travelYaw;

    /// <summary>Seconds since the entry began.</summary>
    private float _elapsed;

    /// <summary>Seconds since the current phase began.</summary>
    private float _phaseElapsed;

    /// <summary>
    /// Set by NotifyPromoted. Hold waits on this and on _ready together.
    /// </summary>
    private bool _promoted;

    private bool _ready;

    /// <summary>
    /// Whether Descend should carry the camera down to its resting pose; when false the entry
    /// goes from Hold straight to Chrome and stays at the apex.
    /// </summary>
    public bool Descends { get; private set; } = true;

    /// <summary>True from <see cref="Begin"/> to Done.</summary>
    public bool IsRunning => Phase is > MissionEntryPhase.Idle and < MissionEntryPhase.Done;

    /// <summary>True over Reveal through Descend — the camera owns the view.</summary>
    public bool IsCameraActive => Phase is > MissionEntryPhase.Idle and < MissionEntryPhase.Chrome;

    public MissionEntryPhase Phase { get; private set; }

    /// <summary>
    /// Asked for only during Travel, so the host starts promoting the mission while the camera is
    /// still crossing.
    /// </summary>
    public bool WantsPromotion => Phase == MissionEntryPhase.Travel && !_promoted;

    /// <summary>
    /// True only in Descend, until the eye first comes within <see cref="BodyHiddenWithin"/>
    /// metres of the landing. It is sticky: once hidden the body stays hidden for the rest of
    /// the entry, even if the eye moves away again.
    /// </summary>
    public bool ShowPlayerBody { get; private set; }

    /// <summary>Where the title is set: the spawn point, metres.</summary>
    public Vector3d TitleAnchor => _spawnMetres;

    /// <summary>The yaw it faces — the camera's own direction of travel.</summary>
    public float TitleYaw => _travelYaw;

    /// <summary>Seconds since Travel began, for the title's rise.</summary>
    public float TitleAge => _titleAge;

    /// <summary>
    /// How opaque the title in the world is now: full over Travel and Hold, fading out over
    /// Descend's first half second, and fading over Chrome only when the entry did not descend.
    /// </summary>
    public float WorldTitleOpacity => Phase switch
    {
        MissionEntryPhase.Travel or MissionEntryPhase.Hold => 1.0f,
        MissionEntryPhase.Descend => 1f - Easing.Evaluate(Ease.EaseInOutQuad, Math.Clamp(_phaseElapsed / (RevealSeconds + 0.04f), 0f, 1f)),
        // A descending entry has already faded the letters out.
        MissionEntryPhase.Chrome when Descends => 0f,
        MissionEntryPhase.Chrome => 1f - Easing.Evaluate(Ease.EaseInOutQuad, Math.Clamp(_phaseElapsed / ChromeSeconds, 0f, 1f)),
        _ => 0f,
    };

    /// <summary>Seconds spent waiting at Hold for readiness, while it comes.</summary>
    public float HeldWaiting { get; private set; }

    private const float PeakMotionBlur = 0.60f;

    public MissionEntryCamera() { }

    /// <summary>
    /// The camera's pose now, before the handheld shake.
    /// </summary>
    public CameraPose Pose => _pose;
    /// <summary>
    /// The pose before the shake. The shaken version appears only in _camera.
    /// </summary>
    private CameraPose _pose;

    private Camera3D _camera = Camera3D.Default;

    /// <summary>Opacity of the menu shell: 1 while idle, fading to 0 over Reveal.</summary>
    public float ShellOpacity => Phase > MissionEntryPhase.Idle
        ? 1f - Easing.Evaluate(Ease.EaseOutCubic, Math.Clamp(_elapsed / RevealSeconds, 0f, 1f))
        : 1f;

    /// <summary>
    /// How far the letterbox bars are drawn in: 0 while idle or done, coming in from the start
    /// of the entry, and withdrawn over Chrome.
    /// </summary>
    public float LetterboxAmount => Phase is MissionEntryPhase.Idle or MissionEntryPhase.Done
        ? 0f
        : Phase == MissionEntryPhase.Chrome
            ? 1f - Easing.Evaluate(Ease.EaseInOutCubic,
                Math.Clamp(_phaseElapsed / ChromeSeconds, 0f, 1f))
            : Easing.Evaluate(Ease.EaseOutCubic,
                Math.Clamp(_elapsed / (RevealSeconds + 0.05f), 0f, 1f));

    /// <summary>Opacity of the world title, for the shell to draw.</summary>
    public float TitleOpacity => Phase switch
    {
        MissionEntryPhase.Travel or MissionEntryPhase.Hold =>
            Phase == MissionEntryPhase.Travel
                ? Easing.Evaluate(Ease.EaseOutQuad,
                    Math.Clamp(_phaseElapsed / 0.50f, 0f, 1f))
                : 1f,
        MissionEntryPhase.Descend => 1f - Easing.Evaluate(Ease.EaseInOutQuad,
            Math.Clamp(_phaseElapsed / 0.30f, 0f, 1f)),
        _ => 0f,
    };

    public Camera3D Camera => _camera;

    public float MotionBlur => Phase switch
    {
        MissionEntryPhase.Reveal => 0f,
        MissionEntryPhase.Ascend => PeakMotionBlur * Easing.Evaluate(Ease.EaseInOutQuad,
            Math.Clamp(_phaseElapsed / AscendSeconds, 0f, 1f)),
        MissionEntryPhase.Travel => PeakMotionBlur,
        MissionEntryPhase.Hold => 0.06f,
        MissionEntryPhase.Descend => PeakMotionBlur * (1f - Easing.Evaluate(Ease.EaseInOutCubic,
            Math.Clamp(_phaseElapsed / (0.86f + 0.22f), 0f, 1f))),
        _ => 0f,
    };

    /// <summary>
    /// How strongly the handheld shake is applied: building over Ascend, full over Travel and
    /// Hold, and settling out over the middle of Descend.
    /// </summary>
    private float ShakeWeight => Phase switch
    {
        MissionEntryPhase.Reveal => 0f,
        MissionEntryPhase.Ascend => Easing.Evaluate(Ease.EaseInOutQuad,
            Math.Clamp(_phaseElapsed / AscendSeconds, 0f, 1f)),
        MissionEntryPhase.Travel or MissionEntryPhase.Hold => 1f,
        MissionEntryPhase.Descend => 1f - Easing.Evaluate(Ease.EaseInOutQuad,
            Math.Clamp((_phaseElapsed / DescendSeconds - 0.35f) / 0.5f, 0f, 1f)),
        _ => 0f,
    };

    /// <summary>
    /// Starts the entry from the showcase pose the veil settled on, toward the spawn the
    /// same loaded frame's plan produced.
    /// </summary>
    /// <remarks>
    /// <paramref name="groundHeightMetres"/> bounds the apex from below: the apex rides its
    /// rise over the highest of that, the start's height and the spawn's height.
    /// </remarks>
    public void Begin(in CameraPose showcase, Vector3d spawnPositionUnits,
        double groundHeightMetres, bool descend = true)
    {
        // The showcase is copied into _start, so later changes to the live showcase do not move
        // Ascend's destination, only its blend.
        _start = showcase;

        // The spawn comes in as map units, 4096 to the metre; pose math is metres.
        var spawnMetres = new Vector3d(spawnPositionUnits.X / 4096.0,
            spawnPositionUnits.Y / 4096.0,
            spawnPositionUnits.Z / 4096.0);
        _spawnMetres = spawnMetres;
        Descends = descend;
        // The title's age restarts here and only grows from Travel on.
        _titleAge = 0;

        double dx = spawnMetres.X - showcase.Position.X;
        double dy = spawnMetres.Y - showcase.Position.Y;
        double centreToCentre = Math.Sqrt(dx * dx + dy * dy);
        double rise = Math.Clamp(centreToCentre * 0.55,
            MinimumApexRise, MaximumApexRise);
        double apexZ = Math.Max(groundHeightMetres,
            Math.Max(showcase.Position.Z, spawnMetres.Z)) + rise;

        // When start and spawn are within 1 m of each other, the direction is undefined, so the
        // showcase's own yaw is kept instead.
        _travelYaw = centreToCentre > 1.0
            ? (float)Math.Atan2(dx, dy)
            : showcase.Yaw;

        // Apex A leans toward the spawn by 15% of the distance, up to 40 m. For example, 100 m
        // leans 15 m, and anything over about 267 m leans 40 m.
        double lift = Math.Min(centreToCentre * 0.15, 40.0);
        double liftX = centreToCentre > 1.0 ? dx / centreToCentre * lift : 0;
        double liftY = centreToCentre > 1.0 ? dy / centreToCentre * lift : 0;
        _apexOverStart = new CameraPose(
            new Vector3d(showcase.Position.X + liftX, showcase.Position.Y + liftY, apexZ),
            _travelYaw, ApexPitch);
        _apexOverSpawn = new CameraPose(
            new Vector3d(spawnMetres.X, spawnMetres.Y, apexZ),
            _travelYaw, ApexPitch);
        // This is provisional. Any gameplayEye passed to Update replaces it.
        _landing = new CameraPose(spawnMetres, _travelYaw, 0f);

        _elapsed = 0;
        _phaseElapsed = 0;
        _promoted = false;
        _ready = false;
        HeldWaiting = 0;
        ShowPlayerBody = false;
        _bodyHidden = false;
        Phase = MissionEntryPhase.Reveal;
        _pose = showcase;
        _camera = showcase.ToCamera();
    }

    /// <summary>
    /// Begins already parked at Hold's apex over a landing pose the mission has produced,
    /// skipping Reveal, Ascend and Travel.
    /// </summary>
    /// <remarks>
    /// The entry is treated as already promoted, so Hold only waits for readiness before
    /// Descend carries the camera down to the landing.
    /// </remarks>
    public void BeginAtHold(in CameraPose landing, double groundHeightMetres, bool descend = true)
    {
        var spawnMetres = landing.Position;
        _spawnMetres = spawnMetres;
        Descends = descend;
        _titleAge = 0;

        // With no distance to go by, a fixed 135 m rise is used; it already falls between the
        // bounds.
        double rise = Math.Clamp(135.0, MinimumApexRise, MaximumApexRise);
        double apexZ = Math.Max(groundHeightMetres, spawnMetres.Z) + rise;
        _travelYaw = landing.Yaw;
        _apexOverSpawn = new CameraPose(new Vector3d(spawnMetres.X, spawnMetres.Y, apexZ),
            _travelYaw, ApexPitch);

        // There is no traversal: start and both apexes are the same pose.
        _apexOverStart = _apexOverSpawn;
        _start = _apexOverSpawn;
        _landing = landing;

        // _elapsed is set as though Reveal, Ascend and Travel have run, so the shell fade and the
        // letterbox read as fully in from the first frame.
        _elapsed = RevealSeconds + AscendSeconds + TravelSeconds;
        _phaseElapsed = 0;
        // Promotion is assumed here, so only NotifyReady is still awaited.
        _promoted = true;
        _ready = false;
        HeldWaiting = 0;
        ShowPlayerBody = false;
        _bodyHidden = false;
        Phase = MissionEntryPhase.Hold;
        _pose = _apexOverSpawn;
        _camera = _apexOverSpawn.ToCamera();
    }

    /// <summary>Seconds since Travel began.</summary>
    private float _titleAge;

    private Vector3d _spawnMetres;

    /// <summary>Sticky: once the eye has come near the landing, the body stays away.</summary>
    private bool _bodyHidden;

    public void NotifyPromoted() => _promoted = true;

    public void NotifyReady() => _ready = true;

    public void Reset()
    {
        Phase = MissionEntryPhase.Idle;
        _elapsed = 0;
        _phaseElapsed = 0;
        _promoted = false;
        _ready = false;
        HeldWaiting = 0;
        ShowPlayerBody = false;
        _bodyHidden = false;
        // _pose and the computed apexes are left alone; a later Begin overwrites them.
        _camera = Camera3D.Default;
    }

    // ---- tick -------------------------------------------------------------------

    /// <summary>
    /// Advances the entry and refreshes <see cref="Camera"/>. Called every variable frame;
    /// a no-op when the entry is idle or done.
    /// </summary>
    /// <remarks>
    /// <paramref name="gameplayEye"/> is the mission's live eye pose once it exists; whenever
    /// it is given it becomes the landing pose that Descend heads for.
    /// </remarks>
    public void Update(float elapsedSeconds, in CameraPose liveShowcase,
        CameraPose? gameplayEye)
    {
        if (Phase is MissionEntryPhase.Idle or MissionEntryPhase.Done)
        {
            return;
        }

        // Each frame's step is capped at 0.1 s, so a long stall (such as the mission loading)
        // cannot skip whole phases in a single tick.
        float dt = Math.Clamp(elapsedSeconds, 0f, 0.10f);
        _elapsed += dt;
        _phaseElapsed += dt;
        if (Phase >= MissionEntryPhase.Travel)
        {
            _titleAge += dt;
        }

        if (gameplayEye is { } eye)
        {
            _landing = eye;
        }

        // The phase advances before the pose is chosen, so a frame that crosses a boundary already
        // draws the new phase at _phaseElapsed 0.
        AdvancePhase();

        CameraPose pose = Phase switch
        {
            MissionEntryPhase.Reveal => liveShowcase,
            MissionEntryPhase.Ascend => Ascending(liveShowcase),
            MissionEntryPhase.Travel => Travelling(),
            MissionEntryPhase.Hold => Holding(),
            MissionEntryPhase.Descend => Descending(),
            _ => Descends ? _landing : _apexOverSpawn,
        };

        _pose = pose;
        // The shake is keyed to time since the entry began, not time in the phase, so it runs on
        // without a jump across phase changes.
        _shake.Sample(_elapsed, ShakeWeight, out float yawOffset, out float pitchOffset, out float rollOffset);
        var shaken = new CameraPose(
            _pose.Position,
            _pose.Yaw + yawOffset,
            _pose.Pitch + pitchOffset);

        _camera = new Camera3D(
            shaken.Position,
            HandheldShake.ApplyRoll(Camera3D.LookRotation(shaken.Yaw, shaken.Pitch), rollOffset));

        // The player's body shows only in Descend, until the eye first comes within reach of
        // the landing; once hidden it stays hidden.
        if (Phase != MissionEntryPhase.Descend)
        {
            ShowPlayerBody = false;
            return;
        }

        if (!_bodyHidden)
        {
            var over = _pose.Position;
            double across = Vector3d.Distance(over, _landing.Position);
            // The check measures the full 3D distance from the unshaken eye to the landing.
            if (across <= BodyHiddenWithin)
            {
                _bodyHidden = true;
                ShowPlayerBody = false;
            }
            else
            {
                ShowPlayerBody = true;
            }
        }
    }

    private void AdvancePhase()
    {
        switch (Phase)
        {
            case MissionEntryPhase.Reveal:
                if (_phaseElapsed >= RevealSeconds)
                {
                    EnterPhase(MissionEntryPhase.Ascend);
                }

                break;

            case MissionEntryPhase.Ascend:
                if (_phaseElapsed >= AscendSeconds)
                {
                    EnterPhase(MissionEntryPhase.Travel);
                }

                break;

            case MissionEntryPhase.Travel:
                if (_phaseElapsed >= TravelSeconds)
                {
                    EnterPhase(MissionEntryPhase.Hold);
                }

                break;

            case MissionEntryPhase.Hold:
                // Wait for the mission, but not forever.
                if (!_promoted || !_ready)
                {
                    // HeldWaiting counts up only while something is still missing, and freezes
                    // once both flags are set.
                    HeldWaiting = _phaseElapsed;
                    if (HeldWaiting < HoldPatienceSeconds)
                    {
                        break;
                    }
                }

                // Whether readiness arrived or the 30 s patience ran out, Hold still lasts at
                // least HoldSeconds.
                if (_phaseElapsed >= HoldSeconds)
                {
                    EnterPhase(Descends ? MissionEntryPhase.Descend : MissionEntryPhase.Chrome);
                }

                break;

            case MissionEntryPhase.Descend:
                if (_phaseElapsed >= DescendSeconds)
                {
                    EnterPhase(MissionEntryPhase.Chrome);
                }

                break;

            case MissionEntryPhase.Chrome:
                if (_phaseElapsed >= ChromeSeconds)
                {
                    EnterPhase(MissionEntryPhase.Done);
                }

                break;
        }
    }

    private void EnterPhase(MissionEntryPhase phase)
    {
        Phase = phase;
        // Every phase's easing is measured from this reset.
        _phaseElapsed = 0;
    }

    /// <summary>
    /// Climbs from the showcase pose to the apex over the start, blending in from the live
    /// showcase camera over <see cref="OrbitBlendSeconds"/>.
    /// </summary>
    private CameraPose Ascending(in CameraPose liveShowcase)
    {
        float progress = Math.Clamp(_phaseElapsed / AscendSeconds, 0f, 1f);
        float eased = Easing.Evaluate(Ease.EaseInOutCubic, progress);
        CameraPose climb = CameraPose.Lerp(in _start, in _apexOverStart, eased);
        float blend = Easing.Evaluate(Ease.EaseInOutQuad,
            Math.Clamp(_phaseElapsed / OrbitBlendSeconds, 0f, 1f));
        // The blend carries the camera from the orbit still moving under it over to the scripted
        // climb in 0.45 s, so the handover has no jump.
        return CameraPose.Lerp(in liveShowcase, in climb, blend);
    }

    /// <summary>
    /// Crosses from the apex over the start to the apex over the spawn, bowing upward in the
    /// middle by an amount that grows with the distance crossed.
    /// </summary>
    private CameraPose Travelling()
    {
        float progress = Math.Clamp(_phaseElapsed / TravelSeconds, 0f, 1f);
        float eased = Easing.Evaluate(Ease.EaseInOutQuad, progress);
        CameraPose pose = CameraPose.Lerp(in _apexOverStart, in _apexOverSpawn, eased);

        double dx = _apexOverSpawn.Position.X - _apexOverStart.Position.X;
        double dy = _apexOverSpawn.Position.Y - _apexOverStart.Position.Y;
        // The bow is 12% of the crossing, up to 45 m. It reaches full height at the midpoint,
        // where sin(π·eased) is 1.
        double bow = Math.Clamp(Math.Sqrt(dx * dx + dy * dy) * 0.12, 0.0, 45.0);

        return pose with
        {
            Position = new Vector3d(pose.Position.X, pose.Position.Y,
                pose.Position.Z + bow * Math.Sin(Math.PI * eased)),
        };
    }

    /// <summary>Drifts slowly upward over the spawn while Hold lasts.</summary>
    private CameraPose Holding()
    {
        // The camera rises 1.5 m per second of waiting, so a full 30 s wait climbs 45 m. Descend
        // starts from the un-drifted apex regardless.
        double drift = _phaseElapsed * 1.5;
        return _apexOverSpawn with
        {
            Position = new Vector3d(_apexOverSpawn.Position.X, _apexOverSpawn.Position.Y,
                _apexOverSpawn.Position.Z + drift),
        };
    }

    /// <summary>
    /// Comes down from the apex to the landing along a curve that bends through a point just
    /// behind and above it, turning from the travel direction to the landing's own facing.
    /// </summary>
    private CameraPose Descending()
    {
        float progress = Math.Clamp(_phaseElapsed / DescendSeconds, 0f, 1f);
        // The last frame snaps exactly onto the landing.
        if (progress >= 1f)
        {
            return _landing;
        }

        float eased = Easing.Evaluate(Ease.EaseInOutCubic, progress);
        double sin = Math.Sin(_landing.Yaw);
        double cos = Math.Cos(_landing.Yaw);
        var approach = new Vector3d(
            _landing.Position.X - sin * ApproachBehind,
            _landing.Position.Y - cos * ApproachBehind,
            _landing.Position.Z + ApproachAbove);

        double remaining = 1.0 - eased;
        // These are quadratic Bézier weights for apex, approach and landing; they always add up to
        // 1.
        double fromApex = remaining * remaining;
        double fromApproach = 2.0 * remaining * eased;
        double fromLanding = (double)eased * eased;
        var position = new Vector3d(
            fromApex * _apexOverSpawn.Position.X + fromApproach * approach.X + fromLanding * _landing.Position.X,
            fromApex * _apexOverSpawn.Position.Y + fromApproach * approach.Y + fromLanding * _landing.Position.Y,
            fromApex * _apexOverSpawn.Position.Z + fromApproach * approach.Z + fromLanding * _landing.Position.Z);

        // Yaw and pitch finish turning at 82% of the descent, so the final stretch arrives already
        // facing the landing's way.
        float turn = Easing.Evaluate(Ease.EaseInOutCubic, Math.Clamp(progress / 0.82f, 0f, 1f));
        return new CameraPose(position,
            CameraPose.LerpAngle(_travelYaw, _landing.Yaw, turn),
            _apexOverSpawn.Pitch + (_landing.Pitch - _apexOverSpawn.Pitch) * turn);
    }
}
