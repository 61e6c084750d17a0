using System;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Player;

/// <summary>
/// Keeps a human's step from ending inside another human.
/// </summary>
public static class HumanSeparation
{
    /// <summary>
    /// The height of the capsule around every other human.
    /// </summary>
    public const double HeightInUnits = 7372.8;

    /// <summary>
    /// The radius of the capsule around every other human.
    /// </summary>
    public const double RadiusInUnits = 2252.8;

    /// <summary>
    /// Where a step may still reach, given where it came from and
    /// what lies in it.
    /// </summary>
    /// <remarks>
    /// A height gap of at least <see cref="HeightInUnits"/> or a
    /// horizontal distance of at least <see cref="RadiusInUnits"/>
    /// lets the step stand as written, as does a step that does not
    /// move closer to the other human. Otherwise the step keeps the
    /// start's horizontal position and the end's height.
    /// </remarks>
    public static Vector3d Resolve(Vector3d start, Vector3d end, Vector3d other)
    {
        // A gap of at least one capsule height lets the step stand, however close it is
        // horizontally.
        if (Math.Abs(end.Z - other.Z) >= HeightInUnits)
        {
            return end;
        }

        double distance = Horizontal(end, other);

        if (distance >= RadiusInUnits)
        {
            return end;
        }

        // Written as a negated comparison so that a NaN distance counts as not approaching and the
        // step stands. A step moving away or sideways inside the radius is also allowed.
        if (!(Horizontal(start, other) > distance))
        {
            return end;
        }

        // The blocked step loses only its horizontal motion. The vertical part of the move still
        // applies.
        return new Vector3d(start.X, start.Y, end.Z);
    }

    /// <summary>
    /// Resolves a step against every other human, in order.
    /// </summary>
    public static Vector3d Resolve(
        Vector3d start,
        Vector3d end,
        System.Collections.Generic.IEnumerable<Vector3d> others)
    {
        ArgumentNullException.ThrowIfNull(others);

        // Each human is tested against the result of the previous one, while start stays fixed.
        // Order can change the result. An empty sequence returns end unchanged.
        Vector3d at = end;

        foreach (Vector3d other in others)
        {
            at = Resolve(start, at, other);
        }

        return at;
    }

    // Only X and Y count here; Z is handled by the height test.
    private static double Horizontal(Vector3d from, Vector3d to)
    {
        double dx = from.X - to.X;
        double dy = from.Y - to.Y;

        return Math.Sqrt(dx * dx + dy * dy);
    }
}

/// <summary>
/// A nearby human and its distance.
/// </summary>
public readonly record struct HumanProximityTarget(
    Vector3d Position,
    double Distance);

/// <summary>
/// A place a human belongs to: its origin and radius.
/// </summary>
public readonly record struct HumanPlace(
    Vector3d Origin,
    float Radius);
