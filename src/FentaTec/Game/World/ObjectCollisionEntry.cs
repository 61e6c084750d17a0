using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>One IGI collision object (native, closed or entirely off), possibly moved by a bent/element task.</summary>
internal sealed class ObjectCollisionEntry
{
    // IGI's generic supported-object traversal (FUN_004810b0) is not a plain linear ray. It builds
    // an axis-aligned bound from the traveller's current and predicted position and lets the loaded
    // object mesh map that 3-D bound into a local ray before the exact traveller/face trace. Use
    // the same one-unit slack and cast-start-to-end extent here; the exact ray/triangle test and
    // nearest-hit rule remain unchanged.
    private const double CastBoxSlack = 1.0;
    // Hits closer than this to the current best locate hit are treated as a tie, which is
    // resolved by front/back facing rather than by distance alone.
    private const double LocateTieUnits = 0.1;

    /// <summary>
    /// Mesh-space positions that every pose change starts from again, so repeated moves do not
    /// build up rounding error.
    /// </summary>
    private readonly Vector3f[] _localVertices;
    /// <summary>
    /// Starts as a copy of the placed pose; only Translate moves it and UpdateTransform never does,
    /// so the closed cast sees the object shifted but never rotated.
    /// </summary>
    private readonly Vector3d[] _closedVertices;
    private readonly Vector3f _rootCentre;
    /// <summary>
    /// World-space positions that every cast and triangle gather reads; UpdateTransform and
    /// Translate rewrite them in place.
    /// </summary>
    private readonly Vector3d[] _vertices;

    // Lazily-built, stateful projected-box traversal model used by the retail ray cast.
    private RetailRayModel? _retailRay;

    private ObjectCollisionEntry(
        MefCollisionMesh mesh,
        Vector3f[] localVertices,
        Vector3d[] vertices,
        Vector3d centre,
        double radius,
        Vector3f rootCentre,
        string instanceName,
        string label,
        string taskName,
        GameTask owner,
        WorldPlacement placement,
        Vector3d origin,
        Matrix3f orientation)
    {
        Mesh = mesh;
        PoseOrigin = origin;
        PoseOrientation = orientation;
        _localVertices = localVertices;
        _vertices = vertices;
        // The clone is needed because _vertices is changed in place; sharing one array would make
        // the closed pose follow every move.
        _closedVertices = (Vector3d[])vertices.Clone();
        _rootCentre = rootCentre;
        Centre = centre;
        ClosedCentre = centre;
        Radius = radius;
        InstanceName = instanceName;
        Label = label;
        TaskName = taskName;
        Owner = owner;
        Placement = placement;
        // Taken once from the placed pose and never updated, even after the object moves.
        ClosedBounds = BoundsOf(vertices);
    }

    public MefCollisionMesh Mesh { get; }

    public Vector3d Centre { get; private set; }

    public Vector3d ClosedCentre { get; private set; }
    public double Radius { get; }

    public string InstanceName { get; }

    public string Label { get; }

    public string TaskName { get; }

    public GameTask Owner { get; }

    public WorldPlacement Placement { get; }

    public bool IsDynamic { get; private set; }

    public Vector3d PoseOrigin { get; private set; }

    public Matrix3f PoseOrientation { get; private set; }

    public (Vector3d Min, Vector3d Max) ClosedBounds { get; }

    /// <summary>Retail trainer flag: CPlayer::ProcessBullet skips placed objects with LODSET_PLAYER_SET.</summary>
    public bool IsPlayerSet { get; init; }

    /// <summary>Retail ray exemption: CEngine::ProcessImpactBullet skips active LODSET_DESTROYED models.</summary>
    public bool IsDestroyedModel { get; init; }

    /// <summary>Retail exempts authored environment from traveller/noise tracing once moved or consumed.</summary>
    public bool InDynamicList { get; set; }

