/*
 * Simulates one pole camera at 30 ticks per second. The constructor reads its declaration: degrees
 * become radians, seconds become ticks and metres are scaled by 4096. Bind then replaces the
 * declared head position with the placement and picks up the model's view and lamp vertices. Each
 * Tick works out power, moves the pitch, searches the subjects for a body or a live soldier and
 * then either tracks that target or scans between the limits. RefreshTransform recomputes the
 * orientation and the derived points after each change. PresentedOrientation blends the angles
 * saved at the start of Tick with the current ones for rendering between ticks.
 */
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Ai;

/// <summary>
/// A placed pole camera, simulated from its declaration.
/// </summary>
public sealed class SecurityCamera
{
    /// <summary>
    /// The pitch moves by at most PitchStep per tick. An unpowered or destroyed camera droops
    /// toward DisabledPitch.
    /// </summary>
    private const float DegreesToRadians = MathF.PI / 180f;
    private const float PitchStep = 2.5f * DegreesToRadians;
    private const float DisabledPitch = -75f * DegreesToRadians;

    /// <summary>
    /// Bearings no larger than TrackingDeadZone leave the camera still. Larger bearings turn it by
    /// at most TrackingStep per tick.
    /// </summary>
    private const float TrackingDeadZone = 0.08726646f;
    private const float TrackingStep = 0.01308997f;

    /// <summary>
    /// At 30 ticks per second, a live soldier must stay the same target for 90 ticks before
    /// detection. Scanning resumes on the 60th tick without a target.
    /// </summary>
    private const int DetectionDelayTicks = 3 * 30;
    private const int ResumeScanDelayTicks = 2 * 30;

    internal const float StandingTargetHeight = 2828.8f;
    internal const float CrouchingTargetHeight = 1433.6f;

    /// <summary>
    /// The swing angle is the sum of _holderGamma, _cameraGamma and CurrentGamma. _rightLimit and
    /// _leftLimit bound CurrentGamma to [-right, +left].
    /// </summary>
    private readonly float _holderGamma;
    private readonly float _cameraGamma;
    private readonly float _cameraAlpha;
    private readonly float _rightLimit;
    private readonly float _leftLimit;
    private readonly float _scanStep;
    private readonly int _endDelayTicks;
    private readonly AiSnapshotCone _viewCone;

    /// <summary>
    /// _viewVertex and _lampVertex are model-space offsets from the head, and stay zero until Bind
    /// finds them.
    /// </summary>
    private Vector3f _viewVertex;
    private Vector3f _lampVertex;
    private float _targetGamma;
    private int _lampPulseCountdown;
    /// <summary>
    /// A _scanDirection of 0 means the scan has not started. _endDelay counts the dwell ticks at
    /// each end of the sweep.
    /// </summary>
    private int _scanDirection;
    private int _endDelay;
    private int _resumeScanDelay;
    private object? _targetKey;
    private bool _lampPulseLarge;
    /// <summary>
    /// Angles saved at the start of each Tick, used by PresentedOrientation for interpolation.
    /// </summary>
    private float _previousAlpha;
    private float _previousGamma;

