using FentaTec.Core.Numerics;

namespace FentaTec.Game.Physics;

/// <summary>
/// The convex hull of a point set, as a rigid body uses it: the hull's corners, its outward face
/// planes, and the mass properties of the solid it bounds at unit density.
/// </summary>
public sealed class ConvexHull
{
    private ConvexHull(Vector3d[] vertices, HullFace[] faces, Vector3d centroid, Matrix3d unitInertia)
    {
        Vertices = vertices;
        Faces = faces;
        Centroid = centroid;
        UnitInertia = unitInertia;
    }

    /// <summary>The hull's corners.</summary>
    public IReadOnlyList<Vector3d> Vertices { get; }

    /// <summary>One plane for each triangle of the hull's surface.</summary>
    public IReadOnlyList<HullFace> Faces { get; }

    /// <summary>The centre of mass of the solid hull.</summary>
    public Vector3d Centroid { get; }

    /// <summary>The inertia tensor about <see cref="Centroid"/> for a hull of one unit of mass.</summary>
    public Matrix3d UnitInertia { get; }

    /// <summary>
    /// Builds the hull of <paramref name="points"/>. Where there are more than
    /// <paramref name="maximumVertices"/> points, the hull is built from the points furthest out
    /// along that many directions spread evenly over the sphere.
    /// </summary>
    /// <exception cref="ArgumentException">The points do not span a solid.</exception>
    public static ConvexHull Build(IReadOnlyList<Vector3d> points, int maximumVertices)
    {
        ArgumentNullException.ThrowIfNull(points);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumVertices, 4);

        List<Vector3d> distinct = [.. new HashSet<Vector3d>(points)];
        if (distinct.Count > maximumVertices)
        {
            distinct = Extremes(distinct, maximumVertices);
        }

        List<(int A, int B, int C)> triangles = Triangulate(distinct);

        // The corners are the points the surface uses, renumbered in the order first met.
        Dictionary<int, int> renumbered = [];
        List<Vector3d> vertices = [];
        foreach ((int a, int b, int c) in triangles)
        {
            foreach (int index in (int[])[a, b, c])
            {
                if (renumbered.TryAdd(index, vertices.Count))
                {
                    vertices.Add(distinct[index]);
                }
            }
        }

        HullFace[] faces = new HullFace[triangles.Count];
        for (int i = 0; i < triangles.Count; i++)
        {
            (int a, int b, int c) = triangles[i];
            Vector3d normal = Vector3d.Cross(distinct[b] - distinct[a], distinct[c] - distinct[a]).Normalized();
            faces[i] = new HullFace(normal, Vector3d.Dot(normal, distinct[a]));
        }

