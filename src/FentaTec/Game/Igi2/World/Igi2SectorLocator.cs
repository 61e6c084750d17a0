using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Physics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// Names the sector a point is in.  There is no containment query, so it
/// probes instead: one line is cast up and one down against each room's
/// solid, and the point is in the room only if both hit it.  With
/// <c>lift</c>, the cast origin is raised by <see cref="Lift"/> first.
/// </summary>
public sealed class Igi2SectorLocator
{
    /// <summary>How far a lifted cast origin is raised.</summary>
    public const double Lift = 409.6f;

    private readonly Igi2CollisionWorld _world;
    private readonly List<Candidate> _objects = [];

    public Igi2SectorLocator(Igi2CollisionWorld world, Igi2SectorGraph graph)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));

        ArgumentNullException.ThrowIfNull(graph);

        foreach (var building in graph.Objects)
        {
            // A building with no rooms can never be the answer, so it is not kept as a candidate.
            if (building.Rooms.Count == 0) continue;

            var solids = world.SolidsOf(building.Shell.TypeName, building.Shell.LevelId);
            var rooms = new List<(Igi2Sector Sector, Igi2RigidObject Solid)>();

            foreach (var room in building.Rooms)
            {
                var solid = SolidOf(solids, room);
                // A room whose solid is not in the world cannot be probed, so it is dropped here
                // rather than tested every call.
                if (solid is not null) rooms.Add((room, solid));
            }

            if (rooms.Count > 0) _objects.Add(new(building, rooms));
        }
    }

    /// <summary>
    /// The collision solid that belongs to a sector: a shell matches the
    /// solid of its model at depth 0, a room the solid of its model at the
    /// room's position.
    /// </summary>
    public static Igi2RigidObject? SolidOf(
        IReadOnlyList<Igi2RigidObject> solids, Igi2Sector sector)
    {
        ArgumentNullException.ThrowIfNull(solids);
        ArgumentNullException.ThrowIfNull(sector);

        foreach (var solid in solids)
        {
            if (solid.Owner is not Igi2CollisionOwner owner) continue;
            if (!string.Equals(
                    owner.Model, sector.Model, StringComparison.OrdinalIgnoreCase)) continue;
            // Depth 0 marks the shell's solid; a room must match a deeper one, and a shell never
            // matches a room's solid.
            if ((owner.Depth == 0) != sector.IsShell) continue;

            // Rooms of the same model are told apart only by position, so the position must match
            // exactly.
            if (sector.IsShell || solid.Position == sector.Position) return solid;
        }

        return null;
    }

    /// <summary>The sector a point is in, or null if it is in no sector.</summary>
    /// <remarks>
    /// <paramref name="lift"/> raises the origin of both casts by
    /// <see cref="Lift"/>; their ends stay where they are.
    /// </remarks>
    public Igi2Sector? SectorAt(Vector3d point, bool lift = false)
    {
        Igi2Sector? sector = null;
        var nearest = double.MaxValue;

        // Only the origin is lifted; with lift the cast that runs down starts above the point and
        // can still hit a floor just beneath it.
        var reach = lift ? point.Z + Lift : point.Z;

        var probe = new WorldLineTrace(2) { Mesh = 0, TracePortals = true };

        foreach (var candidate in _objects)
        {
            // Twice the building radius bounds both the broad-phase test and the cast length, so a
            // room solid lying wholly within that radius is reached by both casts.
            var broadPhase = 2.0 * candidate.Building.Radius;
            if ((point - candidate.Building.Shell.Position).LengthSquared > broadPhase * broadPhase)
                continue;

            foreach (var (room, solid) in candidate.Rooms)
            {
                // Both casts share one origin; cast 0 runs down and cast 1 runs up from it.
                probe.Starts[0] = new(point.X, point.Y, reach);
                probe.Starts[1] = probe.Starts[0];
                probe.Ends[0] = new(point.X, point.Y, point.Z - broadPhase);
                probe.Ends[1] = new(point.X, point.Y, point.Z + broadPhase);
                // The filter is rebuilt per room so only that room's solid can register a hit.
                probe.Includes = owner => ReferenceEquals(owner, solid.Owner);

                _world.TraceLines(probe, solid.Group);

                var up = probe.Intersections[0];
                var down = probe.Intersections[1];

                // Both casts must hit this very solid: a point inside a closed room has the room
                // above and below it.
                if (!up.IsHit || !down.IsHit || !ReferenceEquals(up.HitObject, solid)
                    || !ReferenceEquals(down.HitObject, solid)) continue;

                var distance = Math.Min(up.Distance, down.Distance);

                // Where rooms nest or overlap, the one with the closer surface wins.
                if (sector is null || distance < nearest)
                {
                    sector = room;
                    nearest = distance;
                }
            }
        }

        return sector;
    }

    /// <summary>One placed building, with the rooms that have a solid in the world.</summary>
    private sealed record Candidate(
        Igi2SectorObject Building, IReadOnlyList<(Igi2Sector Sector, Igi2RigidObject Solid)> Rooms);
}
