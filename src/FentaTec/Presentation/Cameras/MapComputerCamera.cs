using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering;
using FentaTec.UI.Animation;

namespace FentaTec.Presentation.Cameras;

/// <summary>
/// Which beat of the map computer's flight-and-boot ritual is running - <see cref="MapComputerCamera"/>
/// steps through these in order, driven by <see cref="MapComputerCamera.BeginOpen"/> and <see cref="MapComputerCamera.BeginClose"/>.
/// </summary>
public enum MapComputerPhase
{
    /// <summary>No ritual running - the map isn't open and isn't animating closed.</summary>
    Idle,
    /// <summary>Rising from the cockpit to the map vantage.</summary>
    Ascend,
    /// <summary>The power-on sweep (<see cref="MapComputerCamera.Display"/>'s Boot/Sweep) before the map is interactive.</summary>
    Boot,
    /// <summary>
    /// The map is interactive - entered the moment <see cref="MapComputerPhase.Boot"/> completes.
    /// </summary>
    Open,
    /// <summary>Shutting down - the screen collapses while the camera still stands at the map vantage.</summary>
    Shutdown,
    /// <summary>Descending back into the cockpit.</summary>
    Descend,
    /// <summary>
    /// The close ritual has finished - no beat remains. Callers distinguish it from <see cref="MapComputerPhase.Idle"/>
    /// to know the descent has actually landed rather than never started.
    /// </summary>
    Done,
}

/// <summary>
/// The map computer's open-and-close ritual as a pose the renderer consumes.
/// <para>
/// <see cref="BeginOpen"/> flies from the cockpit eye up to the map's vantage, then boots the screen.
/// <see cref="BeginClose"/> collapses the screen, then flies back down into the seat along an arc that
/// first rises above it. Both legs share the same easing, and the field of view is blended as a zoom.
/// </para>
/// <para>
/// The map's vantage and the seat are offered again every frame through <see cref="Update"/> rather than
/// frozen at the start, so a flight never arrives somewhere the view has already left.
/// </para>
/// </summary>
public sealed class MapComputerCamera
{
    /// <summary>
    /// A full cycle with no waiting in Open lasts 1.05 + 0.55 + 0.22 + 0.95 = 2.77 seconds.
    /// </summary>
    public const float AscendSeconds = 1.05f;
    public const float BootSeconds = 0.55f;
    public const float ShutdownSeconds = 0.22f;
    public const float DescendSeconds = 0.950f;

    /// <summary>Radians, straight down.</summary>
    public const float MapPitch = -MathF.PI / 2f;

    /// <summary>How far above the seat the departure arc rises.</summary>
    private const double ApproachAbove = 3.2;

    /// <summary>Peak frame blur mid-flight.</summary>
    private const float PeakMotionBlur = 0.55f;

    // Both ends of the current flight, and the seat a close returns to.
    private CameraPose _from, _to, _landing;

    /// <summary>
    /// The two views' fields of view - a <see cref="CameraPose"/> carries none.
    /// </summary>
    private float _fromFieldOfView, _toFieldOfView;
    private float _phaseElapsed;
    private float _seconds;
    /// <summary>
    /// The last pose this camera produced; it stays put while Idle or Done, because Update returns
    /// early in those phases.
    /// </summary>
    private CameraPose _pose;

    /// <summary>Which beat of the ritual is running right now.</summary>
    public MapComputerPhase Phase { get; private set; }

    /// <summary>True while any beat is running (anywhere between begin and settle).</summary>
    public bool IsRunning => Phase is not (MapComputerPhase.Idle or MapComputerPhase.Done);

    /// <summary>True while actually airborne (not just waiting) - drives the motion-blur pulse in <see cref="MotionBlur"/>.</summary>
    public bool IsFlying => Phase is MapComputerPhase.Ascend or MapComputerPhase.Descend;

    /// <summary>True once the map is up and accepting input (<see cref="MapComputerPhase.Open"/> specifically, not merely running).</summary>
    public bool IsInteractive => Phase == MapComputerPhase.Open;

    /// <summary>
    /// True while the map is booting or open - the beats a close can start from. Once closing is under
    /// way this is <c>false</c>, so a stray press does nothing.
    /// </summary>
    public bool CanClose => Phase is MapComputerPhase.Boot or MapComputerPhase.Open;

    /// <summary>The pose the world is rendered through - the settled pose between beats, or one beat's blended pose while one runs.</summary>
    public Camera3D Camera => _pose.ToCamera();

    /// <summary>The full blended pose the current beat has reached.</summary>
    public CameraPose Pose => _pose;

    /// <summary>
    /// The display's clock - advanced only while a ritual runs, so the sweep does not spin on a sitting screen.
    /// </summary>
    public float Seconds => _seconds;