        (Vector3d centroid, Matrix3d inertia) = MassProperties(distinct, triangles, vertices);
        return new ConvexHull([.. vertices], faces, centroid, inertia);
    }

    /// <summary>The surface triangles, each wound counter-clockwise seen from outside.</summary>
    private static List<(int A, int B, int C)> Triangulate(List<Vector3d> points)
    {
        if (points.Count < 4)
        {
            throw new ArgumentException("A convex hull needs at least four distinct points.", nameof(points));
        }

        double scale = 0;
        foreach (Vector3d point in points)
        {
            scale = Math.Max(scale, Math.Max(Math.Abs(point.X), Math.Max(Math.Abs(point.Y), Math.Abs(point.Z))));
        }

        double epsilon = Math.Max(scale, 1.0) * 1e-9;

        // The first solid: the two points furthest apart along X, the point furthest from the line
        // through them, and the point furthest from the plane through those three.
        int i0 = 0, i1 = 0;
        for (int i = 1; i < points.Count; i++)
        {
            if (points[i].X < points[i0].X) i0 = i;
            if (points[i].X > points[i1].X) i1 = i;
        }

        if (i0 == i1)
        {
            i1 = Furthest(points, i => (points[i] - points[i0]).LengthSquared);
        }

        Vector3d axis = points[i1] - points[i0];
        int i2 = Furthest(points, i => Vector3d.Cross(axis, points[i] - points[i0]).LengthSquared);
        Vector3d planeNormal = Vector3d.Cross(axis, points[i2] - points[i0]);
        int i3 = Furthest(points, i => Math.Abs(Vector3d.Dot(planeNormal, points[i] - points[i0])));
        if (planeNormal.Length <= epsilon
            || Math.Abs(Vector3d.Dot(planeNormal.Normalized(), points[i3] - points[i0])) <= epsilon)
        {
            throw new ArgumentException("The points of a convex hull must not all lie in one plane.", nameof(points));
        }

        Vector3d inside = (points[i0] + points[i1] + points[i2] + points[i3]) / 4;
        List<(int A, int B, int C)> faces = [];
        foreach ((int a, int b, int c) in ((int, int, int)[])[(i0, i1, i2), (i0, i3, i1), (i1, i3, i2), (i2, i3, i0)])
        {
            faces.Add(Outward(points, a, b, c, inside));
        }

        HashSet<int> used = [i0, i1, i2, i3];
        for (int p = 0; p < points.Count; p++)
        {
            if (used.Contains(p))
            {
                continue;
            }

            List<(int A, int B, int C)> visible = faces.FindAll(face => Height(points, face, points[p]) > epsilon);
            if (visible.Count == 0)
            {
                continue;
            }

            // The horizon is every edge of the visible faces whose reverse is not also visible;
            // each becomes the base of a new face up to the point, wound as the face it left.
            HashSet<(int, int)> edges = [];
            foreach ((int a, int b, int c) in visible)
            {
                edges.Add((a, b));
                edges.Add((b, c));
                edges.Add((c, a));
            }

            faces.RemoveAll(visible.Contains);
            foreach ((int u, int v) in edges)
            {
                if (!edges.Contains((v, u)))
                {
                    faces.Add((u, v, p));
                }
            }
        }

        return faces;
    }

    /// <summary>The face wound so its normal points away from <paramref name="inside"/>.</summary>
    private static (int A, int B, int C) Outward(List<Vector3d> points, int a, int b, int c, Vector3d inside) =>
        Height(points, (a, b, c), inside) > 0 ? (a, c, b) : (a, b, c);

    /// <summary>How far above the face's plane, along its unnormalised normal, a point lies.</summary>
    private static double Height(List<Vector3d> points, (int A, int B, int C) face, Vector3d point)
    {
        Vector3d a = points[face.A];
        Vector3d normal = Vector3d.Cross(points[face.B] - a, points[face.C] - a);
        double length = normal.Length;
        return length > 0 ? Vector3d.Dot(normal, point - a) / length : 0;
    }

    private static int Furthest(List<Vector3d> points, Func<int, double> measure)
    {
        int best = 0;
        double most = double.MinValue;
        for (int i = 0; i < points.Count; i++)
        {
            double value = measure(i);
            if (value > most)
            {
                most = value;
                best = i;
            }
        }

        return best;
    }

    /// <summary>The points furthest out along <paramref name="count"/> directions spread evenly over the sphere.</summary>
    private static List<Vector3d> Extremes(List<Vector3d> points, int count)
    {
        HashSet<Vector3d> chosen = [];
        double golden = Math.PI * (3 - Math.Sqrt(5));
        for (int k = 0; k < count; k++)
        {
            double z = 1 - (2 * (k + 0.5) / count);
            double ring = Math.Sqrt(1 - (z * z));
            Vector3d direction = new(Math.Cos(golden * k) * ring, Math.Sin(golden * k) * ring, z);
            chosen.Add(points[Furthest(points, i => Vector3d.Dot(points[i], direction))]);
        }

        return [.. chosen];
    }

    /// <summary>
    /// The centre of mass and the unit-mass inertia about it, summed over the tetrahedra each
    /// surface triangle makes with a point inside.
    /// </summary>
    private static (Vector3d Centroid, Matrix3d UnitInertia) MassProperties(
        List<Vector3d> points, List<(int A, int B, int C)> triangles, List<Vector3d> corners)
    {
        Vector3d reference = default;
        foreach (Vector3d corner in corners)
        {
            reference += corner;
        }

        reference /= corners.Count;

        double volume = 0;
        Vector3d moment = default;
        double xx = 0, yy = 0, zz = 0, xy = 0, xz = 0, yz = 0;
        foreach ((int ia, int ib, int ic) in triangles)
        {
            Vector3d a = points[ia] - reference;
            Vector3d b = points[ib] - reference;
            Vector3d c = points[ic] - reference;
            double det = Vector3d.Dot(a, Vector3d.Cross(b, c));
            volume += det / 6;
            moment += (a + b + c) * (det / 24);

            // The second moments of a tetrahedron with a corner at the origin:
            // det / 120 * (a aᵀ + b bᵀ + c cᵀ + s sᵀ) with s = a + b + c.
            Vector3d s = a + b + c;
            double w = det / 120;
            xx += w * ((a.X * a.X) + (b.X * b.X) + (c.X * c.X) + (s.X * s.X));
            yy += w * ((a.Y * a.Y) + (b.Y * b.Y) + (c.Y * c.Y) + (s.Y * s.Y));
            zz += w * ((a.Z * a.Z) + (b.Z * b.Z) + (c.Z * c.Z) + (s.Z * s.Z));
            xy += w * ((a.X * a.Y) + (b.X * b.Y) + (c.X * c.Y) + (s.X * s.Y));
            xz += w * ((a.X * a.Z) + (b.X * b.Z) + (c.X * c.Z) + (s.X * s.Z));
            yz += w * ((a.Y * a.Z) + (b.Y * b.Z) + (c.Y * c.Z) + (s.Y * s.Z));
        }

        // Per unit mass, moved from the reference point to the centre of mass.
        Vector3d m = moment / volume;
        xx = (xx / volume) - (m.X * m.X);
        yy = (yy / volume) - (m.Y * m.Y);
        zz = (zz / volume) - (m.Z * m.Z);
        xy = (xy / volume) - (m.X * m.Y);
        xz = (xz / volume) - (m.X * m.Z);
        yz = (yz / volume) - (m.Y * m.Z);

        // The inertia tensor is trace(C)·I − C for the covariance C.
        Matrix3d inertia = new(
            yy + zz, -xy, -xz,
            -xy, xx + zz, -yz,
            -xz, -yz, xx + yy);
        return (reference + m, inertia);
    }
}
