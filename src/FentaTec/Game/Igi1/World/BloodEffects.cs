using FentaTec.Core.Numerics;
using FentaTec.Game.World.Particles;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// Blood-splatter particle settings: the mist and droplet sprites, their
/// marks and textures, and the forward and back sprays.
/// </summary>
public static class BloodEffects
{
    /// <summary>
    /// The mist sprite, used for the backstop patch behind a hit.
    /// </summary>
    public const string MistSprite = "blood1.spr";

    public const string DropletSprite = "blood2.spr";

    /// <summary>
    /// How far behind the hit a backstop surface can be and still take a mark.
    /// </summary>
    public const float BackstopRangeInUnits = 12288f;

    /// <summary>The backstop mark lands between this and twice it.</summary>
    public const float BackstopRadiusMinimumInUnits = 614.4f;

    /// <summary>At most this many backstop patches live at once.</summary>
    public const int MistCapacity = 2;

    /// <summary>A patch spans 1228.8 units a side.</summary>
    public const float MistSizeInUnits = 1228.8f;

    /// <summary>
    /// How many ticks a mist patch stays before it goes.
    /// </summary>
    public const int MistHoldTicks = 15;

    /// <summary>At most this many droplets live at once.</summary>
    public const int DropletCapacity = 10;

    public const float DropletSizeInUnits = 102.4f;

    /// <summary>
    /// This is negative, so each tick pulls droplets down.
    /// </summary>
    public const float DropletGravityPerTick = -14.866963f;

    public const int DropletHoldTicks = 30;

    /// <summary>The whole fade, brightness only.</summary>
    public const int DropletFadeTicks = 7;

    /// <summary>
    /// The forward spray throws the minimum plus a draw from the range, so with a draw below three
    /// it gives three to five droplets.
    /// </summary>
    public const int ForwardDropletMinimum = 3;
    public const int ForwardDropletRange = 3;
    public const float ForwardConeRadians = 0.17453294f;
    public const float ForwardSpeedMinimum = 379f;
    public const float ForwardSpeedMaximum = 606f;

    /// <summary>
    /// The back spray throws two to four droplets on the same rule, in a much wider cone but far
    /// slower than the forward spray.
    /// </summary>
    public const int BackDropletMinimum = 2;
    public const int BackDropletRange = 3;
    public const float BackConeRadians = 1.2217305f;
    public const float BackSpeedMinimum = 37f;
    public const float BackSpeedMaximum = 113f;

    /// <summary>
    /// A droplet mark's radius runs from 102.4 up to 307.2 units.
    /// </summary>
    public const float DropletMarkMinimumInUnits = 102.4f;
    public const float DropletMarkRangeInUnits = 204.8f;

    public static readonly string[] BackstopTextures = ["hole_blood1.tex", "hole_blood2.tex"];
    public static readonly string[] DropletTextures = ["hole_blood3.tex", "hole_blood4.tex"];

    public static readonly BloodTuning Tuning = new(
        DropletSizeInUnits,
        DropletCapacity,
        DropletFadeTicks,
        new BloodSpray(ForwardDropletMinimum, ForwardDropletRange, ForwardConeRadians, ForwardSpeedMinimum, ForwardSpeedMaximum),
        new BloodSpray(BackDropletMinimum, BackDropletRange, BackConeRadians, BackSpeedMinimum, BackSpeedMaximum));

    /// <summary>The surface radius: one uniform in, one out.</summary>
    public static float BackstopRadius(float uniformSample)
    {
        // A sample in [0, 1) gives 614.4 up to 1228.8 units. For example, 0.5 gives 921.6.
        return (uniformSample + 1f) * BackstopRadiusMinimumInUnits;
    }

    /// <summary>The droplet mark radius, from one uniform.</summary>
    public static float DropletMarkRadius(float uniformSample)
    {
        // A sample of 0.5 gives 0.5 * 204.8 + 102.4 = 204.8 units.
        return uniformSample * DropletMarkRangeInUnits + DropletMarkMinimumInUnits;
    }

    /// <summary>The backstop mark: only where the travel runs against the
    /// facing normal.</summary>
    public static bool MarksSurface(Vector3d from, Vector3d to, in FentaTec.Game.World.WorldRayHit hit)
    {
        // An exit hit's normal already faces along the travel; an entry normal is flipped so both
        // cases test the same side.
        var normal = hit.IsExit ? hit.Normal : -hit.Normal;
        // This is the dot of (from - to) with the normal. It is negative only when the travel runs
        // along the chosen normal; zero, a grazing hit, leaves no mark.
        return (from.X - to.X) * normal.X + (from.Y - to.Y) * normal.Y + (from.Z - to.Z) * normal.Z < 0d;
    }
}
