using GarnoVik.Core.Numerics;
using GarnoVik.Game.Physics;
using GarnoVik.Formats.Animation;
using GarnoVik.Game.Player;
namespace GarnoVik.Game.Igi1.World;

/// <summary>
/// A standing human as one bullet's line collider: <see cref="HumanHitTest"/>'s cylinder-and-bone
/// test at its feet. A line starting outside the volume is cast forward; one starting inside is
/// cast back from its end, so the hit is where it leaves the volume.
/// </summary>
public sealed class Igi1HumanLineCollider(HumanTask human, uint group, int material) : IWorldLineCollider, IWorldCollider
{
    private readonly HumanTask _human = human ?? throw new ArgumentNullException(nameof(human));
    public object Owner => _human;
    public object Handler => _human;
    public uint Group { get; } = group;

    /// <summary>A human takes no part in ground traces.</summary>
    public void NextZ(WorldLineTrace trace) { }
    /// <summary>
    /// The cast always assumes facing +Y, whatever way the human turns.
    /// </summary>
    private static Vector3f Facing => new(0, 1, 0);
    public void TraceLines(WorldLineTrace trace)
    {
        ArgumentNullException.ThrowIfNull(trace);
        // Dead or bodiless humans let every line pass.
        if (Stands() is not Vector3d feet) { return; }
        for (int k = 0; k < trace.Count; k++)
        {
            Vector3d from = trace.Starts[k], to = trace.Ends[k];
            Vector3d axis = to - from;
            double length = axis.Length;
            // A line starting inside is treated as leaving the body, so its hit is the exit point.
            bool entering = Inside(from, feet);
            HumanHit hit;
            if (!entering)
            {
                if (!HumanHitTest.TryCast(from, to, feet, Facing, null, out hit)) { continue; }
            }
            else if (!Inside(to, feet) && HumanHitTest.TryCast(to, from, feet, Facing, null, out hit))
            {
                // the reversed cast meets the wall the line leaves through; measure it from the start.
                hit.Distance = length - hit.Distance;
            }
            else { continue; }
            WorldIntersection recorded = trace.Intersections[k];
            // Only a strictly nearer hit replaces one recorded by another collider.
            if (recorded.IsHit && hit.Distance >= recorded.Distance) { continue; }
            // A zero-length line gets a zero normal rather than dividing by zero.
            Vector3f toSource = length > 0 ? new((float)(-axis.X / length), (float)(-axis.Y / length),
                (float)(-axis.Z / length)) : default;
            recorded.IsHit = true;
            recorded.HitObject = this;
            recorded.Position = hit.Position;
            recorded.LocalPosition = new Vector3f(
                (float)(hit.Position.X - feet.X), (float)(hit.Position.Y - feet.Y),
                (float)(hit.Position.Z - feet.Z));
            // The normal points back along the line on entry; an exit flips it to point along the
            // line.
            Vector3f face = entering ? new(-toSource.X, -toSource.Y, -toSource.Z) : toSource;
            recorded.Normal = face;
            recorded.LocalNormal = face;
            recorded.Distance = hit.Distance;
            // The material goes on the side the line crosses into: enter when coming in, leave
            // when going out.
            recorded.EnterMaterial = entering ? null : material;
            recorded.LeaveMaterial = entering ? material : null;
            recorded.IsDoubleFace = false;
            // The struck bone rides in Sector so damage can tell which part was hit.
            recorded.Sector = hit.Bone;
            recorded.Light = 1f;
        }
    }
    /// <summary>A sight line through a standing human is blocked outright, with the human's material.</summary>
    public void LineOfSight(WorldLineOfSight sight)
    {
        ArgumentNullException.ThrowIfNull(sight);
        if (Stands() is not Vector3d feet) { return; }
        // Unlike bullet traces, a sight line starting inside still casts forward.
        if (HumanHitTest.TryCast(sight.Start, sight.End, feet, Facing, null, out _))
        {
            sight.IsHit = true;
            sight.Transparency = 0f;
            sight.Material = material;
        }
    }
    /// <summary>A point inside the standing human's column: within its radius of the feet,
    /// above the feet and below the head.</summary>
    private static bool Inside(Vector3d point, Vector3d feet)
    {
        (double dx, double dy) = (point.X - feet.X, point.Y - feet.Y);
        // Bounds are strict: a point exactly on the radius, at the feet or at the head height
        // counts as outside.
        return dx * dx + dy * dy < 2252.8 * 2252.8
            && point.Z > feet.Z && point.Z < feet.Z + 7372.8;
    }
    /// <returns>its feet, or <see langword="null"/> while it is dead or has no active body</returns>
    private Vector3d? Stands()
        => _human is { IsDead: false, Body: { IsActive: true } body } ? body.Feet : null;
}
