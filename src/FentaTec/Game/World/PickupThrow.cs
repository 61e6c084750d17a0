using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// Throw of a carried object: its launch height above the root, its heading from the hero's yaw and
/// draw, and its linear velocity for a far or a short throw.
/// </summary>
public static class PickupThrow
{
    /// <summary>Retail scabbard-root height of a thrown object, above the root origin.</summary>
    public const double AboveRoot = 0.3f * 4096.0;

    /// <summary>
    /// Both speeds are scaled by the float 0.3f, not the double 0.3, so they carry float rounding.
    /// The Up values use the double 0.3.
    /// </summary>
    private const double Forward = 0.3f * 2048.0;
    private const double ShortShare = 0.25;
    private static readonly double Up = 0.3 * 2048.0;
    private static readonly double ShortUp = Up * 0.25;

    /// <summary>Heading of the throw from the hero heading and the 0..1 draw (0.5 is neutral).</summary>
    public static double Heading(double yaw, bool far, double draw)
        => far ? yaw + (draw - 0.5) * (Math.PI / 2.0) : yaw;

    /// <summary>Retail linear velocity of a throw from the heading and draw; far and short differ in
    /// both speed and cant.</summary>
    public static Vector3d Velocity(double heading, bool far)
    {
        // A short throw keeps a quarter of the speed, 614.4 × 0.25 ≈ 153.6, and a quarter of the
        // lift.
        double speed = far ? Forward : Forward * ShortShare;
        // Heading 0 points along +Y, and increasing heading turns toward +X.
        return new Vector3d(Math.Sin(heading) * speed, Math.Cos(heading) * speed, far ? Up : ShortUp);
    }
}