    /// <summary>How much of the scene reaches the screen.</summary>
    public float DisplayAmount
    {
        get
        {
            switch (Phase)
            {
                case MapComputerPhase.Ascend:
                    // The level only rises once the flight reads as the CAMERA moving rather than the panel
                    // brightening - so it waits out 45% of the climb, then opens across the final stretch.
                    return Easing.Evaluate(Ease.InOutCubic, Math.Clamp((_phaseElapsed / AscendSeconds - 0.45f) / 0.55f, 0f, 1f));
                case MapComputerPhase.Boot:
                case MapComputerPhase.Open:
                case MapComputerPhase.Shutdown:
                    return 1f;
                case MapComputerPhase.Descend:
                    // The scene drains over the first half of the descent and is fully gone from
                    // the midpoint on.
                    return 1f - Easing.Evaluate(Ease.InOutCubic, Math.Clamp(_phaseElapsed / DescendSeconds / 0.5f, 0f, 1f));
                default:
                    return 0f;
            }
        }
    }

    public float BootEnergy
    {
        get
        {
            switch (Phase)
            {
                case MapComputerPhase.Ascend:
                    // The forming-up dot, arriving in the panel ahead of the flight.
                    return 0.45f * Easing.Evaluate(Ease.InQuad, Math.Clamp((_phaseElapsed / AscendSeconds - 0.75f) / 0.25f, 0f, 1f));
                case MapComputerPhase.Boot:
                    // The boot glow decays over the first 80% of the beat, leaving the final fifth
                    // dark before Open.
                    return 1f - Easing.Evaluate(Ease.OutCubic, Math.Clamp(_phaseElapsed / (BootSeconds * 0.8f), 0f, 1f));
                case MapComputerPhase.Shutdown:
                    // Shutdown ends at 0.8, the same value Descend starts from, so the glow is
                    // continuous across that phase change.
                    return Easing.Evaluate(Ease.InCubic, Math.Clamp(_phaseElapsed / ShutdownSeconds, 0f, 1f)) * 0.8f;
                case MapComputerPhase.Descend:
                    // The leftover 0.8 dies away over the first 35% of the descent.
                    return 0.8f * (1f - Easing.Evaluate(Ease.InQuart, Math.Clamp(_phaseElapsed / (DescendSeconds * 0.35f), 0f, 1f)));
                default:
                    return 0f;
            }
        }
    }

    public float SweepStrength
    {
        get
        {
            if (Phase != MapComputerPhase.Boot) return 0f;
            // The scan line fades out across the boot beat.
            return 1f - Easing.Evaluate(Ease.InQuad, Math.Clamp(_phaseElapsed / BootSeconds, 0f, 1f));
        }
    }

    /// <summary>
    /// How far the scan line has travelled across the screen - 0 as the boot begins, 1 once the boot beat's time has run out.
    /// </summary>
    public float SweepPosition => Easing.Evaluate(Ease.OutCubic, Math.Clamp(_phaseElapsed / BootSeconds, 0f, 1f));

    public float ChromeOpacity
    {
        get
        {
            // The labels arrive a beat after first light.
            switch (Phase)
            {
                case MapComputerPhase.Boot:
                    // The labels hold back for the first 35% of the boot, then fade in across the
                    // remaining 65%.
                    return Easing.Evaluate(Ease.OutCubic, Math.Clamp((_phaseElapsed / BootSeconds - 0.35f) / 0.65f, 0f, 1f));
                case MapComputerPhase.Open:
                    return 1f;
                case MapComputerPhase.Shutdown:
                    return 1f - Easing.Evaluate(Ease.InCubic, Math.Clamp(_phaseElapsed / ShutdownSeconds, 0f, 1f));
                default:
                    return 0f;
            }
        }
    }

    public float MotionBlur
    {
        get
        {
            return Phase switch
            {
                MapComputerPhase.Ascend => PeakMotionBlur * MathF.Sin(MathF.PI * Math.Clamp(_phaseElapsed / AscendSeconds, 0f, 1f)),
                MapComputerPhase.Descend => PeakMotionBlur * MathF.Sin(MathF.PI * Math.Clamp(_phaseElapsed / DescendSeconds, 0f, 1f)),
                _ => 0f,
            };
        }
    }

    /// <summary>
    /// The screen's settled state - a persistent read (the panel renderer holds the screen at this through a flight and the hold
    /// after it, not only while <c>IsRunning</c>) rather than a frame pulse.
    /// </summary>
    public MapFeedSettings Display => new()
    {
        Amount = DisplayAmount,
        Boot = BootEnergy,
        Sweep = SweepStrength,
        SweepPosition = SweepPosition,
        Seconds = _seconds,
    };

