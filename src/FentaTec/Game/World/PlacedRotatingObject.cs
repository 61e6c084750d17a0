using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Objects;
using FentaTec.Game.Saves;

namespace FentaTec.Game.World;
/// <summary>Magic_ObjectRot: a placed object turning on its own X/Y/Z axes, its speeds moving toward their
/// targets and its angles accumulating across updates. A weapon hit stops the Z spin of a non-task object
/// and breaks a destructable one.</summary>
public sealed class PlacedRotatingObject : IExchangedState, ISavedState {
    private const float DeltaTime = 1.0f / 30.0f;   // one 30 Hz tick
    /// <summary>
    /// This is a snapshot taken by MarkLevelStart. Exchange also uses it as scratch space and then
    /// puts it back.
    /// </summary>
    private (float TargetSpeedX, float TargetSpeedY, float TargetSpeedZ, float CurrentSpeedX, float CurrentSpeedY,
        float CurrentSpeedZ, float AngleX, float AngleY, float AngleZ, bool IsActive, bool IsBroken) _start;
    public WorldPlacement Placement { get; }
    public GameTask Owner => Placement.Owner;
    public Vector3d Position => Placement.Position;
    public Matrix3f BaseOrientation { get; }   // the placement's orientation at construction
    public float TargetSpeedX { get; set; } public float TargetSpeedY { get; set; } public float TargetSpeedZ { get; set; }
    public float CurrentSpeedX { get; set; } public float CurrentSpeedY { get; set; } public float CurrentSpeedZ { get; set; }
    public float AccelX { get; }
    public float AccelY { get; }
    public float AccelZ { get; }
    public float AngleX { get; private set; } public float AngleY { get; private set; } public float AngleZ { get; private set; }
    public float PreviousAngleX { get; private set; }   // the angle before the last tick, for presentation smoothing
    public float PreviousAngleY { get; private set; }
    public float PreviousAngleZ { get; private set; }
    public string OnExpression { get; }
    public bool IsActive { get; set; }     // spinning, false when parked
    public string Sound { get; }           // the loop sample, empty when silent
    public Matrix3f CurrentOrientation { get; private set; }
    public PlacedRotatingObject(WorldPlacement placement, float speedX, float speedY, float speedZ,
            float accelX = 0, float accelY = 0, float accelZ = 0, string onExpression = "", bool isActive = true,
            string sound = "") {
        ArgumentNullException.ThrowIfNull(placement);
        Placement = placement;
        BaseOrientation = placement.Orientation;
        TargetSpeedX = speedX;
        TargetSpeedY = speedY;
        TargetSpeedZ = speedZ;
        MaxSpeedX = speedX;
        MaxSpeedY = speedY;
        MaxSpeedZ = speedZ;
        CurrentSpeedX = speedX;
        CurrentSpeedY = speedY;
        CurrentSpeedZ = speedZ;
        AccelX = accelX;
        AccelY = accelY;
        AccelZ = accelZ;
        OnExpression = onExpression ?? string.Empty;
        IsActive = isActive;
        Sound = sound ?? string.Empty;
        CurrentOrientation = BaseOrientation;
    }
    public float MaxSpeedX { get; }   // the placed target speed = the rotation
    public float MaxSpeedY { get; }   // sounds' full-speed reference
    public float MaxSpeedZ { get; }
    public float SoundLevel => IsRotatingObjectTask
        ? FentaTec.Game.Objects.RotationRule.SoundLevel(
            CurrentSpeedX, CurrentSpeedY, CurrentSpeedZ, MaxSpeedX, MaxSpeedY, MaxSpeedZ)
        : CurrentSpeedZ / MaxSpeedZ is var ratio && ratio >= 0 ? Math.Min(ratio, 1) : 0;   // NaN or negative -> 0
    /// <summary>true for an object run as a rotating-object task; otherwise a weapon hit stops its Z spin.</summary>
    public bool IsRotatingObjectTask { get; init; }
    public bool IsDestructable { get; init; }   // a weapon hit breaks it
    public bool IsBroken { get; private set; }  // latched once a destructable is hit
    /// <summary>Records the current speeds, angles and flags as the level-start state.</summary>
    public void MarkLevelStart() => _start = (TargetSpeedX, TargetSpeedY, TargetSpeedZ, CurrentSpeedX, CurrentSpeedY, CurrentSpeedZ,
        AngleX, AngleY, AngleZ, IsActive, IsBroken);
    /// <summary>Restores the level-start state, with no pending smoothing.</summary>
    public void ResetToLevelStart() {
        (TargetSpeedX, TargetSpeedY, TargetSpeedZ) = (_start.TargetSpeedX, _start.TargetSpeedY, _start.TargetSpeedZ);
        (CurrentSpeedX, CurrentSpeedY, CurrentSpeedZ) = (_start.CurrentSpeedX, _start.CurrentSpeedY, _start.CurrentSpeedZ);
        (AngleX, AngleY, AngleZ) = (_start.AngleX, _start.AngleY, _start.AngleZ);
        (PreviousAngleX, PreviousAngleY, PreviousAngleZ) = (_start.AngleX, _start.AngleY, _start.AngleZ);
        IsActive = _start.IsActive;
        IsBroken = _start.IsBroken;
        // The previous angles are set equal to the current ones so that smoothing after a reset
        // draws no sweep from stale angles.
        CurrentOrientation = ComputeOrientation(AngleX, AngleY, AngleZ);
    }
    void IExchangedState.Exchange(StateExchange exchange) {
        // The current state is exchanged by snapshotting it into _start. Saving the real
        // level-start first keeps it from being overwritten by save data.
        var levelStart = _start;
        MarkLevelStart();
        // The order of the fields here is the record layout, so reading and writing have to stay
        // in the same order.
        _start = (exchange.Real(_start.TargetSpeedX), exchange.Real(_start.TargetSpeedY), exchange.Real(_start.TargetSpeedZ),
            exchange.Real(_start.CurrentSpeedX), exchange.Real(_start.CurrentSpeedY), exchange.Real(_start.CurrentSpeedZ),
            exchange.Real(_start.AngleX), exchange.Real(_start.AngleY), exchange.Real(_start.AngleZ),
            exchange.Bool(_start.IsActive), exchange.Bool(_start.IsBroken));
        // On a read, the exchanged values are applied through the reset path, which also rebuilds
        // the orientation and clears smoothing.
        if (exchange.IsReading) ResetToLevelStart();
        _start = levelStart;
    }
    public void WeaponHit() {
        if (!IsRotatingObjectTask) {
            // A hit on an object that is not a task only zeroes the target. The spin then runs
            // down through Tick's acceleration, so it can take more than one tick to stop.
            TargetSpeedZ = 0;
            return;
        }
        if (IsDestructable) IsBroken = true;
    }
    public void TickRotatingObject(bool switchedOff) {
        // The previous angles are captured before anything changes, so that PresentedOrientation
        // can interpolate across this tick.
        PreviousAngleX = AngleX;
        PreviousAngleY = AngleY;
        PreviousAngleZ = AngleZ;
        if (switchedOff || IsBroken) {
            // The targets are zeroed and left at zero, so a switch-off or break lasts past this
            // tick. IsActive is then taken from the targets that remain.
            TargetSpeedX = 0;
            TargetSpeedY = 0;
            TargetSpeedZ = 0;
        }
        IsActive = TargetSpeedX != 0 || TargetSpeedY != 0 || TargetSpeedZ != 0;
        CurrentSpeedX = StepSpeed(CurrentSpeedX, TargetSpeedX, AccelX);
        CurrentSpeedY = StepSpeed(CurrentSpeedY, TargetSpeedY, AccelY);
        CurrentSpeedZ = StepSpeed(CurrentSpeedZ, TargetSpeedZ, AccelZ);
        AngleX = StepAngle(AngleX, CurrentSpeedX);
        AngleY = StepAngle(AngleY, CurrentSpeedY);
        AngleZ = StepAngle(AngleZ, CurrentSpeedZ);
        CurrentOrientation = ComputeOrientation(AngleX, AngleY, AngleZ);
    }
    public void Tick(bool powered) {
        PreviousAngleX = AngleX;
        PreviousAngleY = AngleY;
        PreviousAngleZ = AngleZ;
        // Unlike the task path, an unpowered tick leaves the targets in place, so the speeds ramp
        // back up once power returns.
        IsActive = powered;
        var targetX = powered ? TargetSpeedX : 0;
        var targetY = powered ? TargetSpeedY : 0;
        var targetZ = powered ? TargetSpeedZ : 0;
        // no acceleration means the speed jumps straight to its target
        CurrentSpeedX = MoveTowards(CurrentSpeedX, targetX, AccelX > 0 ? AccelX * DeltaTime : float.MaxValue);
        CurrentSpeedY = MoveTowards(CurrentSpeedY, targetY, AccelY > 0 ? AccelY * DeltaTime : float.MaxValue);
        CurrentSpeedZ = MoveTowards(CurrentSpeedZ, targetZ, AccelZ > 0 ? AccelZ * DeltaTime : float.MaxValue);
        // The angles are in degrees at speed in degrees per second. For example, 90°/s for one
        // 1/30 s tick adds 3°.
        AngleX = WrapDegrees(AngleX + CurrentSpeedX * DeltaTime);
        AngleY = WrapDegrees(AngleY + CurrentSpeedY * DeltaTime);
        AngleZ = WrapDegrees(AngleZ + CurrentSpeedZ * DeltaTime);
        CurrentOrientation = ComputeOrientation(AngleX, AngleY, AngleZ);
    }
    /// <summary>The orientation to draw: the current one, or one between the previous and current angles
    /// at <paramref name="tickFraction"/> (clamped to 0..1) when smoothing.</summary>
    public Matrix3f PresentedOrientation(float tickFraction, bool smooth) {
        if (!smooth) return CurrentOrientation;
        var t = Math.Clamp(tickFraction, 0f, 1f);
        return ComputeOrientation(LerpDegrees(PreviousAngleX, AngleX, t), LerpDegrees(PreviousAngleY, AngleY, t),
            LerpDegrees(PreviousAngleZ, AngleZ, t));
    }
    private Matrix3f ComputeOrientation(float x, float y, float z) => RotationRule.Orientation(BaseOrientation, x, y, z);
    private static float StepSpeed(float current, float target, float acceleration)
        => RotationRule.StepSpeed(current, target, acceleration);
    private static float StepAngle(float angle, float speed) => RotationRule.StepAngle(angle, speed);
    private static float MoveTowards(float current, float target, float maxDelta) {
        if (current < target) return MathF.Min(current + maxDelta, target);
        if (current > target) return MathF.Max(current - maxDelta, target);
        return target;
    }
    private static float WrapDegrees(float degrees) {
        // The C# % operator keeps the sign of the dividend, so -30 % 360 gives -30, which this
        // lifts to 330.
        var wrapped = degrees % 360f;
        if (wrapped < 0) wrapped += 360f;
        return wrapped;
    }
    /// <summary>Interpolates along the shorter way round the circle.</summary>
    private static float LerpDegrees(float from, float to, float t) {
        // For example, going from 350 to 10 gives a delta of -340, which becomes +20. At t = 0.5
        // that gives 360, which wraps to 0.
        var delta = (to - from) % 360f;
        if (delta > 180f) delta -= 360f;
        else if (delta < -180f) delta += 360f;
        return WrapDegrees(from + delta * t);
    }
}