    /// <summary>
    /// Bent geometry and empty meshes must use TryCast instead.
    /// </summary>
    public bool SupportsRetailRay => Placement.BentGeometry == null && Mesh.Faces.Length > 0;

    /// <summary>Retail traversal: projected bent-local box followed by FUN_00485550-style mesh tracing.</summary>
    public bool TryCastRetail(Vector3d origin, Vector3d end, ref double nearest, out WorldRayHit hit)
    {
        hit = default;
        Vector3d direction = new(end.X - origin.X, end.Y - origin.Y, end.Z - origin.Z);
        double length = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y + direction.Z * direction.Z);
        if (length <= 0d) return false;

        // Built on the first call and reused; only position and orientation are written before
        // each cast, so its other state carries over between casts.
        _retailRay ??= new RetailRayModel(
            Owner,
            new RetailRayMesh(Mesh),
            // The datafile decoded-class bound remains the EXE floor. .mef-derived parent loads
            // retain their authored carrier; the shared model slot keeps the larger native marker
            // span. Never depend on the object's current translation/orientation.
            Placement.Model.NativeMarkerBound);
        _retailRay.Position[0] = PoseOrigin.X;
        _retailRay.Position[1] = PoseOrigin.Y;
        _retailRay.Position[2] = PoseOrigin.Z;
        PoseOrientation.CopyTo(_retailRay.M);
        RetailRayResult result = new() { Point = end };
        RetailModelRay.Cast(_retailRay, origin, end, ref result);
        if (!result.Hit) return false;

        // The hit distance becomes a fraction of the segment; only a nearer hit replaces the
        // current nearest one.
        double fraction = result.Distance / length;
        // Result.Distance is in world units while nearest is a 0 to 1 fraction of the segment; a
        // hit 50 units along a 200-unit segment gives 0.25.
        if (fraction >= nearest) return false;
        nearest = fraction;

