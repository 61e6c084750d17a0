/*
 * Holds the tuning values and small formulas for a bullet striking a surface: the puff's particle
 * look, tests for whether a hit spawns a puff or throws fragments, and mappings from uniform
 * samples to counts, speeds and spin. FragmentLaunch draws three samples in a fixed order (speed,
 * azimuth, cone angle) and bends the impact direction through LaunchDirection, so reordering the
 * draws changes every seeded throw.
 */
using GarnoVik.Core.Numerics;
using GarnoVik.Game.World;
using GarnoVik.Game.World.Particles;

namespace GarnoVik.Game.Igi1.World;

// The dust puff and the chip fragments of a bullet striking a surface.
public static class GunShotImpactEffects
{
    public const float UnitsPerMetre = 512 * 8;
    public const string PuffSprite = "concrete1.spr";
    public const int PuffCapacity = 2;
    public const float PuffSizeInUnits = 163.84f;
    public const float PuffGrowthPerTick = 0.08888889f;
    public const float PuffLiftInUnits = 491.52f;
    public const float PuffSecondRiseInUnits = 1f / 25 * 1024;

    public const int PuffHoldTicks = 15;
    public const int PuffFadeTicks = 30;
    public const float PuffSecondSpeedScale = 5f / 4;
    public const float PuffSpeedMinimumKph = 0.15f;
    public const float PuffSpeedRangeKph = 0.75f;
    public const float UnitsPerTickPerKph = 37.925926f;
    public const float PuffAlphaMinimum = 0.75f;
    public const float PuffAlphaRange = 0.25f;
    public const float SpinCentreRadians = 0.012799081f;
    public const float SpinSpreadRadians = 0.05235988f;
    public const int FragmentCountMinimum = 2;
    public const int FragmentCountRange = 3;
    public const float FragmentConeRadians = 30f / 180 * MathF.PI;
    public const float FragmentSpeedMinimum = 340f;
    public const float FragmentSpeedMaximum = 680f;
    public const int FragmentLifeTicks = 45;
    public const float FragmentDrag = 0.98f;
    public const float GravityPerTick = 44.600887f;
    public const float FragmentGravityScale = 0.45f;
    public const float FragmentGravityPerTick = 19.668991f;
    public const float FragmentAngularDrag = 0.99f;
    public const float FragmentTumbleRadians = 36f / 180 * MathF.PI;
    public const float FragmentPlacementRadians = 1.8f / 180 * MathF.PI;
    public const float ChipExplosionSize = 4.0f * 512;
    public const float FragmentModelScale = 0.05f * 2;

    public static readonly Particle2DLook PuffLook = new(
        PuffSprite,
        false,
        1,
        0,
        new Vector3f(127, 127, 127),
        PuffSizeInUnits,
        PuffSizeInUnits,
        409600f,
        0x010C0000,
        0f);

    /// <summary>
    /// A puff needs an effect that spawns particles, a struck surface that is not a human, and an
    /// odd coin: coin 3 passes, coin 4 does not.
    /// </summary>
    public static bool SpawnsPuff(in GunShotEffect effect, bool struckHuman, int coin)
        => effect.SpawnsParticles && !struckHuman && (coin & 1) != 0;

    /// <summary>
    /// Fragments need an effect that leaves a mark, a non-human target and a non-empty model name.
    /// </summary>
    public static bool ThrowsFragments(in GunShotEffect effect, bool struckHuman)
        => effect.LeavesMark && !struckHuman && effect.Model.Length > 0;

    public static int FragmentCount(int uniformSample)
    {
        // Only samples 0 to 2 are accepted, since FragmentCountRange is 3; sample 2 gives 4
        // fragments.
        ArgumentOutOfRangeException.ThrowIfNegative(uniformSample);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(uniformSample, FragmentCountRange);

        return uniformSample + FragmentCountMinimum;
    }

    /// <summary>
    /// Sample 0.5 gives (0.375 + 0.15) * 37.925926, about 19.9 units per tick.
    /// </summary>
    public static float PuffRiseSpeed(float uniformSample)
        => (uniformSample * PuffSpeedRangeKph + PuffSpeedMinimumKph) * UnitsPerTickPerKph;

    /// <summary>
    /// The sample is centred and doubled: 0 gives SpinCentreRadians minus the spread, 0.5 the
    /// centre itself, and 1 the centre plus the spread.
    /// </summary>
    public static float Spin(float uniformSample) => (uniformSample - 0.5f) * 2f * SpinSpreadRadians + SpinCentreRadians;

    public static Vector3f FragmentLaunch(Vector3f direction, IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(random);

        float speed = FragmentSpeed(random.NextSingle());
        float azimuth = random.NextSingle() * MathF.PI;
        float cone = random.NextSingle() * FragmentConeRadians;
        return LaunchDirection(direction, azimuth, cone) * speed;
    }

    public static Vector3f LaunchDirection(Vector3f direction, float roll, float pitch)
    {
        // Builds a frame of heading, side and up around the direction; a heading with zero X and Y
        // takes the Y axis as its side reference, because (Y, -X, 0) would be zero there.
        Vector3f heading = direction.ReciprocalNormalizedOr(Vector3f.UnitZ, 0f);
        Vector3f side = Vector3f.Cross(
            heading.X == 0 && heading.Y == 0 ? new Vector3f(0, 1, 0) : new Vector3f(heading.Y, -heading.X, 0).ReciprocalNormalizedOr(Vector3f.UnitZ, 0f),
            heading).ReciprocalNormalizedOr(Vector3f.UnitZ, 0f);
        Vector3f up = Vector3f.Cross(heading, side).ReciprocalNormalizedOr(Vector3f.UnitZ, 0f);
        float azimuthSin = MathF.Sin(roll), azimuthCos = MathF.Cos(roll);
        float coneSin = MathF.Sin(pitch), coneCos = MathF.Cos(pitch);
        // Tilts the heading by pitch towards a mix of side and up chosen by roll; pitch 0 returns
        // the heading whatever the roll.
        return new Vector3f(
            heading.X * coneCos + coneSin * (azimuthSin * side.X - azimuthCos * up.X),
            heading.Y * coneCos + coneSin * (azimuthSin * side.Y - azimuthCos * up.Y),
            heading.Z * coneCos + coneSin * (azimuthSin * side.Z - azimuthCos * up.Z)).ReciprocalNormalizedOr(Vector3f.UnitZ, 0f);
    }

    /// <summary>
    /// The sample is mapped linearly; with these constants sample 0.5 gives 510.
    /// </summary>
    public static float FragmentSpeed(float uniformSample) => uniformSample * FragmentSpeedMinimum + FragmentSpeedMinimum;
}
