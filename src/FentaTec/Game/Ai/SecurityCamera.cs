/*
 * Simulates one security camera rig and produces its pose, lamp state and alarm state each tick.
 * On the host, Tick works out power, picks a body or live subject in view, counts down to
 * detection, and either tracks that subject or sweeps between the yaw limits. On a mirror,
 * TickMirrored applies a ReplicatedCamera made by Replicate on the host. After any change to an
 * angle or the head position, RefreshTransform must run so that Orientation and the view and lamp
 * positions stay in step. The Start record holds the level-start snapshot that MarkLevelStart and
 * ResetToLevelStart use, and Exchange borrows it to save and load runtime state.
 */
using FentaTec.Engine.Tasks;
using FentaTec.Game.World;
using FentaTec.Core.Numerics;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Saves;
using FentaTec.Net;
using System.Runtime.InteropServices;

namespace FentaTec.Game.Ai;

/// <summary>One model-rig: holder yaw + camera + pitch.</summary>
public sealed class SecurityCamera : IExchangedState, ISavedState
{
    private const float DegreesToRadians = MathF.PI / 180f;
    /// <summary>
    /// Pitch change per tick that Tick applies through MoveTowards, both when drooping and when
    /// returning to the rest pitch.
    /// </summary>
    private const float PitchStep = 0.04363323f;
    /// <summary>
    /// Pitch the camera droops toward, one PitchStep per tick, while it is inactive.
    /// </summary>
    private const float DisabledPitch = -1.3089969f;
    /// <summary>
    /// Track ignores any turn whose magnitude is at or below this, so a target near straight ahead
    /// leaves the yaw alone.
    /// </summary>
    private const float TrackingDeadZone = 0.08726646f;
    private const float TrackingStep = 0.01308997f;
    /// <summary>
    /// A new live target sets DetectionTime to 90, and it drops to 89 on that same tick, so
    /// detection starts on the 90th tick in a row that the same key is seen.
    /// </summary>
    private const int DetectionDelayTicks = 90;
    /// <summary>
    /// Losing a target sets this delay and the same tick drops it to 59, so Scan first runs on the
    /// 60th tick with no target.
    /// </summary>
    private const int ResumeScanDelayTicks = 60;

    internal const float StandingTargetHeight = 2828.8f;
    internal const float CrouchingTargetHeight = 1433.6f;

    private readonly float _holderGamma;
    private readonly float _cameraGamma;
    private readonly float _cameraAlpha;
    /// <summary>
    /// The right limit is negated wherever it is used, so the yaw stays within [-_rightLimit,
    /// _leftLimit].
    /// </summary>
    private readonly float _rightLimit;
    private readonly float _leftLimit;
    /// <summary>
    /// Per-tick sweep step: the declared speed in degrees is divided by 30, so a speed of 15 gives
    /// 0.5° (about 0.00873 rad) per tick.
    /// </summary>
    private readonly float _scanStep;
    /// <summary>
    /// Pause at each end of the sweep, in ticks: a GammaDelay of 1.5 gives 45, and a negative delay
    /// clamps to 0.
    /// </summary>
    private readonly int _endDelayTicks;
    private readonly AiSnapshotCone _viewCone;

    private Vector3f _viewVertex;
    private Vector3f _lampVertex;
    /// <summary>
    /// The yaw limit that the current scan leg is heading for. It survives any tracking in between,
    /// so a resumed scan continues the same leg.
    /// </summary>
    private float _targetGamma;
    private int _lampPulseCountdown;
    /// <summary>
    /// 0 until the first Scan call, then 1 while heading for the left limit and -1 while heading
    /// for the right.
    /// </summary>
    private int _scanDirection;
    private int _endDelay;
    private int _resumeScanDelay;
    /// <summary>
    /// Key of the subject currently watched; when it differs from a newly seen subject's key, the
    /// detection countdown restarts.
    /// </summary>
    private object? _targetKey;
    private bool _lampPulseLarge;
    /// <summary>
    /// Angles at the start of the last tick, which PresentedOrientation interpolates from.
    /// </summary>
    private float _previousAlpha;
    private float _previousGamma;

