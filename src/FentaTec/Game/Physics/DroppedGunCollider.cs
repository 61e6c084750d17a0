using FentaTec.Core.Numerics;

namespace FentaTec.Game.Physics;

/// <summary>
/// Collision shape of a dropped gun mesh. Floor contacts come from a sampled set of support
/// vertices, and wall contacts from sweeping the same vertices between two poses.
/// </summary>
public sealed class DroppedGunCollider
{
    private readonly Vector3f[] _vertices;
    private readonly Vector3f[] _contactVertices;
    private ConvexHull? _hull;

    public DroppedGunCollider(IEnumerable<Vector3f> vertices)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        _vertices = vertices.ToArray();
        if (_vertices.Length == 0)
            throw new ArgumentException("A gun collider needs at least one vertex.", nameof(vertices));
        // Support vertices are computed once here; contact queries test only this subset, while
        // LowestZ, LeadingOffset and ClearanceAlong scan every vertex.
        _contactVertices = BuildSupportVertices(_vertices);
    }

    /// <summary>
    /// The convex hull of the gun mesh, built on first use.
    /// </summary>
    public ConvexHull Hull => _hull ??= ConvexHull.Build(new QArray<Vector3d>(
        new List<Vector3d>(_vertices.Select(vertex => new Vector3d(vertex.X, vertex.Y, vertex.Z)))), 64);
    public int VertexCount => _vertices.Length;
    public int ContactVertexCount => _contactVertices.Length;

    public DroppedGunMeshBody CreateRigidBody(
        Vector3d origin, Matrix3f orientation, Vector3d velocity, Vector3d spin)
        => new(this, origin, orientation, velocity, spin);

    public bool TryGroundContact(
        Vector3d origin, Matrix3f orientation, RagdollWorld world,
        out Vector3f localPoint, out double penetration)
    {
        ArgumentNullException.ThrowIfNull(world);
        localPoint = default;
        penetration = 0;
        // Picks the contact vertex that sits deepest below the ground.
        Matrix3f localToWorld = orientation.Transposed();
        foreach (Vector3f point in _contactVertices)
        {
            Vector3f rotated = localToWorld.Transform(point);
            Vector3d world_position = origin + new Vector3d(rotated.X, rotated.Y, rotated.Z);
            if (world.TryGround(world_position, out double groundZ) &&
                groundZ > world_position.Z + penetration)
            {
                localPoint = point;
                penetration = groundZ - world_position.Z;
            }
        }
        return penetration > 0;
    }

    /// <summary>
    /// Sweeps each contact vertex from its previous to its current world position and returns the
    /// deepest surface penetration along the hit normal.
    /// </summary>
    internal bool TrySurfaceContact(
        Vector3d previousOrigin, Matrix3f previousOrientation, Vector3d origin, Matrix3f orientation,
        RagdollWorld world, out Vector3f localPoint, out Vector3d normal, out double penetration)
    {
        localPoint = default;
        normal = default;
        penetration = 0;
        Matrix3f previousToWorld = previousOrientation.Transposed();
        Matrix3f localToWorld = orientation.Transposed();
        foreach (Vector3f point in _contactVertices)
        {
            Vector3f previousRotated = previousToWorld.Transform(point);
            Vector3f rotated = localToWorld.Transform(point);
            var startWorld = previousOrigin + new Vector3d(previousRotated.X, previousRotated.Y, previousRotated.Z);
            var endWorld = origin + new Vector3d(rotated.X, rotated.Y, rotated.Z);
            var delta = endWorld - startWorld;
            double length = delta.Length;
            // A vertex that moved less than 1e-6 is skipped, so a body at rest never reports a
            // wall contact from this sweep.
            if (length <= 1e-6 || !world.TrySurface(startWorld, delta, length, out var contact, out var surfaceNormal))
                continue;
            // Depth is how far the swept end point lies behind the hit point along the normal; an
            // end still in front clamps to zero and is ignored.
            double depth = Math.Max(Vector3d.Dot(contact - endWorld, surfaceNormal), 0);
            if (depth > penetration)
            {
                localPoint = point;
                normal = surfaceNormal;
                penetration = depth;
            }
        }
        return penetration > 0;
    }

    /// <summary>
    /// The mesh vertices that are extremal along each of the 26 probe directions, deduplicated by index.
    /// </summary>
    private static Vector3f[] BuildSupportVertices(Vector3f[] vertices)
    {
        var indices = new HashSet<int>();
        for (int x = -1; x <= 1; x++)
        for (int y = -1; y <= 1; y++)
        for (int z = -1; z <= 1; z++)
        {
            // The zero direction is skipped, leaving 26 probes: 6 faces, 12 edges and 8 corners of
            // a cube.
            if (x == 0 && y == 0 && z == 0) continue;
            var probe = new Vector3f(x, y, z);
            // Starting at index zero with negative infinity means every probe picks some vertex,
            // so the result holds between 1 and 26 vertices.
            int best = 0;
            float best_dot = float.NegativeInfinity;
            for (int index = 0; index < vertices.Length; index++)
            {
                float dot = Vector3f.Dot(vertices[index], probe);
                if (dot > best_dot)
                {
                    best = index;
                    best_dot = dot;
                }
            }
            // Ties keep the lowest index, and the set drops vertices shared by several probes, so
            // a box mesh yields only its 8 corners.
            indices.Add(best);
        }
        return indices.Select(index => vertices[index]).ToArray();
    }

    /// <summary>
    /// The lowest z offset of any mesh vertex from the gun origin under the given orientation.
    /// </summary>
    public double LowestZ(Matrix3f orientation)
    {
        // Starts at double.MaxValue, but the constructor rejects an empty mesh, so a real vertex
        // always replaces it.
        double lowest = double.MaxValue;
        foreach (Vector3f vertex in _vertices)
        {
            Vector3f rotated = orientation.Transposed().Transform(vertex);
            lowest = Math.Min(lowest, rotated.Z);
        }
        return lowest;
    }

    /// <summary>
    /// The rotated mesh vertex offset that reaches furthest along <paramref name="direction"/>.
    /// </summary>
    public Vector3d LeadingOffset(Matrix3f orientation, Vector3d direction)
    {
        Vector3d leading = default;
        double best = double.NegativeInfinity;
        foreach (Vector3f vertex in _vertices)
        {
            Vector3f rotated = orientation.Transposed().Transform(vertex);
            var offset = new Vector3d(rotated.X, rotated.Y, rotated.Z);
            double dot = Vector3d.Dot(offset, direction);
            if (dot > best)
            {
                best = dot;
                leading = offset;
            }
        }
        return leading;
    }

    /// <summary>
    /// How far the rotated mesh reaches against <paramref name="surfaceNormal"/>.
    /// </summary>
    public double ClearanceAlong(Matrix3f orientation, Vector3d surfaceNormal)
    {
        // Returns the largest distance any vertex reaches opposite the normal; placing the origin
        // this far out along the normal keeps the whole mesh on the normal's side.
        double clearance = double.NegativeInfinity;
        foreach (Vector3f vertex in _vertices)
        {
            Vector3f rotated = orientation.Transposed().Transform(vertex);
            clearance = Math.Max(clearance,
                -Vector3d.Dot(new Vector3d(rotated.X, rotated.Y, rotated.Z), surfaceNormal));
        }
        return clearance;
    }
}