    /// <summary>
    /// Begin the opening ritual: from <paramref name="eye"/> (the cockpit's own pose, seated)
    /// to <paramref name="vantage"/> (the map's own view).
    /// </summary>
    public void BeginOpen(in CameraPose eye, float eyeFieldOfView, in CameraPose vantage, float vantageFieldOfView)
    {
        _from = eye; _to = vantage;
        _fromFieldOfView = eyeFieldOfView; _toFieldOfView = vantageFieldOfView;
        // The seat is remembered now, and Update keeps refreshing it, so a later close descends to
        // wherever the eye currently is.
        _landing = eye;
        _pose = eye;
        FieldOfView = eyeFieldOfView;
        _phaseElapsed = 0f;
        Phase = MapComputerPhase.Ascend;
    }

    /// <summary>
    /// Begin the closing ritual: collapse the screen, then fly from the map back down into the cockpit.
    /// </summary>
    public void BeginClose(in CameraPose vantage, float vantageFieldOfView, in CameraPose eye, float eyeFieldOfView)
    {
        // Shutdown does not travel, so _to here is only a placeholder until AdvancePhase rebuilds
        // both ends of the descent.
        _from = vantage; _to = eye;        // the collapse sits ON THE MAP - it does not travel yet
        _landing = eye;
        _fromFieldOfView = vantageFieldOfView; _toFieldOfView = eyeFieldOfView;
        _pose = vantage;
        FieldOfView = vantageFieldOfView;
        _phaseElapsed = 0f;
        Phase = MapComputerPhase.Shutdown;
    }

    /// <summary>Force the beat back to <see cref="MapComputerPhase.Idle"/>.</summary>
    public void Reset()
    {
        Phase = MapComputerPhase.Idle;
        _phaseElapsed = 0f;
    }

    /// <summary>
    /// Advance the ritual by <paramref name="elapsedSeconds"/> and blend this frame's pose.
    /// <para>
    /// <paramref name="liveEye"/> and <paramref name="liveVantage"/> are this frame's own re-reads of the cockpit and map vantages,
    /// offered again rather than as destinations frozen at <see cref="BeginOpen"/>.
    /// </para>
    /// </summary>
    public void Update(float elapsedSeconds, in CameraPose liveEye, in CameraPose liveVantage, float liveVantageFieldOfView)
    {
        if (Phase is MapComputerPhase.Idle or MapComputerPhase.Done) return;
        // One frame can advance at most 0.1 s, so a stall or breakpoint moves the ritual slowly
        // instead of skipping a beat, and a negative step counts as zero.
        float elapsed = Math.Clamp(elapsedSeconds, 0f, 0.1f);
        _seconds += elapsed;
        _phaseElapsed += elapsed;

        // Offered every frame: the seat always, and the map's vantage on whichever leg stands on it -
        // the destination while ascending, the origin while shutting down.
        _landing = liveEye;
        if (Phase == MapComputerPhase.Ascend)
        {
            _to = liveVantage;
            _toFieldOfView = liveVantageFieldOfView;
        }
        else if (Phase == MapComputerPhase.Shutdown)
        {
            _from = liveVantage;
            _fromFieldOfView = liveVantageFieldOfView;
        }

        // The phase advances before the pose is blended, so the frame that crosses a boundary
        // already draws the new phase at elapsed 0.
        AdvancePhase();
        switch (Phase)
        {
            case MapComputerPhase.Ascend:
                _pose = Ascending(out float riseFieldOfView);
                FieldOfView = riseFieldOfView;
                break;
            case MapComputerPhase.Descend:
                _pose = Descending(out float descendFieldOfView);
                FieldOfView = descendFieldOfView;
                break;
            case MapComputerPhase.Boot:
            case MapComputerPhase.Open:
            case MapComputerPhase.Shutdown:
                // Settled ON the map: the panel is about to own this view, and leaving the cockpit pose
                // behind would put the shutdown on the seat instead of the plate.
                _pose = liveVantage;
                FieldOfView = liveVantageFieldOfView;
                break;
            default:
                // Only reached on the frame a descent finishes and the phase becomes Done: the
                // pose snaps to the live seat, and later Updates return early.
                _pose = _landing;
                break;
        }
    }

