using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// Reach within which a carried object can be picked up: a planar distance below the reach radius
/// (2560 retail units at the 1.12 edge factor) and a height difference below one 4096-unit edge.
/// </summary>
public static class PickupReach
{
    /// <summary>
    /// Computed as 2560 × 1.12 = 2867.2.
    /// </summary>
    public const double Radius = 2867.2;
    public const double VerticalTolerance = 4096.0;

    /// <summary>True when the pickup lies within reach of an origin position.</summary>
    public static bool IsWithinRange(Vector3d origin, Vector3d pickup, double reach = Radius)
    {
        double dx = pickup.X - origin.X;
        double dy = pickup.Y - origin.Y;
        // Both tests are strict, so a pickup exactly at the radius or exactly one edge above or
        // below is out of reach.
        return Math.Sqrt(dx * dx + dy * dy) < reach && Math.Abs(pickup.Z - origin.Z) < VerticalTolerance;
    }
}
