using FentaTec.Core.Numerics;

namespace FentaTec.Game.Player;

/// <summary>
/// The human's half of the controller's wall sweep: probe heights, the wall test, and the
/// sliding response.
/// </summary>
/// <remarks>
/// <para>
/// Three heights, because a body tall enough to walk under an arch must be stopped by it, and
/// because the low probe is the one that catches a ledge at knee height.
/// </para>
/// <para>
/// A hit is a wall when its normalised normal's vertical component is strictly below
/// <see cref="WallNormalZLimit"/>. That is what lets the player slide along a wall instead
/// of stopping against it.
/// </para>
/// <para>
/// The sliding response removes the destination's movement component along the flattened
/// wall normal and moves what remains <see cref="SkinInUnits"/> off the wall along that
/// flattened normal.
/// </para>
/// </remarks>
public static class HumanWallProbe
{
    /// <summary>The skin the walk keeps off a wall.</summary>
    public const double SkinInUnits = 10.24;

    /// <summary>The low probe's height.</summary>
    public const double LowProbeInUnits = 409.6;

    /// <summary>The middle probe's standing height.</summary>
    public const double MiddleProbeStandingInUnits = 1638.4;

    /// <summary>The middle probe's crouching height.</summary>
    public const double MiddleProbeCrouchingInUnits = 819.2;

    /// <summary>
    /// The high probe's standing height.
    /// </summary>
    public const double HighProbeStandingInUnits = 7372.8;

    /// <summary>The high probe's crouching height.</summary>
    public const double HighProbeCrouchingInUnits = 5324.8;

    /// <summary>The vertical normal component under which a hit counts as a wall.</summary>
    public const float WallNormalZLimit = 0.1f;

    /// <summary>The number of sliding corrections a sweep allows.</summary>
    public const int MaximumIterations = 10;

    /// <summary>
    /// The heights the three probes are cast from, in world units, for a
    /// <paramref name="crouching"/> body.
    /// </summary>
    public static (double Low, double Middle, double High) ProbeHeights(bool crouching)
    {
        return (
            LowProbeInUnits,
            crouching ? MiddleProbeCrouchingInUnits : MiddleProbeStandingInUnits,
            crouching ? HighProbeCrouchingInUnits : HighProbeStandingInUnits);
    }

    /// <summary>
    /// A body on the ground probes with the middle and the high; one in the air with all
    /// three, the low being the one that finds floor under a falling body. Both ranges
    /// include the probe at the middle index.
    /// </summary>
    public static (int First, int Count) ActiveProbes(bool grounded)
    {
        return grounded ? (1, 2) : (0, 3);
    }

    /// <summary>
    /// Whether a hit is a wall a body may slide along rather than stop against: its vertical
    /// component, normalised, strictly under 0.1.
    /// </summary>
    /// <remarks>
    /// A zero normal answers no wall, so the body is not frozen by a normal it has no
    /// direction for.
    /// </remarks>
    public static bool IsWall(Vector3f normal)
    {
        // A zero normal is rejected here, before UnitZ would report zero and let it pass as a
        // wall.
        if (normal.X == 0.0f && normal.Y == 0.0f && normal.Z == 0.0f)
        {
            return false;
        }

        // Abs makes overhangs count too: a normal pointing steeply down is not a wall either.
        return MathF.Abs(UnitZ(normal)) < WallNormalZLimit;
    }

    /// <summary>
    /// The normal's vertical component over its own length.
    /// Zero for the zero normal.
    /// </summary>
    public static float UnitZ(Vector3f normal)
    {
        float length = MathF.Sqrt(normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z);
        // A zero length returns 0 instead of NaN.
        return length == 0.0f ? 0.0f : normal.Z / length;
    }

    /// <summary>
    /// The normal with its vertical component removed and renormalised: the direction a
    /// sliding body is pushed off the wall.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The hit's own normal cannot be used directly: its vertical component would push the
    /// body up or down.
    /// </para>
    /// <para>
    /// A vertical-only normal flattens to zero (its hit is a floor, taken by the caller).
    /// </para>
    /// </remarks>
    public static Vector3f Flatten(Vector3f normal)
    {
        float horizontal = MathF.Sqrt(normal.X * normal.X + normal.Y * normal.Y);
        // A zero horizontal part returns the zero vector rather than dividing by zero.
        if (horizontal == 0.0f)
        {
            return new Vector3f(normal.X, normal.Y, 0.0f);
        }

        float divisor = 1.0f / horizontal;
        return new Vector3f(normal.X * divisor, normal.Y * divisor, 0.0f);
    }

    /// <summary>
    /// Slides the destination along the wall instead of into it: removes the remaining
    /// movement component along the flattened normal and moves <see cref="SkinInUnits"/> off
    /// the wall along the flattened normal.
    /// </summary>
    public static Vector3d Slide(Vector3d destination, Vector3d hit, Vector3f normal)
    {
        Vector3f unit = Flatten(normal);
        double dx = destination.X - hit.X;
        double dy = destination.Y - hit.Y;
        double dz = destination.Z - hit.Z;
        // Remaining movement component along the wall normal: the destination's leftover
        // past the hit.
        double along = dx * unit.X + dy * unit.Y + dz * unit.Z;
        // For example, 30 units past the wall plane gives along = -30; that amount is removed, and
        // the point then moves 10.24 units out.
        return new Vector3d(
            hit.X + dx - along * unit.X + unit.X * SkinInUnits,
            hit.Y + dy - along * unit.Y + unit.Y * SkinInUnits,
            hit.Z + dz - along * unit.Z + unit.Z * SkinInUnits);
    }
}
