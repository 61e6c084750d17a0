using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;

namespace FentaTec.Game.Igi1.World;

// The human (body + head) as a traceable obstacle: a standing, living human blocks traced
// lines and sight through the per-bone cast of HumanHitTest, seated on his feet position.
public sealed class Igi1HumanLineCollider : IWorldLineCollider
{
    // The body's extent for the endpoint test: its radius around the feet and its height.
    private const double BodyRadius = 2252.8;
    private const double BodyHeight = 7372.8;

    // Each victim passes its own group and material.
    public Igi1HumanLineCollider(HumanTask human, uint group, int material)
    {
        ArgumentNullException.ThrowIfNull(human);
        Group = group;
        _material = material;

        // Handler is whose transform to consult: the task itself unless set otherwise.
        Handler = _human = human;
    }

    // The task is the victim whatever Handler points at.
    public object? Owner => _human;
    private readonly HumanTask _human;

    public object? Handler { get; init; }
    public uint Group { get; }
    private readonly int _material;

    // No extent of its own to prune by.
    public void NextZ(WorldLineTrace trace)
    {
    }

    // Only a standing, living body is traced; a path that starts inside it is cast back from
    // its far end and reported as leaving the body.
    public void TraceLines(WorldLineTrace trace)
    {
        ArgumentNullException.ThrowIfNull(trace);
        if (Stands() is not { } feet)
        {
            return;
        }

        // One hit record is reused across all lines; each successful cast overwrites it before it
        // is read.
        HumanHit hit = default;
        for (int i = 0; i < trace.Count; i++)
        {
            Vector3d from = trace.Starts[i];
            Vector3d to = trace.Ends[i];
            Vector3d step = to - from;
            double pathLength = step.Length;

            bool fromInside = Inside(from, feet);
            // A start outside the body casts forward as usual; a start inside casts backward, and
            // only if the end has left the body, so a path wholly inside never hits.
            if (!fromInside && HumanHitTest.TryCast(from, to, feet, Facing, null, out hit, 0d))
            {
                recordHit();
            }
            else if (fromInside && !Inside(to, feet) && HumanHitTest.TryCast(to, from, feet, Facing, null, out hit, 0d))
            {
                // Cast from the far end: the hit is measured from the start again.
                hit = hit with { Distance = pathLength - hit.Distance };
                recordHit();
            }

            void recordHit()
            {
                WorldIntersection existing = trace.Intersections[i];
                // Only a nearer hit replaces an existing intersection from another collider,
                // keeping the closest one.
                if (!existing.IsHit || hit.Distance < existing.Distance)
                {
                    // minus the ray: a ray exiting the far face leaves
                    // the body behind it.
                    Vector3f flat = step.Length > 0
                        ? new Vector3f((float)(-step.X / step.Length), (float)(-step.Y / step.Length), (float)(-step.Z / step.Length))
                        : default;
                    existing.IsHit = true;
                    existing.HitObject = this;
                    existing.Position = hit.Position;
                    existing.LocalPosition = new Vector3f(
                        (float)(hit.Position.X - feet.X),
                        (float)(hit.Position.Y - feet.Y),
                        (float)(hit.Position.Z - feet.Z));

                    // Entering, the normal faces back along the ray; leaving, it points forward,
                    // and the materials swap between entry and exit to match.
                    Vector3f normal = fromInside ? new Vector3f(-flat.X, -flat.Y, -flat.Z) : flat;
                    existing.Normal = normal;
                    existing.LocalNormal = normal;
                    existing.Distance = hit.Distance;
                    existing.EnterMaterial = fromInside ? null : _material;
                    existing.LeaveMaterial = fromInside ? _material : null;
                    existing.IsDoubleFace = false;
                    existing.Sector = hit.Bone;
                    existing.Light = 1f;
                }
            }
        }
    }

    // Line of sight: a sight ray stops fully at a standing body it hits.
    public void LineOfSight(WorldLineOfSight sight)
    {
        ArgumentNullException.ThrowIfNull(sight);
        if (Stands() is not { } feet)
        {
            return;
        }

        HumanHit hit = default;
        if (HumanHitTest.TryCast(sight.Start, sight.End, feet, Facing, null, out hit, 0d))
        {
            sight.IsHit = true;
            sight.Transparency = 0f;
            sight.Material = _material;
        }
    }

    // A fixed facing for the cast.
    private static Vector3f Facing => new(0f, 1f, 0f);

    private static bool Inside(Vector3d point, Vector3d feet)
    {
        double dx = point.X - feet.X;
        double dy = point.Y - feet.Y;
        // Inside is a vertical cylinder around the feet; both Z bounds are strict, so a point
        // exactly at the feet height is outside.
        return dx * dx + dy * dy < BodyRadius * BodyRadius
            && point.Z > feet.Z
            && point.Z < feet.Z + BodyHeight;
    }

    // The feet of a living human whose body is active, or nothing.
    private Vector3d? Stands()
        => _human is { IsDead: false, Body: { IsActive: true } body }
            ? body.Feet
            : null;
}
