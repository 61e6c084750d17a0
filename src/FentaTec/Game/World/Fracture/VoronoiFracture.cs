/*
 * Cuts a closed polygon surface into chunks, one per seed point, the way Voronoi cells divide
 * space. Break gives each seed the caller's bounding planes plus a plane against every other seed
 * and hands them to Cell. Cell keeps the front part of each surface face, builds a wall on each
 * plane from a large square clipped by the other planes, and trims each wall to where its plane
 * cuts the surface. A private Shape holds the surface's box, an on-plane tolerance and a cache of
 * plane sections, and its ray-parity test decides whether a cell with no surviving surface faces
 * lies inside. SeedsToward supplies seeds gathered around a struck point, and Describe gives each
 * chunk its box centre, bounding radius and box volume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World.Fracture;

/// <summary>
/// Breaks a closed surface into Voronoi cells around a set of seed points.
/// </summary>
public static class VoronoiFracture
{
    /// <summary>The texture-coordinate scale of the freshly cut interior faces.</summary>
    public const float InteriorTextureScale = 0.5f;

    /// <summary>Cuts <paramref name="surface"/> into one chunk per seed, each clipped by <paramref name="bounds"/>.</summary>
    public static List<FractureChunk> Break(IReadOnlyList<FracturePolygon> surface, ReadOnlySpan<Vector3f> seeds, ReadOnlySpan<FracturePlane> bounds, float minimumArea)
    {
        // A null surface throws; an empty surface or no seeds returns an empty list before a Shape
        // is built from it.
        ArgumentNullException.ThrowIfNull(surface);
        var chunks = new List<FractureChunk>();
        if (surface.Count == 0 || seeds.Length == 0)
        {
            return chunks;
        }
        var shape = new Shape(surface);
        // One list serves every cell: it is cleared and refilled with the bounds and then the
        // planes against the other seeds.
        var planes = new List<FracturePlane>(bounds.Length + seeds.Length);
        for (var cell = 0; cell < seeds.Length; cell++)
        {
            planes.Clear();
            planes.AddRange(bounds);
            for (var other = 0; other < seeds.Length; other++)
            {
                // A seed at the same point as this one, squared gap at most 1e-10, adds no plane,
                // so neither cuts the other.
                if (other != cell && (seeds[other] - seeds[cell]).LengthSquared > 1e-10f)
                {
                    planes.Add(FracturePlane.Between(seeds[cell], seeds[other]));
                }
            }
            // Cell returns null when nothing of the surface falls in this seed's region, so the
            // result can hold fewer chunks than seeds.
            var chunk = Cell(shape, planes, minimumArea);
            if (chunk is not null)
            {
                chunks.Add(chunk);
            }
        }
        return chunks;
    }

    /// <summary>Seeds scattered through a box, drawn toward the struck point.</summary>
    public static Vector3f[] SeedsToward(Vector3f minimum, Vector3f maximum, Vector3f struck, int count, IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(random);
        // A count below one still gives one seed.
        var seeds = new Vector3f[Math.Max(count, 1)];
        var extent = maximum - minimum;
        // The struck point is clamped into the box before seeds are drawn toward it.
        var centre = new Vector3f(
            Math.Clamp(struck.X, minimum.X, maximum.X),
            Math.Clamp(struck.Y, minimum.Y, maximum.Y),
            Math.Clamp(struck.Z, minimum.Z, maximum.Z));
        for (var i = 0; i < seeds.Length; i++)
        {
            // Each seed starts at a point in the box and is moved toward the centre by the square
            // root of a second draw; a draw of 0.25 gives pull 0.5, halfway between centre and
            // point.
            var point = minimum + new Vector3f(extent.X * random.NextSingle(), extent.Y * random.NextSingle(), extent.Z * random.NextSingle());
            var pull = MathF.Sqrt(random.NextSingle());
            seeds[i] = centre + (point - centre) * pull;
        }
        return seeds;
    }

    private static (Vector3f Across, Vector3f Up) Axes(Vector3f normal)
    {
        // Z is the helper axis unless the normal's Z component reaches 0.9 in size, where its
        // cross product with Z would grow short; X is used then. The two results are at right
        // angles to the normal and to each other, and serve to flatten points on a plane into 2D.
        var across = Vector3f.Cross(MathF.Abs(normal.Z) < 0.9f ? Vector3f.UnitZ : Vector3f.UnitX, normal).Normalized();
        return (across, Vector3f.Cross(normal, across));
    }

    private static FractureChunk? Cell(Shape shape, List<FracturePlane> planes, float minimumArea)
    {
        var faces = new List<FracturePolygon>();
        // Each face is cut by every plane in turn, keeping its front part; once a cut leaves
        // nothing the face is dropped, as is a survivor smaller than minimumArea.
        foreach (var face in shape.Surface)
        {
            FracturePolygon? kept = face;
            foreach (var plane in planes)
            {
                kept.Split(in plane, out var front, out _);
                kept = front;
                if (kept == null)
                {
                    break;
                }
            }
            if (kept != null && kept.Area() >= minimumArea)
            {
                faces.Add(kept);
            }
        }

        // Wall i is the part of plane i that lies in front of every other plane.
        var walls = new FracturePolygon?[planes.Count];
        var anyWall = false;
        for (var i = 0; i < planes.Count; i++)
        {
            walls[i] = Wall(shape, planes, i);
            anyWall |= walls[i] != null;
        }
        // With no surface faces left the cell is kept only when it has walls and the average of
        // their vertices tests inside the surface; Middle is reached only when some wall exists.
        if (faces.Count == 0 && (!anyWall || !shape.Contains(Middle(walls))))
        {
            return null;
        }

        // Each wall is trimmed to where its plane cuts the surface, giving the interior faces that
        // close the chunk.
        for (var i = 0; i < planes.Count; i++)
        {
            var wall = walls[i];
            if (wall == null)
            {
                continue;
            }
            var plane = planes[i];
            var cap = Cap(shape, wall, in plane, minimumArea);
            if (cap != null)
            {
                faces.Add(cap);
            }
        }
        return faces.Count != 0 ? Describe(faces) : null;
    }

    private static FracturePolygon? Wall(Shape shape, List<FracturePlane> planes, int index)
    {
        var plane = planes[index];
        var normal = plane.Normal;
        var (across, up) = Axes(normal);
        // The square is centred on the shape's middle moved back along the normal by its distance
        // to the plane, and reaches twice the box diagonal each way, which is wider than any cut
        // through the shape's box.
        var centre = shape.Middle - normal * plane.Distance(shape.Middle);
        var reach = shape.Size * 2f;
        var corners = new List<Vertex3D>(4)
        {
            new Vertex3D(centre - across * reach - up * reach, normal, 0f, 0f, 0f, 0f, default, default),
            new Vertex3D(centre + across * reach - up * reach, normal, 0f, 0f, 0f, 0f, default, default),
            new Vertex3D(centre + across * reach + up * reach, normal, 0f, 0f, 0f, 0f, default, default),
            new Vertex3D(centre - across * reach + up * reach, normal, 0f, 0f, 0f, 0f, default, default),
        };
        FracturePolygon? wall = new FracturePolygon(corners, -1);
        // The square is cut by every other plane, keeping the front part; the loop stops once
        // nothing remains, and null means this plane gives the cell no face.
        for (var other = 0; other < planes.Count && wall != null; other++)
        {
            if (other == index)
            {
                continue;
            }
            var piece = wall;
            var cut = planes[other];
            piece.Split(in cut, out wall, out _);
        }
        return wall;
    }

    private static Vector3f Middle(FracturePolygon?[] walls)
    {
        var sum = default(Vector3f);
        var count = 0;
        foreach (var wall in walls)
        {
            if (wall == null)
            {
                continue;
            }
            foreach (var vertex in wall.Vertices)
            {
                sum += vertex.Position;
                count++;
            }
        }
        // The count is floored at one, so walls with no vertices return the starting sum rather
        // than dividing by zero.
        return sum * (1f / Math.Max(count, 1));
    }

    private static FracturePolygon? Cap(Shape shape, FracturePolygon wall, in FracturePlane plane, float minimumArea)
    {
        // The section is the convex outline where the plane meets the surface, shared through the
        // Shape cache; null means the plane misses the surface and there is no cap.
        var section = shape.Section(in plane);
        if (section == null)
        {
            return null;
        }
        var normal = plane.Normal;
        var (across, up) = Axes(normal);

        var outline = section.Select(p => (Vector3f.Dot(p, across), Vector3f.Dot(p, up))).ToList();
        // A cached section may have been built for the same plane facing the other way, so its
        // order can be clockwise in this plane's axes; a negative shoelace sum reverses it to
        // counter-clockwise, which the clip below needs so that inside means a non-negative Side.
        var winding = 0f;
        for (var i = 0; i < outline.Count; i++)
        {
            var current = outline[i];
            var next = outline[(i + 1) % outline.Count];
            winding += current.Item1 * next.Item2 - next.Item1 * current.Item2;
        }
        if (winding < 0f)
        {
            outline.Reverse();
        }

        var clipped = wall.Vertices.Select(v => (Vector3f.Dot(v.Position, across), Vector3f.Dot(v.Position, up))).ToList();
        // The flattened wall is clipped against each outline edge in turn, keeping points on or
        // left of it; the loop stops once fewer than three points remain.
        for (var i = 0; i < outline.Count && clipped.Count >= 3; i++)
        {
            var from = outline[i];
            var to = outline[(i + 1) % outline.Count];
            var kept = new List<(float, float)>(clipped.Count + 2);
            for (var j = 0; j < clipped.Count; j++)
            {
                var a = clipped[j];
                var b = clipped[(j + 1) % clipped.Count];
                var sideA = Side(a);
                var sideB = Side(b);
                if (sideA >= 0f)
                {
                    kept.Add(a);
                }
                if ((sideA >= 0f) != (sideB >= 0f))
                {
                    // The crossing is placed by the ratio of Side values; sideA 2 and sideB -6
                    // give t 0.25, a quarter of the way from a to b.
                    var t = sideA / (sideA - sideB);
                    kept.Add((a.Item1 + (b.Item1 - a.Item1) * t, a.Item2 + (b.Item2 - a.Item2) * t));
                }
            }
            clipped = kept;

            float Side((float, float) p)
                => (to.Item1 - from.Item1) * (p.Item2 - from.Item2) - (to.Item2 - from.Item2) * (p.Item1 - from.Item1);
        }
        if (clipped.Count < 3)
        {
            return null;
        }

        // Each 2D point is lifted back as the plane's offset along its normal plus its across and
        // up parts; its texture coordinates are those 2D coordinates times InteriorTextureScale.
        var origin = normal * plane.Offset;
        var vertices = new List<Vertex3D>(clipped.Count);
        foreach (var (s, t) in clipped)
        {
            vertices.Add(new Vertex3D(origin + across * s + up * t, normal, s * InteriorTextureScale, t * InteriorTextureScale, 0f, 0f, default, default));
        }
        var cap = new FracturePolygon(vertices, -1);
        return cap.Area() >= minimumArea ? cap : null;
    }

    private static List<(float, float, Vector3f)> Hull(List<(float, float, Vector3f)> points)
    {
        // Monotone chain: points are sorted in place by first then second coordinate; the first
        // pass builds the lower chain left to right, the second the upper chain right to left.
        points.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
        var hull = new List<(float, float, Vector3f)>(points.Count + 1);
        for (var pass = 0; pass < 2; pass++)
        {
            var start = hull.Count;
            for (var i = 0; i < points.Count; i++)
            {
                var point = points[pass == 0 ? i : points.Count - 1 - i];
                // A point is popped while the last two and the new one fail to turn left by more
                // than 1e-9, so collinear and repeated points drop out and the hull runs
                // counter-clockwise; each pass pops only points it added.
                while (hull.Count >= start + 2 && Turn(hull[hull.Count - 2], hull[hull.Count - 1], point) <= 1e-9f)
                {
                    hull.RemoveAt(hull.Count - 1);
                }
                hull.Add(point);
            }
            // Each pass ends on the point the other pass starts from, so it is removed once to
            // avoid a repeat.
            hull.RemoveAt(hull.Count - 1);
        }
        return hull;

        static float Turn((float, float, Vector3f) o, (float, float, Vector3f) a, (float, float, Vector3f) b)
            => (a.Item1 - o.Item1) * (b.Item2 - o.Item2) - (a.Item2 - o.Item2) * (b.Item1 - o.Item1);
    }

    private static (Vector3f Minimum, Vector3f Maximum) Box(IReadOnlyList<FracturePolygon> faces)
    {
        // With no faces the box stays inverted, minimum above maximum.
        var minimum = new Vector3f(float.MaxValue, float.MaxValue, float.MaxValue);
        var maximum = new Vector3f(float.MinValue, float.MinValue, float.MinValue);
        foreach (var face in faces)
        {
            foreach (var vertex in face.Vertices)
            {
                var position = vertex.Position;
                minimum = new Vector3f(MathF.Min(minimum.X, position.X), MathF.Min(minimum.Y, position.Y), MathF.Min(minimum.Z, position.Z));
                maximum = new Vector3f(MathF.Max(maximum.X, position.X), MathF.Max(maximum.Y, position.Y), MathF.Max(maximum.Z, position.Z));
            }
        }
        return (minimum, maximum);
    }

    private static FractureChunk Describe(List<FracturePolygon> faces)
    {
        var (minimum, maximum) = Box(faces);
        var centre = (minimum + maximum) * 0.5f;
        var radius = 0f;
        foreach (var face in faces)
        {
            foreach (var vertex in face.Vertices)
            {
                // The radius is the largest distance from the box centre to any vertex, so a
                // sphere of it about the centre encloses the chunk.
                radius = MathF.Max(radius, (vertex.Position - centre).Length);
            }
        }
        var extent = maximum - minimum;
        // Each side is floored at 0.02 so a flat chunk still has volume; a 1 by 0.5 by 0 box gives
        // 1 × 0.5 × 0.02 = 0.01.
        var volume = MathF.Max(extent.X, 0.02f) * MathF.Max(extent.Y, 0.02f) * MathF.Max(extent.Z, 0.02f);
        return new FractureChunk(faces, centre, radius, volume);
    }

    /// <summary>The surface being broken, with its bounds and a cache of its plane sections.</summary>
    private sealed class Shape
    {
        /// <summary>
        /// Section results, nulls included, keyed by a canonical form of the plane.
        /// </summary>
        private readonly Dictionary<(int, int, int, int), List<Vector3f>?> _sections = new();

        public Shape(IReadOnlyList<FracturePolygon> surface)
        {
            Surface = surface;
            var (minimum, maximum) = Box(surface);
            Middle = (minimum + maximum) * 0.5f;
            // Size is the box diagonal, at least 0.0001; OnPlane is a ten-thousandth of it but not
            // below 1e-5, so a shape 10 across counts points within 0.001 of a plane as on it.
            Size = MathF.Max((maximum - minimum).Length, 0.0001f);
            OnPlane = MathF.Max(Size * 0.0001f, 1e-05f);
        }

        public IReadOnlyList<FracturePolygon> Surface { get; }

        public Vector3f Middle { get; }

        public float Size { get; }

        /// <summary>The distance within which a point counts as lying on a plane.</summary>
        public float OnPlane { get; }

        /// <summary>The convex outline where <paramref name="plane"/> cuts the surface; null when it does not.</summary>
        public List<Vector3f>? Section(in FracturePlane plane)
        {
            // The plane is flipped when its first non-zero normal component is negative, so a
            // plane and the same plane facing the other way share one cache entry.
            var flip = plane.Normal.X < 0f || plane.Normal.X == 0f && (plane.Normal.Y < 0f || plane.Normal.Y == 0f && plane.Normal.Z < 0f);
            var normal = flip ? plane.Normal * -1f : plane.Normal;
            var offset = flip ? -plane.Offset : plane.Offset;
            // Normal components are rounded to steps of 1e-5 and the offset to steps of OnPlane.
            var key = (
                (int)MathF.Round(normal.X * 100000f),
                (int)MathF.Round(normal.Y * 100000f),
                (int)MathF.Round(normal.Z * 100000f),
                (int)MathF.Round(offset / OnPlane));
            if (_sections.TryGetValue(key, out var cached))
            {
                return cached;
            }

            var crossings = new List<Vector3f>();
            foreach (var face in Surface)
            {
                var vertices = face.Vertices;
                for (var i = 0; i < vertices.Count; i++)
                {
                    var start = vertices[i].Position;
                    var end = vertices[(i + 1) % vertices.Count].Position;
                    var startDistance = plane.Distance(start);
                    var endDistance = plane.Distance(end);
                    // A start vertex within OnPlane is taken as it is; an end vertex on the plane
                    // is picked up as the start of the next edge. An edge passing clearly from
                    // side to side adds its crossing; distances 3 and -1 put it three quarters
                    // along.
                    if (MathF.Abs(startDistance) <= OnPlane)
                    {
                        crossings.Add(start);
                    }
                    else if (startDistance < -OnPlane && endDistance > OnPlane || startDistance > OnPlane && endDistance < -OnPlane)
                    {
                        crossings.Add(start + (end - start) * (startDistance / (startDistance - endDistance)));
                    }
                }
            }

            List<Vector3f>? section = null;
            // Fewer than three crossings, or a hull below three points, means no section, and that
            // null is cached as well.
            if (crossings.Count >= 3)
            {
                var (across, up) = Axes(plane.Normal);
                var projected = new List<(float, float, Vector3f)>(crossings.Count);
                foreach (var point in crossings)
                {
                    projected.Add((Vector3f.Dot(point, across), Vector3f.Dot(point, up), point));
                }
                var hull = Hull(projected);
                if (hull.Count >= 3)
                {
                    section = hull.Select(h => h.Item3).ToList();
                }
            }
            _sections[key] = section;
            return section;
        }

        /// <summary>Whether <paramref name="point"/> lies inside the closed surface, by ray parity.</summary>
        public bool Contains(Vector3f point)
        {
            // Each face is split into a fan of triangles from its first vertex, and an odd count
            // of hits ahead of the point means inside.
            var ray = new Vector3f(0.5773f, 0.5774f, 0.5776f).Normalized();
            var hits = 0;
            foreach (var face in Surface)
            {
                var first = face.Vertices[0].Position;
                for (var i = 1; i + 1 < face.Vertices.Count; i++)
                {
                    if (Crosses(point, ray, first, face.Vertices[i].Position, face.Vertices[i + 1].Position))
                    {
                        hits++;
                    }
                }
            }
            return (hits & 1) == 1;
        }

        private static bool Crosses(Vector3f from, Vector3f ray, Vector3f a, Vector3f b, Vector3f c)
        {
            // Möller–Trumbore test: a determinant near zero means the ray runs parallel to the
            // triangle, u and v are the hit's barycentric coordinates, and the last term is the
            // distance along the ray, which must be positive so only hits ahead of the point
            // count.
            var edgeB = b - a;
            var edgeC = c - a;
            var across = Vector3f.Cross(ray, edgeC);
            var determinant = Vector3f.Dot(edgeB, across);
            if (MathF.Abs(determinant) < 1e-12f)
            {
                return false;
            }
            var inverse = 1f / determinant;
            var offset = from - a;
            var u = Vector3f.Dot(offset, across) * inverse;
            if (u < 0f || u > 1f)
            {
                return false;
            }
            var turn = Vector3f.Cross(offset, edgeB);
            var v = Vector3f.Dot(ray, turn) * inverse;
            return v >= 0f && u + v <= 1f && Vector3f.Dot(edgeC, turn) * inverse > 0f;
        }
    }
}
