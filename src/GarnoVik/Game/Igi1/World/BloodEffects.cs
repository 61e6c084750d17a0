using GarnoVik.Core.Numerics;
using GarnoVik.Game.World;
using GarnoVik.Game.World.Particles;

namespace GarnoVik.Game.Igi1.World;

/// <summary>
/// The blood effect of a hit: two sprite puffs and typed droplet trails.
/// </summary>
public static class BloodEffects
{
    /// <summary>The mist puffs' sprite.</summary>
    public const string MistSprite = "blood1.spr";

    /// <summary>The droplets' sprite.</summary>
    public const string DropletSprite = "blood2.spr";

    public const float BackstopRangeInUnits = 12_288f;

    /// <summary><c>614.4f * (Rand + 1.0)</c>.</summary>
    public const float BackstopRadiusMinimumInUnits = 614.4f;

    public const int MistCapacity = 2;

    /// <summary>The extent is half.</summary>
    public const float MistSizeInUnits = 614.4f * 2f;

    public const int MistHoldTicks = 15;

    public const int DropletCapacity = 10;

    public const float DropletSizeInUnits = 102.4f;

    public const float DropletGravityPerTick = -14.866963f;

    public const int DropletHoldTicks = 30;

    public const int DropletFadeTicks = 7;

    public const int ForwardDropletMinimum = 3;
    public const int ForwardDropletRange = 3;
    public const float ForwardConeRadians = 0.17453294f;
    public const float ForwardSpeedMinimum = 379f;
    public const float ForwardSpeedMaximum = 606f;

    public const int BackDropletMinimum = 2;
    public const int BackDropletRange = 3;
    public const float BackConeRadians = 1.2217305f;
    public const float BackSpeedMinimum = 37f;
    public const float BackSpeedMaximum = 113f;

    public const float DropletMarkMinimumInUnits = 102.4f;
    public const float DropletMarkRangeInUnits = 204.8f;

    /// <summary>
    /// A sample in [0, 1) gives a radius from 614.4 up to just under 1228.8 units.
    /// </summary>
    public static float BackstopRadius(float uniformSample) => (uniformSample + 1f) * BackstopRadiusMinimumInUnits;

    public static readonly string[] BackstopTextures = ["hole_blood1.tex", "hole_blood2.tex"];

    public static readonly string[] DropletTextures = ["hole_blood3.tex", "hole_blood4.tex"];

    /// <summary>
    /// A sample in [0, 1) gives a radius from 102.4 up to just under 307.2 units.
    /// </summary>
    public static float DropletMarkRadius(float uniformSample) => uniformSample * DropletMarkRangeInUnits + DropletMarkMinimumInUnits;

    /// <summary>
    /// The dot guard for the blood-mark branches. Entry facing is aimed back along the ray and exit facing is aimed
    /// forward, so both compare the shot direction with <c>-hitNormal</c>.
    /// </summary>
    public static bool MarksSurface(Vector3d from, Vector3d to, in WorldRayHit hit)
    {
        // An entry hit's normal is flipped so that both cases compare the shot direction with the
        // same aimed normal.
        Vector3f normalAlongBullet = hit.IsExit ? hit.Normal : -hit.Normal;

        // Uses the reversed shot vector from minus to, so a negative result means the shot runs
        // along the aimed normal.
        return (from.X - to.X) * normalAlongBullet.X
            + (from.Y - to.Y) * normalAlongBullet.Y
            + (from.Z - to.Z) * normalAlongBullet.Z < 0;
    }

    /// <summary>The droplet model every typed spawn emits.</summary>
    public static readonly BloodTuning Tuning = new(
        DropletMarkMinimumInUnits,
        DropletCapacity,
        DropletFadeTicks,
        new BloodSpray(ForwardDropletMinimum, ForwardDropletRange, ForwardConeRadians, ForwardSpeedMinimum, ForwardSpeedMaximum),
        new BloodSpray(BackDropletMinimum, BackDropletRange, BackConeRadians, BackSpeedMinimum, BackSpeedMaximum));
}
