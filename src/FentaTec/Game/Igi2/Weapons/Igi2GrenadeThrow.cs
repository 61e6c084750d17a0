/*
 * Builds a grenade's starting flight state from a projectile launch and its grenade parameters.
 * The launch orientation's pitch is folded, turned into a fraction of pi, clamped to the
 * ideal-angle spread and raised to the gamma exponent to scale the throw speed. The parent's speed
 * is then added, with all arithmetic carried through X87Single.
 */
using System;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>An owned grenade in flight.</summary>
public readonly record struct Igi2GrenadeThrow(
    Vector3d Position,
    float[] Orientation,
    Vector3f Speed,
    int ExplodeTime,
    Igi2WeaponTypeTask WeaponType,
    Igi2GrenadeParameters Parameters,
    IIgi2WeaponOwner? Thrower)
{
    private const float HalfPi = MathF.PI / 2;
    private const float Pi = MathF.PI;
    private const float ThreeHalvesPi = 3 * HalfPi;
    private const float TwoPi = MathF.PI * 2;
    private const float InversePi = 1 / MathF.PI;

    public static Igi2GrenadeThrow Of(
        in Igi2ProjectileLaunch launch,
        in Igi2GrenadeParameters parameters)
    {
        var orientation = launch.Orientation;
        var spread = ((X87Single)parameters.ThrowIdealAngleDegrees * (X87Single)(1f / 180f)).F;

        // The folds map the pitch so that the angle below is measured from 3π/2. For example,
        // pitch 0 becomes 2π, giving angle 0.5, and pitch π/2 becomes 5π/2, giving angle 1.
        var fixedPitch = (X87Single)Igi2Pose.Angles(orientation).Item1;
        if (fixedPitch.Value >= HalfPi && fixedPitch.Value < Pi)
            fixedPitch = (X87Single)Pi - fixedPitch;
        if (fixedPitch.Value >= Pi && fixedPitch.Value < ThreeHalvesPi)
            fixedPitch = (X87Single)TwoPi - (fixedPitch - (X87Single)Pi);
        if (fixedPitch.Value <= HalfPi)
            fixedPitch += (X87Single)TwoPi;

        var angle = (fixedPitch - (X87Single)ThreeHalvesPi) * (X87Single)InversePi;
        var clampedAngle = angle.Value < 0 ? 0f
            : angle.Value > spread ? spread
            : angle.F;

        var normalizedAngle = (X87Single)clampedAngle / (X87Single)spread;
        // The speed scale is (angle/spread)^gamma × launch speed × 4096/30. Throw angles at or
        // beyond the spread reach full launch speed.
        var mult = new X87Single(X87Single.Chop(Math.Pow(normalizedAngle.Value, parameters.ThrowGammaExponent)))
            * (X87Single)launch.Speed * (X87Single)4096f * (X87Single)(1f / 30f);

        var speedX = ((X87Single)orientation[1] * mult).F;
        var speedY = (X87Single)orientation[4] * mult;
        var speedZ = ((X87Single)orientation[7] * mult).F;

        var velocity = new Vector3f(
            ((X87Single)speedX + (X87Single)launch.ParentSpeed.X).F,
            (speedY + (X87Single)launch.ParentSpeed.Y).F,
            ((X87Single)speedZ + (X87Single)launch.ParentSpeed.Z).F);

        // A negative explode time is stored as zero. The orientation array is copied, so later
        // changes to the launch's array don't reach the throw.
        return new(
            launch.Position, orientation.ToArray(), velocity,
            launch.ExplodeTime < 0 ? 0 : launch.ExplodeTime,
            launch.WeaponType,
            parameters,
            launch.Thrower);
    }
}
