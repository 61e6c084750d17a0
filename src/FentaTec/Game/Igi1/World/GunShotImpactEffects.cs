/*
 * Holds the tuning and sample mappings for bullet impacts on surfaces: a dust puff and thrown
 * debris chips. SpawnsPuff and ThrowsFragments decide whether an impact gets either effect. The
 * other methods turn uniform samples into chip counts, rise speeds, spins and launch velocities.
 * FragmentLaunch is the only member that draws from the random generator. It builds each chip's
 * velocity by passing its roll and pitch to LaunchDirection and scaling the result by
 * FragmentSpeed. Everything else is a constant or a pure function.
 */
using System;

using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Game.World.Particles;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// The surface bullet impacts: the dust puff, the debris chips, their spin
/// and their launch.
/// </summary>
public static class GunShotImpactEffects
{
    public const float UnitsPerMetre = 1024f * 4f;

    public const string PuffSprite = "concrete1.spr";

    /// <summary>At most this many puffs live at once.</summary>
    public const int PuffCapacity = 2;

    public const float PuffSizeInUnits = 163.84f;

    public const float PuffGrowthPerTick = 0.08888889f;

    /// <summary><c>163.84 * 3</c>.</summary>
    public const float PuffLiftInUnits = PuffSizeInUnits * 3f;

    /// <summary><c>163.84 * 0.25</c>, barely clear of the ground.
    /// </summary>
    public const float PuffSecondRiseInUnits = PuffSizeInUnits * 0.25f;

    public const int PuffHoldTicks = 15;

    public const int PuffFadeTicks = 30;

    public const float PuffSecondSpeedScale = 1.25f;

    public const float PuffSpeedMinimumKph = 0.15f;

    public const float PuffSpeedRangeKph = 1.5f * 0.5f;

    public const float UnitsPerTickPerKph = 37.925926f;

    public const float PuffAlphaMinimum = 0.75f;

    public const float PuffAlphaRange = 0.25f;

    public const float SpinCentreRadians = 0.012799081f;

    public const float SpinSpreadRadians = 0.05235988f;

    public static readonly Particle2DLook PuffLook = new(
        PuffSprite, false, 1, 0, new Vector3f(127f, 127f, 127f),
        PuffSizeInUnits, PuffSizeInUnits, 409600f, 17563648, 0f);

    /// <summary>Never on a person, and only on an odd coin.</summary>
    public static bool SpawnsPuff(in GunShotEffect effect, bool struckHuman, int coin)
    {
        // The low bit of the coin decides the puff, so coin 3 spawns one and coin 4 does not. A
        // struck person never gets one.
        return effect.SpawnsParticles && !struckHuman && (coin & 1) != 0;
    }

    /// <summary>Never on a person; only where the effect leaves a mark and
    /// has a model.</summary>
    public static bool ThrowsFragments(in GunShotEffect effect, bool struckHuman)
    {
        // An effect with an empty model name throws no chips, even if it leaves a mark.
        return effect.LeavesMark && !struckHuman && effect.Model.Length > 0;
    }