        Vector3d normal = new(result.NormalX, result.NormalY, result.NormalZ);
        double normalLength = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z);
        if (normalLength > 0d) normal /= normalLength;
        // The normal is turned to face against the ray so that it always points back toward the
        // shooter.
        if (normal.X * direction.X + normal.Y * direction.Y + normal.Z * direction.Z > 0d)
        {
            normal = new Vector3d(-normal.X, -normal.Y, -normal.Z);
        }

        hit = new WorldRayHit(result.Point, new Vector3f((float)normal.X, (float)normal.Y, (float)normal.Z),
            result.Distance, result.Material, !result.HasFrontMaterial,
            false);
        return true;
    }

    public static ObjectCollisionEntry Create(
        MefCollisionMesh mesh,
        Vector3d origin,
        Matrix3f orientation,
        string instanceName,
        string label,
        string taskName,
        GameTask owner,
        WorldPlacement placement,
        bool isPlayerSet = false,
        bool isDestroyedModel = false)
    {
        // Static placements store the rotation from component-local into world; the engine's
        // bone transforms use the transpose. Transform mesh points by the transpose directly.
        Matrix3f bone = orientation.Transposed();
        var localVertices = new Vector3f[mesh.Vertices.Count];
        var vertices = new Vector3d[mesh.Vertices.Count];
        for (int index = 0; index < vertices.Length; index++)
        {
            localVertices[index] = mesh.Vertices[index];
            Vector3f world = bone.Transform(localVertices[index]);
            vertices[index] = new Vector3d(origin.X + world.X, origin.Y + world.Y, origin.Z + world.Z);
        }

        // IGI foliage/pole props carry a sphere LOD set; the engine's locate uses that sphere's
        // (much smaller) radius, not the push-out radius. A full-AABB radius would make the task
        // locate return the foliage centre, which for a tree floats well above the player and
        // fails every vertical gate.
        Vector3d center = origin;
        double radius = 0d;
        Vector3f rootCentre = default;
        // Only the first sphere is used; the same centre is kept in _rootCentre so UpdateTransform
        // can move it along with the mesh.
        if (mesh.Spheres.Count > 0)
        {
            MefCollisionSphere sphere = mesh.Spheres[0];
            rootCentre = sphere.Centre;
            Vector3f rotated = bone.Transform(sphere.Centre);
            center = new Vector3d(origin.X + rotated.X, origin.Y + rotated.Y, origin.Z + rotated.Z);
            radius = sphere.Radius;
        }
        else
        {
            // With no sphere the radius is the distance from the origin to the farthest vertex,
            // and the centre stays at the origin.
            foreach (Vector3d vertex in vertices)
            {
                double dx = vertex.X - center.X, dy = vertex.Y - center.Y, dz = vertex.Z - center.Z;
                radius = Math.Max(radius, Math.Sqrt(dx * dx + dy * dy + dz * dz));
            }
        }

        return new ObjectCollisionEntry(mesh, localVertices, vertices, center, radius, rootCentre,
            instanceName, label, taskName, owner, placement, origin, orientation)
        {
            IsPlayerSet = isPlayerSet,
            IsDestroyedModel = isDestroyedModel,
        };
    }

    /// <summary>
    /// Re-derives the world-space vertices and centre from the object's current pose and the
    /// native-space mesh, so a task-driven (bent/element) object keeps its real spatial extent.
    /// <paramref name="positionMetres"/> is the object root in metres (4096 world units per metre);
    /// <paramref name="orientation"/> is the object's current orientation, applied transposed.
    /// </summary>
    public void UpdateTransform(Vector3d positionMetres, Matrix3f orientation)
    {
        // Converts metres to world units, so 1.5 m becomes 6144 units.
        Vector3d origin = new Vector3d(positionMetres.X * 4096.0, positionMetres.Y * 4096.0, positionMetres.Z * 4096.0);
        Matrix3f bone = orientation.Transposed();
        for (int index = 0; index < _vertices.Length; index++)
        {
            Vector3f rotated = bone.Transform(_localVertices[index]);
            _vertices[index] = new Vector3d(origin.X + rotated.X, origin.Y + rotated.Y, origin.Z + rotated.Z);
        }

        Vector3f rotatedCentre = bone.Transform(_rootCentre);
        Centre = new Vector3d(origin.X + rotatedCentre.X, origin.Y + rotatedCentre.Y, origin.Z + rotatedCentre.Z);
        PoseOrigin = origin;
        PoseOrientation = orientation;
        // The closed vertices and ClosedCentre are left at the pose they had before.
        IsDynamic = true;
    }

    /// <summary>Translates the world mesh without rotating it (native task commands).</summary>
    public void Translate(Vector3d displacementUnits)
    {
        for (int index = 0; index < _vertices.Length; index++)
        {
            // Both the live and the closed copies are moved, so a closed-transform cast also sees
            // the shift.
            _vertices[index] = _vertices[index] + displacementUnits;
            _closedVertices[index] = _closedVertices[index] + displacementUnits;
        }

        Centre = Centre + displacementUnits;
        ClosedCentre = ClosedCentre + displacementUnits;
        PoseOrigin = PoseOrigin + displacementUnits;
        IsDynamic = true;
    }

    private static (Vector3d Min, Vector3d Max) BoundsOf(Vector3d[] vertices)
    {
        var min = new Vector3d(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
        var max = new Vector3d(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);
        foreach (Vector3d vertex in vertices)
        {
            min = new Vector3d(
                Math.Min(min.X, vertex.X), Math.Min(min.Y, vertex.Y), Math.Min(min.Z, vertex.Z));
            max = new Vector3d(
                Math.Max(max.X, vertex.X), Math.Max(max.Y, vertex.Y), Math.Max(max.Z, vertex.Z));
        }

        return (min, max);
    }

    /// <summary>
    /// Locate cast against the mesh. Keeps the nearest hit, preferring front-facing hits over
    /// back-facing ones within the tie distance, and replaces <paramref name="best"/> only when
    /// this mesh yields a nearer hit.
    /// </summary>
    public bool TryLocateCast(Vector3d origin, Vector3d direction, ref LocateHit best)
    {
        double length = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y + direction.Z * direction.Z);
        if (length <= 0d) return false;
        // Faces whose bounds lie wholly outside the segment's padded box cannot be hit and are
        // skipped; the exact ray/triangle test decides every remaining result.
        double x0 = Math.Min(origin.X, origin.X + direction.X) - CastBoxSlack, x1 = Math.Max(origin.X, origin.X + direction.X) + CastBoxSlack;
        double y0 = Math.Min(origin.Y, origin.Y + direction.Y) - CastBoxSlack, y1 = Math.Max(origin.Y, origin.Y + direction.Y) + CastBoxSlack;
        double z0 = Math.Min(origin.Z, origin.Z + direction.Z) - CastBoxSlack, z1 = Math.Max(origin.Z, origin.Z + direction.Z) + CastBoxSlack;
        // Work is done on a local copy so best changes only when this mesh gives a nearer hit
        // overall.
        LocateHit localBest = best;
        bool localFound = false;
        foreach (MefCollisionFace face in Mesh.Faces)
        {
            Vector3d a = _vertices[face.I0], b = _vertices[face.I1], c = _vertices[face.I2];
            if (a.X < x0 && b.X < x0 && c.X < x0 || a.X > x1 && b.X > x1 && c.X > x1 ||
                a.Y < y0 && b.Y < y0 && c.Y < y0 || a.Y > y1 && b.Y > y1 && c.Y > y1 ||
                a.Z < z0 && b.Z < z0 && c.Z < z0 || a.Z > z1 && b.Z > z1 && c.Z > z1)
            {
                continue;
            }
            if (!RayTriangle.Intersect(origin, direction, a, b, c, out double t)) continue;
            Vector3d normal = RayTriangle.Normal(a, b, c);
            // Degenerate triangles with a zero normal are skipped.
            if (normal.X == 0 && normal.Y == 0 && normal.Z == 0) continue;
            bool front = normal.X * direction.X + normal.Y * direction.Y + normal.Z * direction.Z > 0;
            // t is a fraction of direction, so multiplying by its length gives the distance in
            // world units.
            double distance = t * length;
            // Closer than the tie band, a new hit simply wins; inside the band the facing rule
            // decides.
            if (localBest.Found && distance + LocateTieUnits >= localBest.Distance)
            {
                // Within the tie a nearer hit wins unless it is a back face against a front best;
                // a farther hit wins only as a front face replacing a back-facing best.
                bool skip = distance >= localBest.Distance
                    ? distance - LocateTieUnits >= localBest.Distance || !front || localBest.Front
                    : !front && localBest.Front;
                if (skip)
                {
                    continue;
                }
            }
            // A front hit here means the normal points along the ray, so it is flipped to face the
            // caster; back hits mark crossing material.
            Vector3d outward = front ? new Vector3d(-normal.X, -normal.Y, -normal.Z) : normal;
            var hit = new WorldRayHit(
                new Vector3d(origin.X + direction.X * t, origin.Y + direction.Y * t, origin.Z + direction.Z * t),
                new Vector3f((float)outward.X, (float)outward.Y, (float)outward.Z), distance,
                Mesh.GlobalMaterial(face.Material), !front);
            localBest = new LocateHit(true, distance, front, hit);
            localFound = true;
        }

        // Ties against the incoming best keep the hit already stored.
        if (!localFound || (best.Found && localBest.Distance >= best.Distance)) return false;
        best = localBest;
        return true;
    }

    public void CollectTriangles(Vector3d min, Vector3d max, List<CollisionTriangle> into)
    {
        foreach (MefCollisionFace face in Mesh.Faces)
        {
            // A triangle that touches the box only partly is still added whole.
            if (Mesh.IsPortal(face.Material)) continue; // portals are traversable openings
            var triangle = new CollisionTriangle(_vertices[face.I0], _vertices[face.I1], _vertices[face.I2]);
            if (triangle.Overlaps(min, max)) into.Add(triangle);
        }
    }

    /// <summary>Nearest-hit ray cast against this mesh. Returns the updated nearest parameter.</summary>
    public bool TryCast(Vector3d origin, Vector3d direction, ref double nearest,
        bool useClosedTransform, bool includePortals, Func<Vector3d, bool>? portalIsOpening,
        out WorldRayHit hit)
    {
        hit = default;
        bool found = false;
        Vector3d[] vertices = useClosedTransform ? _closedVertices : _vertices;
        // Faces whose bounds lie wholly outside the segment's padded box are skipped before the
        // exact ray/triangle test, which alone decides every hit.
        double x0 = Math.Min(origin.X, origin.X + direction.X) - 1.0, x1 = Math.Max(origin.X, origin.X + direction.X) + 1.0;
        double y0 = Math.Min(origin.Y, origin.Y + direction.Y) - 1.0, y1 = Math.Max(origin.Y, origin.Y + direction.Y) + 1.0;
        double z0 = Math.Min(origin.Z, origin.Z + direction.Z) - 1.0, z1 = Math.Max(origin.Z, origin.Z + direction.Z) + 1.0;
        foreach (MefCollisionFace face in Mesh.Faces)
        {
            if (Mesh.IsPortal(face.Material))
            {
                if (!includePortals) continue;
                Vector3d corner = vertices[face.I0];
                Vector3d average = new((corner.X + vertices[face.I1].X + vertices[face.I2].X) / 3.0,
                    (corner.Y + vertices[face.I1].Y + vertices[face.I2].Y) / 3.0,
                    (corner.Z + vertices[face.I1].Z + vertices[face.I2].Z) / 3.0);
                // The opening test gets the triangle centroid; a null callback treats every portal
                // as solid.
                if (portalIsOpening?.Invoke(average) == true) continue;
            }

            Vector3d a = vertices[face.I0], b = vertices[face.I1], c = vertices[face.I2];
            if (a.X < x0 && b.X < x0 && c.X < x0 || a.X > x1 && b.X > x1 && c.X > x1 ||
                a.Y < y0 && b.Y < y0 && c.Y < y0 || a.Y > y1 && b.Y > y1 && c.Y > y1 ||
                a.Z < z0 && b.Z < z0 && c.Z < z0 || a.Z > z1 && b.Z > z1 && c.Z > z1)
            {
                continue;
            }
            // nearest is a fraction of direction that the caller passes in, and it is shared
            // across meshes so only a nearer hit is taken.
            if (!RayTriangle.Intersect(origin, direction, a, b, c, out double t) || t >= nearest) continue;
            Vector3d normal = RayTriangle.Normal(a, b, c);
            if (normal.X == 0 && normal.Y == 0 && normal.Z == 0) continue;

            bool front = normal.X * direction.X + normal.Y * direction.Y + normal.Z * direction.Z > 0;
            if (front) normal = new Vector3d(-normal.X, -normal.Y, -normal.Z);
            bool crossingMaterial = !front;
            nearest = t;
            found = true;
            // Distance is reported in world units even though nearest holds the fraction t.
            double length = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y + direction.Z * direction.Z);
            hit = new WorldRayHit(
                new Vector3d(origin.X + direction.X * t, origin.Y + direction.Y * t, origin.Z + direction.Z * t),
                new Vector3f((float)normal.X, (float)normal.Y, (float)normal.Z),
                t * length, Mesh.GlobalMaterial(face.Material), crossingMaterial);
        }

        return found;
    }
}

/// <summary>
/// Distance is in world units; Front means the surface normal points along the ray.
/// </summary>
internal readonly record struct LocateHit(bool Found, double Distance, bool Front, WorldRayHit Hit);
