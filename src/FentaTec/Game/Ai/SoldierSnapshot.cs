namespace FentaTec.Game.Ai;

using FentaTec.Core.Numerics;
using FentaTec.Game.World;

/// <summary>
/// The read-only frame the combat managers reason over: one soldier's name,
/// position, whether he is a corpse, his animation, and how much health he
/// has left.
/// </summary>
/// <remarks>
/// The managers need nothing else about a soldier in combat - who it is, where
/// it is, and whether he is already dead - so handing them this value type
/// keeps the AI core pure and testable.
/// </remarks>
public readonly record struct SoldierSnapshot(
    string Name,
    Vector3d Position,
    bool IsDead,
    int Animation,
    float HealthFraction,
    bool IsCutsceneActor);


/// <summary>
/// A vehicle's weapon in motion: a gun barrel that tracks the target at the
/// mount's rates and fires once it is lined up.
/// </summary>
/// <remarks>
/// <para>
/// The simulated pose servos at the mount's rates toward the target and
/// clamps at the limits the data gives.
/// </para>
/// <para>
/// Where the yaw limit spans a full turn or more, the yaw is unlimited and the
/// barrel turns the short way round.
/// </para>
/// </remarks>
public sealed class VehicleGunTurret
{
    /// <summary>How many aiming ticks a turret holds its pose once the target breaks.</summary>
    public const int LostTargetHoldTicks = 90;

    /// <summary>How close a barrel must be to its aim at the target to fire, in radians.</summary>
    /// <remarks>5 degrees.</remarks>
    public const float FireToleranceRadians = 5f * MathF.PI / 180f;

    /// <summary>The tick rate a servo's rate is quoted per second of.</summary>
    private const float Frequency = 30f;

    /// <summary>Degrees to radians.</summary>
    private const float DegreesToRadians = MathF.PI / 180f;

    private readonly float _yawLimit;
    private readonly float _maximumPitch;
    private readonly float _minimumPitch;
    private readonly float _pitchRate;
    private readonly float _yawRate;
    private readonly float _spinRate;
    private readonly double _minimumRangeSquared;

    private bool _hadTarget;
    private int _holdTicks;
    private float _heldPitch;
    private float _heldYaw;

    public VehicleGunTurret(MagicGunMount mount)
    {
        ArgumentNullException.ThrowIfNull(mount);
        Mount = mount;
        _yawLimit = mount.YawLimitDegrees * DegreesToRadians;
        _maximumPitch = mount.MaximumPitchDegrees * DegreesToRadians;
        _minimumPitch = mount.MinimumPitchDegrees * DegreesToRadians;
        // Rates are quoted per second and applied once per tick, so 90 degrees a second moves the
        // barrel 3 degrees, about 0.0524 radians, per tick.
        _pitchRate = mount.PitchRateDegreesPerSecond * DegreesToRadians * (1f / Frequency);
        _yawRate = mount.YawRateDegreesPerSecond * DegreesToRadians * (1f / Frequency);
        _spinRate = mount.SpinDegreesPerSecond * DegreesToRadians * (1f / Frequency);
        // The factor 4096 turns metres into the units the target offset is measured in; 2 metres
        // gives a range of 8192 and a square of 67,108,864.
        var minimumRange = mount.MinimumRangeMetres * 4096d;
        _minimumRangeSquared = minimumRange * minimumRange;
    }

    /// <summary>The gun's authored rates, limits, range, and audio.</summary>
    public MagicGunMount Mount { get; }

    /// <summary>The barrel's pitch, from its resting horizontal, in radians.</summary>
    public float Pitch { get; private set; }

    /// <summary>The barrel's yaw, from the vehicle's heading, in radians.</summary>
    public float Yaw { get; private set; }

    /// <summary>
    /// How far the barrel has rotated about its own length, in radians.
    /// Unlimited, so it is not wrapped.
    /// </summary>
    public float Spin { get; private set; }

    /// <summary>Whether <see cref="Tick"/> fired the gun this tick.</summary>
    public bool Firing { get; private set; }

    /// <summary>Whether the barrel was more than two degrees off its limited aim this tick.</summary>
    public bool Turning { get; private set; }