    /// <summary>A sample below three: two to four chips.</summary>
    public static int FragmentCount(int uniformSample)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(uniformSample);
        // The valid samples are 0, 1 and 2, so 0 gives two chips and 2 gives four. A sample of 3
        // or more throws.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(uniformSample, FragmentCountRange);
        return uniformSample + FragmentCountMinimum;
    }

    public static float PuffRiseSpeed(float uniformSample)
    {
        // The sample scales the kph range before the unit conversion. Sample 0 gives 0.15 × 37.93
        // ≈ 5.69 units a tick, and sample 1 gives 0.9 × 37.93 ≈ 34.13.
        return (uniformSample * PuffSpeedRangeKph + PuffSpeedMinimumKph) * UnitsPerTickPerKph;
    }

    public static float Spin(float uniformSample)
    {
        // The sample is recentred to −1…1 and then spread around the centre. Sample 0 gives about
        // −0.0396 rad, 0.5 gives 0.0128 and 1 gives about 0.0652.
        return ((uniformSample - 0.5f) * 2f) * SpinSpreadRadians + SpinCentreRadians;
    }

    /// <summary>Speed, roll and pitch, drawn in that order.</summary>
    public static Vector3f FragmentLaunch(Vector3f direction, IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(random);
        // The three draws happen in the order speed, roll, pitch. Reordering them changes which
        // random value feeds each quantity, so the same seed would throw different chips.
        var speed = FragmentSpeed(random.NextSingle());
        var roll = random.NextSingle() * MathF.PI;
        var pitch = random.NextSingle() * FragmentConeRadians;
        return LaunchDirection(direction, roll, pitch) * speed;
    }

    // The normal, tilted by the pitch and turned round it by the roll.
    public static Vector3f LaunchDirection(Vector3f direction, float roll, float pitch)
    {
        // UnitZ is passed as the fallback when the direction is normalized.
        var normal = direction.ReciprocalNormalizedOr(Vector3f.UnitZ, 0f);
        // A vertical normal has X and Y both zero, which would make the horizontal perpendicular
        // (Y, −X, 0) a zero vector. In that case the Y axis is crossed with the normal instead.
        var tangent = Vector3f.Cross(normal.X == 0f && normal.Y == 0f ? new Vector3f(0f, 1f, 0f) : new Vector3f(normal.Y, -normal.X, 0f).ReciprocalNormalizedOr(Vector3f.UnitZ, 0f), normal).ReciprocalNormalizedOr(Vector3f.UnitZ, 0f);
        var bitangent = Vector3f.Cross(normal, tangent).ReciprocalNormalizedOr(Vector3f.UnitZ, 0f);
        var turn = MathF.Sin(roll);
        var turned = MathF.Cos(roll);
        var tilt = MathF.Sin(pitch);
        var tilted = MathF.Cos(pitch);
        // The launch is the normal scaled by cos(pitch), plus sin(pitch) times a ring vector built
        // from the tangent and bitangent. With pitch 0 the chip goes straight along the normal.
        // With pitch π/6 it leaves 30° off the normal.
        var launch = new Vector3f(
            normal.X * tilted + tilt * (turn * tangent.X - turned * bitangent.X),
            normal.Y * tilted + tilt * (turn * tangent.Y - turned * bitangent.Y),
            normal.Z * tilted + tilt * (turn * tangent.Z - turned * bitangent.Z));
        return launch.ReciprocalNormalizedOr(Vector3f.UnitZ, 0f);
    }

    public static float FragmentSpeed(float uniformSample)
    {
        // The minimum serves as both the scale and the offset. Samples 0…1 therefore give 340…680,
        // and 0.5 gives 510.
        return uniformSample * FragmentSpeedMinimum + FragmentSpeedMinimum;
    }

    public const int FragmentCountMinimum = 2;
    public const int FragmentCountRange = 3;
    public const float FragmentConeRadians = MathF.PI / 6f;
    public const float FragmentSpeedMinimum = 340f;
    /// <summary>
    /// This is the speed FragmentSpeed returns for a sample of 1.
    /// </summary>
    public const float FragmentSpeedMaximum = FragmentSpeedMinimum * 2f;
    public const int FragmentLifeTicks = 45;
    public const float FragmentDrag = 0.98f;
    public const float GravityPerTick = 44.600887f;

    /// <summary><c>0.3 * 15 / 10</c>.</summary>
    public const float FragmentGravityScale = 0.45f;

    public const float FragmentGravityPerTick = 19.668991f;
    public const float FragmentAngularDrag = 0.99f;
    public const float FragmentTumbleRadians = MathF.PI / 5f;
    public const float FragmentPlacementRadians = 0.03141593f;
    public const float ChipExplosionSize = 2048f;
    public const float FragmentModelScale = 0.1f;
}
