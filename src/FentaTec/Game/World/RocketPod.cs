using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;

namespace FentaTec.Game.World;
public readonly record struct RocketPodLaunch(
    Vector3d Origin, Matrix3f Orientation, float SpeedMetresPerSecond, Vector3d Target);
/// <summary>Magic_Heli_Rocket: a heli-mounted pod — any enemy ahead inside its 1.3-radian cone and in sight gets a
/// rocket. A pod starts at a random 0-to-Delay countdown and, on firing, re-arms to Delay plus a fresh random. The rocket
/// starts 2048 ahead of the pod at speed = vehicle speed / 136.5333 + 5 m/s.</summary>
public sealed class RocketPod(Vector3d offset, Matrix3f orientation, int delayTicks) {
    public const double Cone = 1.3;
    public const float Reach = 2048.0f;   // the 2048 ahead of the pod; the rocket flies to the enemy from there
    public const float SpeedScale = 0.00732421880554240f;
    public const float SpeedOverVehicle = 5.0f;
    public Vector3d Offset { get; } = offset;
    public Matrix3f Orientation { get; } = orientation;
    public int DelayTicks { get; } = delayTicks > 0
        ? delayTicks : throw new ArgumentOutOfRangeException(nameof(delayTicks));
    /// <summary>Magic_Heli_Rocket: a fresh pod starts at a random countdown of at most Delay (then the
    /// loop fires as soon as one is pointed at).</summary>
    public int Countdown { get; set; }
    /// <summary>Magic_Heli_Rocket::Init: the initial random countdown, at most Delay.</summary>
    public void Create(IgiRandom random) {
        ArgumentNullException.ThrowIfNull(random);
        // NextBounded is given Delay, so the first countdown falls between 0 and Delay; a delay of
        // 0 is already refused by the constructor.
        Countdown = (int)random.NextBounded((uint)DelayTicks);
    }
    public (Vector3d Position, Matrix3f Orientation) Pose(Vector3d vehiclePosition, Matrix3f vehicleOrientation) {
        // The vehicle orientation is transposed before the offset is applied, while Run uses the
        // untransposed matrix to take world vectors into pod space.
        var position = vehiclePosition + vehicleOrientation.Transposed().Transform(Offset);
        var orientation = vehicleOrientation * Orientation;
        return (position, orientation);
    }
    public int Run(IgiRandom random, Vector3d position, Matrix3f orientation, float vehicleSpeed,
            IEnumerable<Vector3d> enemies, Func<Vector3d, Vector3d, bool> inSight, Action<RocketPodLaunch> fire) {
        ArgumentNullException.ThrowIfNull(random);
        ArgumentNullException.ThrowIfNull(enemies);
        ArgumentNullException.ThrowIfNull(inSight);
        ArgumentNullException.ThrowIfNull(fire);
        var launched = 0;
        if (Countdown < 0) {
            // The pod's forward direction in world space; launches start Reach along it, not at
            // the pod itself.
            var axisY = orientation.Transposed().Transform(Vector3f.UnitY); // VectorMultiply(mat, (0,1,0))
            foreach (var enemy in enemies) {
                var relative = orientation.Transform(enemy - position);
                // Y is forward in pod space, so a negative Y means the enemy is behind the pod;
                // the cone test then bounds the heading to within 1.3 radians either side.
                if (relative.Y < 0 || Math.Abs(VehicleGunTurret.Heading(relative)) >= Cone ||
                        !inSight(position, enemy))
                    continue;
                var launchPosition = new Vector3d(position.X + axisY.X * Reach, position.Y + axisY.Y * Reach,
                    position.Z + axisY.Z * Reach);
                fire(new RocketPodLaunch(launchPosition, orientation,
                    vehicleSpeed * SpeedScale + SpeedOverVehicle, enemy));
                // This re-arms inside the loop, so every enemy that qualifies in this update still
                // gets a rocket. The count returned can be more than one.
                Countdown = (int)random.NextBounded((uint)DelayTicks) + DelayTicks;
                launched++;
            }
        }
        // The countdown decrements on every update, including one that fires. It only fires once
        // the countdown has gone below zero, so a countdown of 0 fires on the following update.
        --Countdown;
        return launched;
    }
}
/// <summary>Magic_Heli_SlidingDoor: a door that slides along one axis toward its open distance while open
/// and back toward zero while closed, by at most its speed per update.</summary>
public sealed class SlidingDoor(MagicHeliDoor door) {
    public MagicHeliDoor Door { get; } = door;
    public bool IsOpen { get; set; }
    public float Slide { get; set; }
    public void Create() { IsOpen = false; Slide = 0; }
    public void Run() {
        var target = IsOpen ? Door.OpenUnits : 0;
        // The step is clamped at the target so the slide never overshoots. Each update moves it by
        // at most one speed step.
        if (Slide < target) Slide = Math.Min(Slide + Door.SpeedUnitsPerTick, target);
        else if (Slide > target) Slide = Math.Max(Slide - Door.SpeedUnitsPerTick, target);
    }
    /// <summary>The slide along the door's axis (0 = X, 1 = Y, 2 = Z; any other axis gives none).</summary>
    public Vector3d Displacement => Door.Axis switch {
        0 => new(Slide, 0, 0), 1 => new(0, Slide, 0), 2 => new(0, 0, Slide), _ => Vector3d.Zero };
}
/// <summary>A rotor drawn as <see cref="SampleCount"/> samples: sample i turns by FirstAngle + i * SampleStep
/// about X and then by <see cref="Tilt"/> about Z, composed onto the base orientation.</summary>
public readonly record struct RotorDrawState(Vector3d Position, Matrix3f BaseOrientation,
        int SampleCount, float FirstAngle, float SampleStep, float Tilt) {
    /// <summary>The world orientation of sample <paramref name="sample"/> (0..<see cref="SampleCount"/> - 1).</summary>
    public Matrix3f GetOrientation(int sample) {
        ArgumentOutOfRangeException.ThrowIfNegative(sample);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(sample, SampleCount);
        // The sample angle about X is applied before the tilt about Z, and both are composed after
        // the base orientation. Changing this order changes the drawn pose.
        return BaseOrientation * Matrix3f.RotationX(FirstAngle + sample * SampleStep) * Matrix3f.RotationZ(Tilt);
    }
}
