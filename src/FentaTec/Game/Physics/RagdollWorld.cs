using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Physics;

/// <summary>
/// The static geometry a ragdoll collides with: surface rays and ground
/// queries going through the collision geometry, injectable primitives
/// standing in for both.
/// </summary>
public sealed class RagdollWorld
{
    /// <summary>How far above a query point the ground search starts.</summary>
    public const double GroundSearchAboveInUnits = 1638.0;

    public RagdollWorld(WorldRayCast? cast = null, RagdollGround? ground = null)
    {
        Cast = cast;
        Ground = ground;
    }

    /// <summary>Casts a segment through the collision geometry.</summary>
    public WorldRayCast? Cast { get; }

    /// <summary>Finds the ground beneath a point.</summary>
    public RagdollGround? Ground { get; }

    /// <summary>The collision triangles a rebuilt cast indexes.</summary>
    public CollisionTriangleGather? Triangles { get; init; }

    /// <summary>The injectable cast a rebuilt cast was given.</summary>
    public WorldRayCast? Trace { get; init; }

    /// <summary>
    /// A flat ground at a fixed height that every point finds, with no ray geometry.
    /// </summary>
    public static RagdollWorld Plane(double height) =>
        new(ground: (double _, double _, double _, out double groundZ) =>
        {
            groundZ = height;
            return true;
        });

    /// <summary>
    /// A single vertical wall and a floor, for tests standing in for a
    /// collision level.
    /// <paramref name="wallY"/> is the plane y = wallY; everything else
    /// is clear space.
    /// </summary>
    public static RagdollWorld Room(double floor, double wallY)
    {
        return new RagdollWorld(
            cast: (Vector3d origin, Vector3d end, out WorldRayHit hit) =>
            {
                hit = default;
                double start = origin.Y - wallY;
                double finish = end.Y - wallY;
                // The segment hits the wall only when its ends lie on opposite sides of it or one
                // end is on it; a segment lying parallel to the wall never hits.
                if (start == finish || (start < 0d && finish < 0d) || (start > 0d && finish > 0d))
                {
                    return false;
                }

                // This is linear interpolation: start 3 and finish −1 give a fraction of 0.75.
                double fraction = start / (start - finish);
                Vector3d position = origin + (end - origin) * fraction;
                // The normal is always −Y; TrySurface flips it so that it faces the ray.
                hit = new WorldRayHit(position, new Vector3f(0.0f, -1.0f, 0.0f),
                    (end - origin).Length * fraction, 0, false, false);
                return true;
            },
            ground: (double _, double _, double _, out double groundZ) =>
            {
                groundZ = floor;
                return true;
            });
    }

    /// <summary>The surface a ray from <paramref name="from"/> along <paramref name="direction"/> strikes within <paramref name="reach"/>.</summary>
    public bool TrySurface(Vector3d from, Vector3d direction, double reach,
                           out Vector3d point, out Vector3d normal)
    {
        point = default;
        normal = default;

        double length = direction.Length;
        WorldRayCast? cast = Cast;
        // A missing cast, a zero direction or a non-positive reach counts as a miss, which also
        // prevents division by zero.
        if (cast is null || length <= 0.0 || reach <= 0.0)
        {
            return false;
        }

        Vector3d heading = direction / length;
        if (!cast(from, from + heading * reach, out WorldRayHit hit))
        {
            return false;
        }

        point = hit.Position;
        normal = new Vector3d(hit.Normal.X, hit.Normal.Y, hit.Normal.Z);
        double surface = normal.Length;
        // A zero normal from the cast cannot give a direction, so it is treated as a miss.
        if (surface <= 0.0)
        {
            return false;
        }

        normal /= surface;
        // The normal is turned to face against the ray, whichever side of the surface was struck.
        if (Vector3d.Dot(normal, heading) > 0.0)
        {
            normal = -normal;
        }

        return true;
    }

    /// <summary>The ground beneath a point, searched down from above it.</summary>
    public bool TryGround(Vector3d point, out double groundZ)
    {
        groundZ = 0.0;
        RagdollGround? ground = Ground;
        // The search starts above the point, so ground lying slightly above the point, such as a
        // body sunk into the floor, is still found.
        return ground is not null
               && ground(point.X, point.Y, point.Z + GroundSearchAboveInUnits, out groundZ);
    }

    /// <summary>A world with no geometry: rays miss and no ground exists.</summary>
    public static RagdollWorld Empty { get; } = new();
}