    internal SecurityCamera(DeclaredTask task)
    {
        Task = task;
        OnExpression = DeclaredTaskValues.TextTrimmed(task, "On Expression");
        HeadModelName = DeclaredTaskValues.TextTrimmed(task, WorldScene.SecurityCameraModelParameters[1]);
        if (HeadModelName.Length == 0)
        {
            HeadModelName = WorldScene.SecurityCameraModels[1];
        }

        _holderGamma = DeclaredTaskValues.RealFromFloatOrDouble(task, "Holder Gamma");
        _cameraAlpha = DeclaredTaskValues.RealFromFloatOrDouble(task, "Camera Alpha");
        _cameraGamma = DeclaredTaskValues.RealFromFloatOrDouble(task, "Camera Gamma");
        // Missing values default to 45°, 45°/s and 1 s. For example, 45°/s becomes 1.5° per tick,
        // and a 1 s delay becomes 30 ticks. A negative delay clamps to 0.
        _rightLimit = DeclaredTaskValues.IntWidening(task, "Rotate Gamma Right (d)", 45) * DegreesToRadians;
        _leftLimit = DeclaredTaskValues.IntWidening(task, "Rotate Gamma Left (d)", 45) * DegreesToRadians;
        _scanStep = DeclaredTaskValues.IntWidening(task, "Rotate Gamma Speed (d/s)", 45) * DegreesToRadians / 30f;
        _endDelayTicks = Math.Max(0, (int)(DeclaredTaskValues.RealFromFloatOrDouble(task, "Gamma Delay (s)", 1f) * 30f));
        // The cone takes half-widths, so the default 90° gives π/4 on each side.
        double angularHalfWidth = DeclaredTaskValues.IntWidening(task, "Viewcone Alpha (d)", 90) / 2.0 * Math.PI / 180.0;
        double verticalHalfWidth = DeclaredTaskValues.IntWidening(task, "Viewcone Gamma (d)", 90) / 2.0 * Math.PI / 180.0;
        double range = DeclaredTaskValues.RealFromFloatOrDouble(task, "Viewcone length (m)", 10f) * 4096.0;
        _viewCone = new AiSnapshotCone(angularHalfWidth, verticalHalfWidth, range);
        // Unlike the cone, this keeps the full width in radians, not the half.
        ViewconeAngle = DeclaredTaskValues.IntWidening(task, "Viewcone Gamma (d)", 90) * DegreesToRadians;
        ViewconeLength = DeclaredTaskValues.RealFromFloatOrDouble(task, "Viewcone length (m)", 10f) * 4096f;
        CurrentAlpha = _cameraAlpha;
        _previousAlpha = CurrentAlpha;
        // CurrentGamma is still 0 here, so the first interpolation starts from the declared swing.
        _previousGamma = CurrentGamma;
        // The declared holder position serves as the head until Bind supplies the placement.
        // HolderPositionUnits keeps the declared value.
        HeadPositionUnits = DeclaredTaskValues.Vector(task, "Holder Position", Vector3d.Zero);
        HolderPositionUnits = HeadPositionUnits;
        // The vertices are still zero here, so the view and lamp positions equal the head position
        // until Bind.
        RefreshTransform();
    }

    public DeclaredTask Task { get; }
    public float ViewconeAngle { get; }
    public double ViewconeLength { get; }
    public string OnExpression { get; }
    public bool IsPowered { get; internal set; }
    public string HeadModelName { get; }
    public Vector3d HeadPositionUnits { get; private set; }

    public Vector3d ViewPositionUnits { get; private set; }
    public Vector3d LampPositionUnits { get; private set; }
    public Matrix3f Orientation { get; private set; }

    /// <summary>
    /// Interpolates the state between two ticks. The object is advanced at 30 Hz, while the
    /// renderer chooses whether to display that quantized model or an intermediate pose.
    /// Angular interpolation takes the short signed step.
    /// </summary>
    public Matrix3f PresentedOrientation(float tickFraction, bool smooth)
    {
        // With smoothing off, the fraction is 1 and the current tick's pose is shown.
        float fraction = smooth ? Math.Clamp(tickFraction, 0f, 1f) : 1f;
        float alpha = _previousAlpha + ((CurrentAlpha - _previousAlpha) * fraction);
        float shortGamma = LerpAngle(_previousGamma, CurrentGamma, fraction);
        return Matrix3f.FromEngineEulerAngles(alpha, 0f, _holderGamma + _cameraGamma + shortGamma);
    }