    public SecurityCamera(DeclaredTask owner, ISecurityCameraDeclaration task)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(task);
        Task = owner;
        OnExpression = task.OnExpression;
        // An empty model name falls back to WorldScene.SecurityCameraModels[1].
        HeadModelName = task.CameraModel.Length == 0
            ? WorldScene.SecurityCameraModels[1] : task.CameraModel;
        _holderGamma = task.HolderGamma;
        _cameraAlpha = task.CameraAlpha;
        _cameraGamma = task.CameraGamma;
        _rightLimit = task.RotateGammaRight * DegreesToRadians;
        _leftLimit = task.RotateGammaLeft * DegreesToRadians;
        _scanStep = task.RotateGammaSpeed * DegreesToRadians / 30f;
        _endDelayTicks = Math.Max(0, (int)(task.GammaDelay * 30f));
        // The cone takes half of each declared angle in radians and a length scaled by 4096 into
        // position units.
        _viewCone = new(
            task.ViewconeAlpha / 2d * Math.PI / 180d,
            task.ViewconeGamma / 2d * Math.PI / 180d,
            task.ViewconeLength * 4096d);
        ViewconeAngle = task.ViewconeGamma * DegreesToRadians;
        ViewconeLength = ((X87)task.ViewconeLength * (X87)4096f).Value;
        CurrentAlpha = _cameraAlpha;
        // Previous equals current here, so the first interpolated frame does not sweep from zero.
        _previousAlpha = CurrentAlpha;
        _previousGamma = CurrentGamma;
        // Head and holder both start at the declared holder position; Bind later moves the head to
        // its placement.
        HeadPositionUnits = HolderPositionUnits = task.HolderPosition;
        // Both vertices are still zero at this point, so the view and lamp positions equal the
        // head position until Bind supplies the vertices.
        RefreshTransform();
    }

    public DeclaredTask Task { get; }
    public float ViewconeAngle { get; }
    public double ViewconeLength { get; }
    public string OnExpression { get; }
    public bool IsPowered { get; set; }
    public string HeadModelName { get; }
    public Vector3d HeadPositionUnits { get; private set; }
    public Vector3d HolderPositionUnits { get; private set; }
    public Vector3d ViewPositionUnits { get; private set; }
    public Vector3d LampPositionUnits { get; private set; }
    public Matrix3f Orientation { get; private set; }

    /// <summary>The <c>Orientation</c> basis a capture tick renders the camera at —
    /// its rig pitch and yaw advanced the same fraction as <see cref="ViewPositionUnits"/>.</summary>
    public Matrix3f PresentedOrientation(float tickFraction, bool smooth)
    {
        // Without smoothing the fraction is 1, which gives the current pose. For example, a
        // previous alpha of 0, a current alpha of 0.1 and a fraction of 0.5 give 0.05.
        var fraction = smooth ? Math.Clamp(tickFraction, 0f, 1f) : 1f;
        var alpha = _previousAlpha + (CurrentAlpha - _previousAlpha) * fraction;
        var gamma = LerpAngle(_previousGamma, CurrentGamma, fraction);
        return Matrix3f.FromEngineEulerAngles(alpha, 0f, _holderGamma + _cameraGamma + gamma);
    }

    /// <summary>The lamp position a capture tick mounts its light at — the lamp vertex
    /// transformed by the <see cref="PresentedOrientation"/> basis.</summary>
    public Vector3d PresentedLampPositionUnits(float tickFraction, bool smooth)
    {
        var orientation = PresentedOrientation(tickFraction, smooth);
        // The transposed basis turns the camera-local lamp vertex into a world offset, the same
        // way RefreshTransform does.
        var lamp = orientation.Transposed().Transform(_lampVertex);
        return new Vector3d(
            HeadPositionUnits.X + lamp.X,
            HeadPositionUnits.Y + lamp.Y,
            HeadPositionUnits.Z + lamp.Z);
    }

    public float CurrentAlpha { get; private set; }
    public float CurrentGamma { get; private set; }
    public bool IsActive { get; private set; }
    public bool IsDetection { get; set; }
    public bool IsLastDetection { get; set; }
    public int DetectionTime { get; set; }
    public bool IsExploded { get; private set; }
    public SecurityCameraBeep Beep { get; private set; }
    public bool IsMoving { get; private set; }

    public SecurityCameraLamp Lamp =>
        !IsActive
            ? SecurityCameraLamp.Off
            : IsDetection || DetectionTime > 0
                ? SecurityCameraLamp.Red
                : SecurityCameraLamp.Green;

    public bool IsLargeLampPulse => _lampPulseLarge;
    public bool IsBodyTarget { get; private set; }

    /// <summary>Packs the host state for replication.</summary>
    public ReplicatedCamera Replicate()
    {
        ReplicatedCameraCondition flags = ReplicatedCameraCondition.None;
        if (IsPowered) flags |= ReplicatedCameraCondition.Powered;
        if (IsActive) flags |= ReplicatedCameraCondition.Active;
        if (IsExploded) flags |= ReplicatedCameraCondition.Exploded;
        if (IsDetection) flags |= ReplicatedCameraCondition.Detection;
        if (IsLastDetection) flags |= ReplicatedCameraCondition.LastDetection;
        if (Beep != SecurityCameraBeep.None) flags |= ReplicatedCameraCondition.Seeing;
        if (IsBodyTarget) flags |= ReplicatedCameraCondition.Body;
        if (IsMoving) flags |= ReplicatedCameraCondition.Moving;
        return new ReplicatedCamera(
            Quantize.AngleToBits(CurrentAlpha), Quantize.AngleToBits(CurrentGamma),
            (byte)Math.Clamp(DetectionTime, 0, 255), flags);
    }

    /// <summary>
    /// The placement position is scaled by 4096 into units. Magic vertex 1 is the eye and vertex 0
    /// is the lamp; a vertex the model lacks keeps its earlier value.
    /// </summary>
    public void Bind(WorldPlacement placement)
    {
        HeadPositionUnits = placement.Position * 4096d;
        if (placement.Model.TryGetMagicVertex(1, out var viewVertex))
            _viewVertex = viewVertex;
        if (placement.Model.TryGetMagicVertex(0, out var lampVertex))
            _lampVertex = lampVertex;
        RefreshTransform();
    }

    /// <summary>
    /// Captures all mutable state except the previous angles, which ResetToLevelStart rebuilds from
    /// the current ones.
    /// </summary>
    public void MarkLevelStart()
    {
        _start = new(
            _targetGamma, _lampPulseCountdown, _scanDirection, _endDelay, _resumeScanDelay,
            _targetKey, _lampPulseLarge, IsPowered, HeadPositionUnits, CurrentAlpha, CurrentGamma,
            IsActive, IsDetection, IsLastDetection, DetectionTime, IsExploded, Beep, IsMoving,
            HolderPositionUnits, IsBodyTarget);
    }

    /// <summary>
    /// Setting the previous angles to the restored ones stops the next presented frame from
    /// interpolating across the reset.
    /// </summary>
    public void ResetToLevelStart()
    {
        var start = _start;
        _targetGamma = start.TargetGamma;
        _lampPulseCountdown = start.LampPulseCountdown;
        _scanDirection = start.ScanDirection;
        _endDelay = start.EndDelay;
        _resumeScanDelay = start.ResumeScanDelay;
        _targetKey = start.TargetKey;
        _lampPulseLarge = start.LampPulseLarge;
        IsPowered = start.IsPowered;
        HeadPositionUnits = start.HeadPositionUnits;
        CurrentAlpha = start.CurrentAlpha;
        CurrentGamma = start.CurrentGamma;
        _previousAlpha = start.CurrentAlpha;
        _previousGamma = start.CurrentGamma;
        IsActive = start.IsActive;
        IsDetection = start.IsDetection;
        IsLastDetection = start.IsLastDetection;
        DetectionTime = start.DetectionTime;
        IsExploded = start.IsExploded;
        Beep = start.Beep;
        IsMoving = start.IsMoving;
        HolderPositionUnits = start.HolderPositionUnits;
        IsBodyTarget = start.IsBodyTarget;
        RefreshTransform();
    }

    /// <summary>
    /// The Start record is used as a staging area: the level-start snapshot is set aside, the
    /// runtime state is captured into _start, each field passes through the exchange, which either
    /// writes it or returns the value it read, and the saved snapshot is put back at the end.
    /// </summary>
    void IExchangedState.Exchange(StateExchange exchange)
    {
        var restart = _start;
        MarkLevelStart();
        var runtime = _start;
        _start = new(
            exchange.Real(runtime.TargetGamma), exchange.Int(runtime.LampPulseCountdown),
            exchange.Int(runtime.ScanDirection), exchange.Int(runtime.EndDelay),
            exchange.Int(runtime.ResumeScanDelay), TargetKey: null, exchange.Bool(runtime.LampPulseLarge),
            exchange.Bool(runtime.IsPowered), exchange.Position(runtime.HeadPositionUnits),
            exchange.Real(runtime.CurrentAlpha), exchange.Real(runtime.CurrentGamma),
            exchange.Bool(runtime.IsActive), exchange.Bool(runtime.IsDetection),
            exchange.Bool(runtime.IsLastDetection), exchange.Int(runtime.DetectionTime),
            exchange.Bool(runtime.IsExploded), (SecurityCameraBeep)exchange.Int((int)runtime.Beep),
            exchange.Bool(runtime.IsMoving), exchange.Position(runtime.HolderPositionUnits),
            exchange.Bool(runtime.IsBodyTarget));
        // Only a read applies the values; writing leaves the runtime state as it was.
        if (exchange.IsReading)
            ResetToLevelStart();
        _start = restart;
    }

    /// <summary>
    /// Once exploded, the camera stays inactive: Tick and TickMirrored both require !IsExploded for
    /// IsActive.
    /// </summary>
    public void Destroy()
    {
        IsExploded = true;
        IsActive = false;
        IsDetection = false;
        DetectionTime = 0;
        Beep = SecurityCameraBeep.None;
        IsMoving = false;
    }

    public void TickMirrored(in ReplicatedCamera state)
    {
        // The last shown pose is saved before the replicated angles overwrite it, so interpolation
        // on the mirror runs from what was on screen.
        _previousAlpha = CurrentAlpha;
        _previousGamma = CurrentGamma;
        PulseLamp();
        var flags = state.Flags;
        // Destroy runs only on the change to exploded, not again on later ticks.
        if (flags.HasFlag(ReplicatedCameraCondition.Exploded) && !IsExploded) Destroy();
        IsPowered = flags.HasFlag(ReplicatedCameraCondition.Powered);
        IsActive = flags.HasFlag(ReplicatedCameraCondition.Active) && !IsExploded;
        IsDetection = flags.HasFlag(ReplicatedCameraCondition.Detection);
        IsLastDetection = flags.HasFlag(ReplicatedCameraCondition.LastDetection);
        IsBodyTarget = flags.HasFlag(ReplicatedCameraCondition.Body);
        IsMoving = flags.HasFlag(ReplicatedCameraCondition.Moving);
        DetectionTime = state.DetectionTime;
        // This rebuilds the same Beep rule that Tick uses: Suspicious before detection, then
        // BodyDetected or Detected.
        Beep = flags switch
        {
            _ when !flags.HasFlag(ReplicatedCameraCondition.Seeing) => SecurityCameraBeep.None,
            _ when !IsDetection => SecurityCameraBeep.Suspicious,
            _ when IsBodyTarget => SecurityCameraBeep.BodyDetected,
            _ => SecurityCameraBeep.Detected,
        };
        CurrentAlpha = Quantize.AngleFromBits(state.Alpha);
        CurrentGamma = Quantize.AngleFromBits(state.Gamma);
        RefreshTransform();
    }

    public void Tick(
        bool powered,
        IReadOnlyList<SecurityCameraSubject> subjects,
        WorldTraceCast? sight)
    {
        _previousAlpha = CurrentAlpha; _previousGamma = CurrentGamma;
        PulseLamp();
        // IsLastDetection keeps the previous tick's result before IsDetection is recomputed from
        // scratch.
        IsLastDetection = IsDetection;
        IsDetection = false;
        IsMoving = false;
        Beep = SecurityCameraBeep.None;
        IsActive = powered && !IsExploded;
        // The orientation and eye are read before any angle changes, so visibility and tracking
        // both use the pose from the end of the previous tick.
        var orientation = Orientation;
        var eye = ViewPositionUnits;

        if (!IsActive)
        {
            // While inactive, detection, DetectionTime and the scan state are left untouched; only
            // the pitch droops.
            CurrentAlpha = MoveTowards(CurrentAlpha, DisabledPitch, PitchStep);
            RefreshTransform();
            return;
        }

        CurrentAlpha = MoveTowards(CurrentAlpha, _cameraAlpha, PitchStep);
        SecurityCameraSubject? target = null;
        var targetIsBody = false;
        var view = new AiEyeSnapshot(eye, orientation, _viewCone, default, false);
        // The first pass accepts only dead subjects on the cameras' side, and the second only
        // living subjects that are not, so bodies take priority. In both passes the camera's own
        // task, anything outside the cone and anything occluded are skipped, and the first match
        // wins.
        foreach (var bodyTarget in new[] { true, false })
            foreach (var subject in subjects)
            {
                if (target is not null || (bodyTarget
                        ? !subject.CamerasSide || subject.Alive
                        : subject.CamerasSide || !subject.Alive) ||
                    ReferenceEquals(subject.Task, Task) || !view.IsVisible(subject.Mark) ||
                    IsOccluded(sight, eye, subject.Mark, subject.Task)) continue;
                target = subject;
                targetIsBody = bodyTarget;
                break;
            }
        if (target is { } current)
        {
            if (!Equals(_targetKey, current.Key))
            {
                _targetKey = current.Key;
                // A body gives DetectionTime 0, which means detection on this same tick. A live
                // subject starts the 90-tick countdown.
                DetectionTime = targetIsBody ? 0 : DetectionDelayTicks;
            }
            if (DetectionTime > 0) DetectionTime--;
            if (DetectionTime == 0) IsDetection = true;
            IsBodyTarget = targetIsBody;
            Beep = !IsDetection ? SecurityCameraBeep.Suspicious :
                targetIsBody ? SecurityCameraBeep.BodyDetected : SecurityCameraBeep.Detected;
            Track(current.Mark, eye, orientation);
        }
        else
        {
            // With nothing in view, the countdown is dropped at once, so an interrupted sighting
            // starts again from 90.
            DetectionTime = 0;
            IsBodyTarget = false;
            if (_targetKey is not null) { _targetKey = null; _resumeScanDelay = ResumeScanDelayTicks; }
            if (_resumeScanDelay > 0) _resumeScanDelay--;
            if (_resumeScanDelay == 0) Scan();
        }
        RefreshTransform();
    }

    /// <summary>
    /// The countdown runs from 7 down to 0 and then resets, so _lampPulseLarge flips every 8 calls.
    /// </summary>
    private void PulseLamp()
    {
        if (_lampPulseCountdown > 0)
        {
            _lampPulseCountdown--;
            return;
        }
        _lampPulseCountdown = 7;
        _lampPulseLarge = !_lampPulseLarge;
    }

    /// <summary>Whether a world trace from the camera's eye to the target is blocked.
    /// Without a trace provider nothing is occluded.</summary>
    private bool IsOccluded(
        WorldTraceCast? sight,
        Vector3d origin,
        Vector3d target,
        GameTask subject)
    {
        if (sight is null) return false;
        var request = new WorldTraceRequest(origin, target, WorldTraceMask.World, Task, subject,
            false, true, null, false);
        return sight(in request, out _);
    }

    /// <summary>Turns the camera yaw from the world-space direction to the
    /// target: it projects that direction into the camera's basis, takes
    /// <c>-atan2(lateral, forward)</c>, ignores the angle inside the dead zone, and
    /// otherwise steps by at most <see cref="TrackingStep"/> rad per tick.</summary>
    private void Track(
        Vector3d target,
        Vector3d origin,
        Matrix3f orientation)
    {
        var world = target - origin;
        // Lateral uses the first column of the basis (M11, M21, M31) and forward uses the second.
        // A target dead ahead has lateral 0 and a turn of 0.
        var lateral = orientation.M31 * world.Z + orientation.M21 * world.Y + orientation.M11 * world.X;
        var forward = orientation.M32 * world.Z + orientation.M22 * world.Y + orientation.M12 * world.X;
        var turn = (float)-Math.Atan2(lateral, forward);
        if (MathF.Abs(turn) <= TrackingDeadZone)
            return;
        var previous = CurrentGamma;
        // A turn of 0.5 rad moves the yaw by only 0.01309. When the yaw is pinned at a limit it
        // does not change, and IsMoving stays false.
        CurrentGamma = Math.Clamp(
            CurrentGamma + Math.Clamp(turn, -TrackingStep, TrackingStep),
            -_rightLimit,
            _leftLimit);
        IsMoving = CurrentGamma != previous;
    }

    /// <summary>Sweeps between the yaw limits, pausing at each end; the first leg
    /// heads for the left limit.</summary>
    private void Scan()
    {
        // The first call sets up the sweep toward the left limit.
        if (_scanDirection == 0)
        {
            _scanDirection = 1;
            _targetGamma = _leftLimit;
        }
        // While pausing at an end, the tick only counts the pause down and does not move the yaw.
        if (_endDelay > 0) { _endDelay--; return; }
        var previous = CurrentGamma;
        CurrentGamma = MoveTowards(CurrentGamma, _targetGamma, _scanStep);
        IsMoving = CurrentGamma != previous;
        if (CurrentGamma != _targetGamma) return;
        // Arriving exactly at the target, which MoveTowards guarantees by never overshooting,
        // starts the end pause and reverses the leg.
        _endDelay = _endDelayTicks;
        if (_scanDirection == -1) { _scanDirection = 1; _targetGamma = _leftLimit; }
        else { _scanDirection = -1; _targetGamma = -_rightLimit; }
    }

    private void RefreshTransform()
    {
        // The yaw is the sum of the holder, mount and tracked gammas, and roll is always 0.
        Orientation = Matrix3f.FromEngineEulerAngles(
            CurrentAlpha, 0f, _holderGamma + _cameraGamma + CurrentGamma);
        var view = Orientation.Transposed().Transform(_viewVertex);
        var lamp = Orientation.Transposed().Transform(_lampVertex);
        ViewPositionUnits = new Vector3d(
            HeadPositionUnits.X + view.X,
            HeadPositionUnits.Y + view.Y,
            HeadPositionUnits.Z + view.Z);
        LampPositionUnits = new Vector3d(
            HeadPositionUnits.X + lamp.X,
            HeadPositionUnits.Y + lamp.Y,
            HeadPositionUnits.Z + lamp.Z);
    }

    /// <summary>
    /// Moves by at most one step without overshooting: a value of 0 toward 0.1 with a step of
    /// 0.0436 gives 0.0436, and with a step of 0.2 gives 0.1.
    /// </summary>
    private static float MoveTowards(float value, float target, float step)
    {
        if (value < target)
            return MathF.Min(value + step, target);
        return value > target ? MathF.Max(value - step, target) : value;
    }

    /// <summary>
    /// IEEERemainder wraps the difference into [-π, π], so the shorter way round is taken: going
    /// from 3.0 to -3.0 gives a difference of about 0.283, which crosses π rather than sweeping
    /// back through 0.
    /// </summary>
    private static float LerpAngle(float from, float to, float amount) =>
        from + MathF.IEEERemainder(to - from, 2f * MathF.PI) * amount;

    /// <summary>
    /// Shared snapshot layout for level restart and for Exchange; its field order must match both
    /// constructor calls.
    /// </summary>
    private readonly record struct Start(
        float TargetGamma,
        int LampPulseCountdown,
        int ScanDirection,
        int EndDelay,
        int ResumeScanDelay,
        object? TargetKey,
        bool LampPulseLarge,
        bool IsPowered,
        Vector3d HeadPositionUnits,
        float CurrentAlpha,
        float CurrentGamma,
        bool IsActive,
        bool IsDetection,
        bool IsLastDetection,
        int DetectionTime,
        bool IsExploded,
        SecurityCameraBeep Beep,
        bool IsMoving,
        Vector3d HolderPositionUnits,
        bool IsBodyTarget);
    private Start _start;
}