    private void AdvancePhase()
    {
        switch (Phase)
        {
            case MapComputerPhase.Ascend:
                // Any time spent past the limit is dropped, because EnterPhase resets the counter
                // to zero instead of carrying the leftover.
                if (_phaseElapsed >= AscendSeconds) EnterPhase(MapComputerPhase.Boot);
                break;
            case MapComputerPhase.Boot:
                // Open then lasts until a close begins.
                if (_phaseElapsed >= BootSeconds) EnterPhase(MapComputerPhase.Open);
                break;
            case MapComputerPhase.Shutdown:
                if (_phaseElapsed >= ShutdownSeconds)
                {
                    // The fall starts WHERE the retraction left off. Anywhere else is a pop - the pose snaps
                    // to the map and then back to the seat in the same frame, reading as a teleport whose
                    // whole distance is skipped rather than flown.
                    _from = _pose;
                    _fromFieldOfView = FieldOfView;
                    // The landing is the seat as refreshed in this same Update, not the eye given
                    // to BeginClose.
                    _to = _landing;
                    EnterPhase(MapComputerPhase.Descend);
                }
                break;
            case MapComputerPhase.Descend:
                if (_phaseElapsed >= DescendSeconds) EnterPhase(MapComputerPhase.Done);
                break;
        }
    }

    private void EnterPhase(MapComputerPhase phase)
    {
        Phase = phase;
        _phaseElapsed = 0f;
    }

    private CameraPose Ascending(out float fieldOfView)
    {
        float raw = Math.Clamp(_phaseElapsed / AscendSeconds, 0f, 1f);
        float pathT = Easing.Evaluate(Ease.InOutCubic, raw);
        // The view turn finishes at 80% of the climb, so the last fifth is position alone.
        float angleT = Easing.Evaluate(Ease.InOutCubic, Math.Clamp(raw / 0.8f, 0f, 1f));
        fieldOfView = ZoomLerp(_fromFieldOfView, _toFieldOfView, pathT);
        return new CameraPose(
            new Vector3d(
                _from.Position.X + (_to.Position.X - _from.Position.X) * pathT,
                _from.Position.Y + (_to.Position.Y - _from.Position.Y) * pathT,
                _from.Position.Z + (_to.Position.Z - _from.Position.Z) * pathT),
            CameraPose.LerpAngle(_from.Yaw, _to.Yaw, angleT),
            _from.Pitch + (_to.Pitch - _from.Pitch) * angleT);
    }

    private CameraPose Descending(out float fieldOfView)
    {
        float raw = Math.Clamp(_phaseElapsed / DescendSeconds, 0f, 1f);
        if (raw >= 1f)
        {
            fieldOfView = _toFieldOfView;
            // Reached only when a single clamped step overshoots the duration; the live seat is
            // returned exactly.
            return _landing;
        }

        float pathT = Easing.Evaluate(Ease.InOutCubic, raw);

        // The departure RISES first, over our own head, and only then falls back into the seat. Shutting
        // down has to read as standing up and walking away from the plate, not as sitting down again mid-air.
        Vector3d departure = new(_landing.Position.X, _landing.Position.Y, _landing.Position.Z + ApproachAbove);
        // A quadratic Bezier with the raised point above the seat as its control: at pathT 0.5 the
        // weights are 0.25, 0.5 and 0.25.
        double inverse = 1d - pathT, inverse2 = inverse * inverse;
        double forward = 2d * inverse * pathT, forward2 = (double)pathT * pathT;
        Vector3d bezier = new Vector3d(
            inverse2 * _from.Position.X + forward * departure.X + forward2 * _landing.Position.X,
            inverse2 * _from.Position.Y + forward * departure.Y + forward2 * _landing.Position.Y,
            inverse2 * _from.Position.Z + forward * departure.Z + forward2 * _landing.Position.Z);

        // View change finishes early, leaving the final fifth to nothing but the flight.
        float angleT = Easing.Evaluate(Ease.InOutCubic, Math.Clamp(raw / 0.8f, 0f, 1f));
        fieldOfView = ZoomLerp(_fromFieldOfView, _toFieldOfView, pathT);
        return new CameraPose(bezier,
            CameraPose.LerpAngle(_from.Yaw, _landing.Yaw, angleT), _from.Pitch + (_landing.Pitch - _from.Pitch) * angleT);
    }

    /// <summary>
    /// A logarithmic, not linear, lerp between two fields of view - the narrowing is a zoom, so equal steps
    /// of time give equal ratios of the view.
    /// </summary>
    private static float ZoomLerp(float from, float to, float t)
    {
        // Both fields of view are floored above zero so the ratio and the power never see zero or
        // a negative.
        float safeFrom = MathF.Max(from, 0.0001f), safeTo = MathF.Max(to, 0.0001f);
        // From 1.0 to 0.25 at t = 0.5 gives 0.5, the geometric midpoint, not the linear 0.625.
        return safeFrom * MathF.Pow(safeTo / safeFrom, Math.Clamp(t, 0f, 1f));
    }

    public float FieldOfView { get; private set; } = 1f;
}