    /// <summary>
    /// Advances one aiming tick toward <paramref name="targetInVehicleFrame"/> -
    /// the target in the vehicle's own frame - or holds the last pose, for
    /// <see cref="LostTargetHoldTicks"/>, when there is none.
    /// </summary>
    /// <param name="targetInVehicleFrame">The target in the vehicle's frame, or <see langword="null"/>.</param>
    /// <returns><see langword="true"/> when the gun fired this tick.</returns>
    public bool Tick(Vector3d? targetInVehicleFrame)
    {
        // With no target and no hold running, the aim falls back to zero pitch and yaw, so the
        // barrel drifts home to rest.
        var pitch = 0f;
        var yaw = 0f;
        var range = 0d;

        var hasTarget = targetInVehicleFrame.HasValue;
        if (targetInVehicleFrame is Vector3d offset)
        {
            yaw = Heading(offset);
            pitch = Elevation(offset);
            range = offset.X * offset.X + offset.Y * offset.Y + offset.Z * offset.Z;
        }

        // Losing the target starts the hold only on the tick the target breaks; a second empty
        // tick finds _hadTarget false and does not restart it.
        if (hasTarget)
        {
            _holdTicks = 0;
        }
        else if (_hadTarget)
        {
            _holdTicks = LostTargetHoldTicks;
        }

        _hadTarget = hasTarget;
        // While holding, the last live aim is replayed and not overwritten, so the barrel keeps
        // its pose for 90 ticks before it relaxes to rest.
        if (_holdTicks > 0)
        {
            pitch = _heldPitch;
            yaw = _heldYaw;
            _holdTicks--;
        }
        else
        {
            _heldPitch = pitch;
            _heldYaw = yaw;
        }

        // An unlimited yaw wraps so the barrel does not spin the wrong way over.
        if (_yawLimit >= MathF.PI * 2f && MathF.Abs(yaw - Yaw) > MathF.PI)
        {
            yaw = yaw > Yaw ? yaw - MathF.PI * 2f : yaw + MathF.PI * 2f;
        }

        // Each axis moves at most its rate per tick and never overshoots the aim.
        Pitch = Approach(Pitch, pitch, _pitchRate);
        Yaw = Approach(Yaw, yaw, _yawRate);
        ClampPose();

        var firing = false;
        // Firing is judged against the unclamped aim, so a target beyond the pitch or yaw limits
        // is never fired on however long the barrel waits there.
        if (hasTarget
            && MathF.Abs(Pitch - pitch) < FireToleranceRadians
            && MathF.Abs(Yaw - yaw) < FireToleranceRadians
            && range > _minimumRangeSquared)
        {
            firing = true;
            Spin += _spinRate;
        }

        Firing = firing;
        var limitedPitch = Math.Clamp(pitch, _minimumPitch, _maximumPitch);
        var limitedYaw = yaw;
        if (limitedYaw < -_yawLimit)
        {
            limitedYaw = -_yawLimit;
        }
        else if (_yawLimit < limitedYaw)
        {
            limitedYaw = _yawLimit;
        }

        // 0.034906585 radians is two degrees. Turning compares with the aim clamped to the limits,
        // so a barrel parked at its stop facing an out-of-reach target reads as still.
        Turning = MathF.Abs(Pitch - limitedPitch) > 0.034906585f ||
                  MathF.Abs(Yaw - limitedYaw) > 0.034906585f;
        return firing;
    }

    /// <summary>
    /// The heading, radians off the vehicle's nose, of a target at
    /// <paramref name="offset"/> in its frame. The nose is +Y and a positive
    /// X gives a negative heading.
    /// </summary>
    public static float Heading(Vector3d offset)
    {
        var ground = Math.Sqrt(offset.X * offset.X + offset.Y * offset.Y);
        // A target straight overhead or at the origin has no heading; zero keeps Acos away from a
        // divide by zero.
        if (ground <= 0)
        {
            return 0;
        }

        // The clamp keeps rounding from pushing the cosine a hair past 1, which would make Acos
        // return NaN.
        var magnitude = (float)Math.Acos(Math.Clamp(offset.Y / ground, -1d, 1d));
        return offset.X > 0 ? -magnitude : magnitude;
    }

    /// <summary>
    /// The elevation, radians off the horizontal, of a target at
    /// <paramref name="offset"/> in the vehicle's frame; a target below the
    /// horizontal reads as negative.
    /// </summary>
    public static float Elevation(Vector3d offset)
    {
        var length = Math.Sqrt(offset.X * offset.X + offset.Y * offset.Y + offset.Z * offset.Z);
        var ground = Math.Sqrt(offset.X * offset.X + offset.Y * offset.Y);
        // Straight up or down, or a zero offset, returns zero elevation and not ±90 degrees.
        if (length <= 0 || ground <= 0)
        {
            return 0;
        }

        var magnitude = (float)Math.Acos(Math.Min(1d, ground / length));
        return offset.Z < 0 ? -magnitude : magnitude;
    }

    private static float Approach(float current, float target, float rate)
    {
        if (current < target)
        {
            return MathF.Min(current + rate, target);
        }

        return current > target ? MathF.Max(current - rate, target) : current;
    }

    private void ClampPose()
    {
        Pitch = Math.Clamp(Pitch, _minimumPitch, _maximumPitch);
        // A limit of a full turn or more leaves yaw free and unclamped, so it can grow past ±π.
        if (_yawLimit >= MathF.PI * 2f)
        {
            return;
        }

        Yaw = Math.Clamp(Yaw, -_yawLimit, _yawLimit);
    }
}