    public Vector3d PresentedLampPositionUnits(float tickFraction, bool smooth)
    {
        Matrix3f orientation = PresentedOrientation(tickFraction, smooth);
        // The transposed orientation turns the model-space lamp offset into a world offset, the
        // same way RefreshTransform does.
        Vector3f vertex = orientation.Transposed().Transform(_lampVertex);
        return new Vector3d(
            HeadPositionUnits.X + vertex.X,
            HeadPositionUnits.Y + vertex.Y,
            HeadPositionUnits.Z + vertex.Z);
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
    /// <summary>
    /// The lamp is red while detected and also while a soldier countdown is running. It is green
    /// only when there is neither.
    /// </summary>
    public SecurityCameraLamp Lamp => !IsActive
        ? SecurityCameraLamp.Off
        : !IsDetection && DetectionTime <= 0
            ? SecurityCameraLamp.Green
            : SecurityCameraLamp.Red;

    /// <summary>
    /// The lamp's pulse alternates between small and large every eight ticks.
    /// </summary>
    public bool IsLargeLampPulse => _lampPulseLarge;

    internal void Bind(WorldPlacement placement)
    {
        // The placement position is scaled by 4096 into the same units as the declared position.
        HeadPositionUnits = placement.Position * 4096.0;
        // Magic vertex 1 is the view point and 0 is the lamp. A missing vertex keeps its earlier
        // value.
        if (placement.Model.TryGetMagicVertex(1, out Vector3f viewVertex))
        {
            _viewVertex = viewVertex;
        }

        if (placement.Model.TryGetMagicVertex(0, out Vector3f lampVertex))
        {
            _lampVertex = lampVertex;
        }

        RefreshTransform();
    }

    /// <summary>
    /// IsExploded never resets, so every later Tick keeps the camera inactive and drooping.
    /// </summary>
    internal void Destroy()
    {
        IsExploded = true;
        IsActive = false;
        IsDetection = false;
        DetectionTime = 0;
        Beep = SecurityCameraBeep.None;
        IsMoving = false;
    }

    public Vector3d HolderPositionUnits { get; private set; }
    public bool IsBodyTarget { get; private set; }

    internal void Tick(bool powered, IReadOnlyList<SecurityCameraSubject> subjects, WorldTraceCast? sight)
    {
        // Saved before any change this tick, so rendering can blend from the last tick's pose.
        _previousAlpha = CurrentAlpha;
        _previousGamma = CurrentGamma;

        if (_lampPulseCountdown > 0)
        {
            _lampPulseCountdown--;
        }
        else
        {
            _lampPulseCountdown = 7;
            _lampPulseLarge = !_lampPulseLarge;
        }

        IsLastDetection = IsDetection;
        IsDetection = false;
        IsMoving = false;
        Beep = SecurityCameraBeep.None;
        IsActive = powered && !IsExploded;
        // The search uses the pose from the end of the last tick, not the one this tick will
        // produce.
        Matrix3f orientation = Orientation;
        Vector3d origin = ViewPositionUnits;

        if (!IsActive)
        {
            // While inactive, only the pitch moves. Gamma, the target key and the timers are left
            // as they are.
            CurrentAlpha = MoveTowards(CurrentAlpha, DisabledPitch, PitchStep);
            RefreshTransform();
            return;
        }

        CurrentAlpha = MoveTowards(CurrentAlpha, _cameraAlpha, PitchStep);
        SecurityCameraSubject? target = null;
        bool body = false;
        var eye = new AiEyeSnapshot(
            origin,
            orientation,
            _viewCone,
            default,
            false);
        // Pass 0 looks for dead bodies on the camera's side, pass 1 for live soldiers on the other
        // side. A body found in pass 0 ends the search, so it wins over a live soldier in view.
        for (int pass = 0; pass < 2 && target is null; pass++)
        {
            bool bodies = pass == 0;
            foreach (SecurityCameraSubject candidate in subjects)
            {
                // Pass 0 accepts only dead subjects on the camera's side. Pass 1 accepts only live
                // subjects on the other side.
                bool sameChannel = bodies
                    ? candidate.CamerasSide && !candidate.Alive
                    : !candidate.CamerasSide && candidate.Alive;
                // Skips the camera's own task, subjects outside the cone, and subjects whose line
                // of sight is blocked.
                if (!sameChannel
                   || ReferenceEquals(candidate.Task, Task)
                   || !eye.IsVisible(candidate.Mark)
                   || IsOccluded(sight, origin, candidate.Mark, candidate.Task))
                {
                    continue;
                }
                target = candidate;
                body = bodies;
                break;
            }
        }
        if (target is SecurityCameraSubject caughtTarget)
        {
            // A new key restarts the timer: a body gets 0 and is detected this tick, a soldier
            // gets 90. The decrement below runs this tick too, so detection lands on the 90th
            // straight tick.
            if (!Equals(_targetKey, caughtTarget.Key))
            {
                _targetKey = caughtTarget.Key;
                DetectionTime = body ? 0 : DetectionDelayTicks;
            }

            if (DetectionTime > 0)
            {
                DetectionTime--;
            }

            if (DetectionTime == 0)
            {
                IsDetection = true;
            }

            IsBodyTarget = body;
            // Alert sounds while the countdown runs. After that the beep tells a body from a
            // soldier.
            Beep = IsDetection
                ? body ? SecurityCameraBeep.Body : SecurityCameraBeep.Soldier
                : SecurityCameraBeep.Alert;
            Track(caughtTarget.Mark, origin, orientation);
        }
        else
        {
            DetectionTime = 0;
            IsBodyTarget = false;
            // Only the tick that loses a target arms the resume delay. Because it is decremented
            // this same tick, scanning restarts 60 ticks later.
            if (_targetKey is not null)
            {
                _targetKey = null;
                _resumeScanDelay = ResumeScanDelayTicks;
            }

            if (_resumeScanDelay > 0)
            {
                _resumeScanDelay--;
            }

            if (_resumeScanDelay == 0)
            {
                Scan();
            }
        }

        RefreshTransform();
    }

    /// <summary>
    /// Projects the offset to the target onto two axes of the current orientation and turns it into
    /// a signed bearing. Gamma then steps by at most TrackingStep and stays within [-right, +left].
    /// IsMoving stays false when the camera is pinned at a limit.
    /// </summary>
    private void Track(Vector3d target, Vector3d origin, Matrix3f orientation)
    {
        Vector3d delta = target - origin;
        double viewward = orientation.M31 * delta.Z + orientation.M21 * delta.Y + orientation.M11 * delta.X;
        double up = orientation.M32 * delta.Z + orientation.M22 * delta.Y + orientation.M12 * delta.X;
        float bearing = (float)-Math.Atan2(viewward, up);
        if (Math.Abs(bearing) <= TrackingDeadZone)
        {
            return;
        }

        float previous = CurrentGamma;
        CurrentGamma = Math.Clamp(CurrentGamma + Math.Clamp(bearing, -TrackingStep, TrackingStep), -_rightLimit, _leftLimit);
        IsMoving = CurrentGamma != previous;
    }

    /// <summary>
    /// The first scan heads for +left. On arrival it dwells for _endDelayTicks and then reverses.
    /// For example, with 45° limits and 1.5° per tick, it takes 30 ticks from 0 to +45° and 60
    /// ticks back to -45°. After tracking, it resumes toward the stored end.
    /// </summary>
    private void Scan()
    {
        if (_scanDirection == 0)
        {
            _scanDirection = 1;
            _targetGamma = _leftLimit;
        }

        if (_endDelay > 0)
        {
            _endDelay--;
            return;
        }

        float previous = CurrentGamma;
        // MoveTowards lands exactly on the target, so the equality test below reliably detects
        // arrival.
        CurrentGamma = MoveTowards(CurrentGamma, _targetGamma, _scanStep);
        IsMoving = CurrentGamma != previous;
        if (CurrentGamma != _targetGamma)
        {
            return;
        }

        _endDelay = _endDelayTicks;
        if (_scanDirection == -1)
        {
            _scanDirection = 1;
            _targetGamma = _leftLimit;
        }
        else
        {
            _scanDirection = -1;
            _targetGamma = -_rightLimit;
        }
    }

    /// <summary>
    /// With no trace delegate nothing counts as occluded. The hit details are discarded; only
    /// whether the trace reported a hit matters.
    /// </summary>
    private bool IsOccluded(WorldTraceCast? sight, Vector3d origin, Vector3d target, GameTask? subject) =>
        sight is not null && sight(new WorldTraceRequest(origin, target, WorldTraceMask.World, Task, subject, false, true), out _);

    private void RefreshTransform()
    {
        Orientation = Matrix3f.FromEngineEulerAngles(
            CurrentAlpha, 0f, _holderGamma + _cameraGamma + CurrentGamma);
        Vector3f viewVertex = Orientation.Transposed().Transform(_viewVertex);
        Vector3f lampVertex = Orientation.Transposed().Transform(_lampVertex);
        ViewPositionUnits = new Vector3d(
            HeadPositionUnits.X + viewVertex.X,
            HeadPositionUnits.Y + viewVertex.Y,
            HeadPositionUnits.Z + viewVertex.Z);
        LampPositionUnits = new Vector3d(
            HeadPositionUnits.X + lampVertex.X,
            HeadPositionUnits.Y + lampVertex.Y,
            HeadPositionUnits.Z + lampVertex.Z);
    }

    /// <summary>
    /// Steps toward the target without overshooting, and returns the value unchanged when it
    /// already equals the target.
    /// </summary>
    private static float MoveTowards(float value, float target, float step)
    {
        if (value < target)
        {
            return MathF.Min(value + step, target);
        }

        return value > target ? MathF.Max(value - step, target) : value;
    }

    private static float LerpAngle(float from, float to, float amount)
    {
        // IEEERemainder maps the difference into [-π, π]. For example, from 3.0 to -3.0 the
        // difference is -6.0, which becomes about 0.283, so halfway is about 3.14 instead of 0.
        float shortStep = MathF.IEEERemainder(to - from, MathF.PI * 2f);
        return from + (shortStep * amount);
    }
}
