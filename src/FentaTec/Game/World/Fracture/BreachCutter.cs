/*
 * Carves a roughly spherical hole out of a triangle mesh. RaggedBall builds jittered planes whose
 * inner half-spaces meet in an uneven convex ball around a centre. Cut then walks every triangle
 * of every subset. It keeps triangles that lie wholly outside one plane and clips the rest plane
 * by plane with FracturePolygon.Split. Pieces outside a plane are re-triangulated into copied
 * vertex and index lists, and whatever lies inside every plane is collected as removed polygons
 * tagged with their subset. Subset ranges, including their skinned tails, are rebuilt to match the
 * new index list, and the result is null when nothing was removed or the vertices would outgrow
 * 16-bit indices.
 */
using System.Runtime.InteropServices;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World.Fracture;

/// <summary>The shaped hole a weapon makes, and the polygons it punches through a larger fragment.</summary>
public static class BreachCutter
{
    /// <summary>
    /// A hole of roughly the same radius, but made of uneven faces, so a target struck head on does not receive a
    /// perfect circular cutter. All faces point outward.
    /// </summary>
    public static FracturePlane[] RaggedBall(Vector3f centre, float radius, IgiRandom random, int faces = 14)
    {
        ArgumentNullException.ThrowIfNull(random);
        // Never fewer than four planes, the fewest half-spaces that can bound a closed solid.
        FracturePlane[] ball = new FracturePlane[Math.Max(faces, 4)];
        // The golden angle, pi times (3 minus the square root of 5), about 2.4 radians, spaces
        // successive spiral points apart.
        const float GoldenAngle = 3.1415926535f * (3.0f - 2.2360679775f);
        for (int index = 0; index < ball.Length; index++)
        {
            // Fibonacci spiral over the sphere: even coverage of every direction.
            float y = 1.0f - (index + 0.5f) * 2.0f / ball.Length;
            // y runs from near 1 down to near -1 and becomes the Z component, and ring is the
            // matching circle radius, so the unjittered direction has unit length; with 14 faces,
            // index 0 gives y = 1 - 1/14, about 0.93.
            float ring = MathF.Sqrt(MathF.Max(0.0f, 1.0f - (y * y)));
            float turn = index * GoldenAngle + (random.NextSingle() * 0.6f);
            Vector3f normal = new Vector3f(MathF.Cos(turn) * ring, MathF.Sin(turn) * ring, y)
                + new Vector3f(random.NextSingle() - 0.5f, random.NextSingle() - 0.5f, random.NextSingle() - 0.5f) * 0.35f;
            normal = normal.Normalized();
            // Distance(centre) comes out as minus radius times the random scale, so for a positive
            // radius and scale the centre lies inside every face, with each face at a different
            // depth.
            ball[index] = new(normal, Vector3f.Dot(normal, centre) + (radius * (0.78f + (random.NextSingle() * 0.4f))));
        }
        return ball;
    }

    public static BreachCut? Cut(MeshGeometry mesh, ReadOnlySpan<FracturePlane> ball)
    {
        ArgumentNullException.ThrowIfNull(mesh);

        var vertices = mesh.Vertices.ToList();
        var indices = new List<ushort>(mesh.Indices.Length);
        var subsets = new List<MeshSubset>(mesh.Subsets.Length);
        var removed = new List<FracturePolygon>();
        bool cut = false;

        for (int subsetIndex = 0; subsetIndex < mesh.Subsets.Length; subsetIndex++)
        {
            MeshSubset subset = mesh.Subsets[subsetIndex];
            int indexStart = indices.Count;
            // Indices from fixedEnd to the subset's end form its skinned tail, and skinStart
            // records where that tail begins in the rebuilt list so SkinIndexCount can be
            // recomputed.
            int fixedEnd = subset.IndexOffset + subset.IndexCount - subset.SkinIndexCount;
            int skinStart = -1;
            for (int i = subset.IndexOffset; i + 2 < subset.IndexOffset + subset.IndexCount; i += 3)
            {
                if (i >= fixedEnd && skinStart < 0) skinStart = indices.Count;
                ushort a = mesh.Indices[i], b = mesh.Indices[i + 1], c = mesh.Indices[i + 2];
                // A triangle whose three corners all lie outside any single plane cannot touch the
                // ball and is copied unchanged.
                if (Clear(mesh.Vertices[a].Position, mesh.Vertices[b].Position, mesh.Vertices[c].Position, ball))
                {
                    indices.Add(a); indices.Add(b); indices.Add(c);
                    continue;
                }

                cut = true;
                var seed = new List<Vertex3D>(3);
                CollectionsMarshal.SetCount(seed, 3);
                Span<Vertex3D> corners = CollectionsMarshal.AsSpan(seed);
                corners[0] = mesh.Vertices[a]; corners[1] = mesh.Vertices[b]; corners[2] = mesh.Vertices[c];
                FracturePolygon? piece = new(seed, subsetIndex);
                // Each plane peels off an outside fragment that stays in the mesh, while the
                // inside part carries on to the next plane; what is inside every plane is the
                // removed piece, and if the inside empties first, nothing is removed.
                foreach (FracturePlane plane in ball)
                {
                    piece.Split(plane, out FracturePolygon? inside, out FracturePolygon? outside);
                    // A vertex overflow abandons the whole cut instead of returning a partial
                    // mesh.
                    if (outside != null && !Append(outside, vertices, indices)) return null;
                    if ((piece = inside) == null) break;
                }
                if (piece != null) removed.Add(piece);
            }
            int indexCount = indices.Count - indexStart;
            int skinCount = skinStart < 0 ? 0 : indices.Count - skinStart;
            subsets.Add(subset with { IndexOffset = indexStart, IndexCount = indexCount, SkinIndexCount = skinCount });
        }

        // A triangle can fail the quick test yet still be clipped away entirely, so cut alone does
        // not prove anything was removed.
        return cut && removed.Count > 0
            ? new BreachCut(new MeshGeometry(vertices.ToArray(), indices.ToArray(), subsets.ToArray()), removed) : null;
    }

    private static bool Clear(Vector3f a, Vector3f b, Vector3f c, ReadOnlySpan<FracturePlane> ball)
    {
        foreach (FracturePlane plane in ball)
        {
            if (plane.Distance(a) > 0.0f && plane.Distance(b) > 0.0f && plane.Distance(c) > 0.0f) return true;
        }
        return false;
    }

    private static bool Append(FracturePolygon polygon, List<Vertex3D> vertices, List<ushort> indices)
    {
        // New vertices must stay addressable by 16-bit indices, and Cut turns this false into a
        // null result.
        if (vertices.Count + polygon.Vertices.Count > ushort.MaxValue) return false;
        int first = vertices.Count;
        vertices.AddRange(polygon.Vertices);
        // Fan triangulation works because clipping a triangle by planes leaves a convex polygon; a
        // pentagon appended at first = 100 gives (100,101,102), (100,102,103) and (100,103,104).
        for (int v = 1; v + 1 < polygon.Vertices.Count; v++)
        {
            indices.Add(checked((ushort)first));
            indices.Add(checked((ushort)(first + v)));
            indices.Add(checked((ushort)(first + v + 1)));
        }
        return true;
    }
}

public readonly record struct FracturePlane(Vector3f Normal, float Offset)
{
    public float Distance(Vector3f point) => Vector3f.Dot(Normal, point) - Offset;

    /// <summary>
    /// Builds the bisecting plane of the segment with its normal toward far; near (0,0,0) and far
    /// (2,0,0) give normal (1,0,0) and offset 1, so far is at distance 1 (outside) and near at -1.
    /// </summary>
    public static FracturePlane Between(Vector3f near, Vector3f far)
    {
        Vector3f normal = (far - near).Normalized();
        Vector3f point = (near + far) * 0.5f;
        return new(normal, Vector3f.Dot(normal, point));
    }
}

public sealed class FracturePolygon(List<Vertex3D> vertices, int subset)
{
    public const int Interior = -1;

    public List<Vertex3D> Vertices { get; } = vertices;
    public int Subset { get; } = subset;

    public void Split(in FracturePlane plane, out FracturePolygon? inside, out FracturePolygon? outside)
    {
        int count = Vertices.Count;
        // For up to 64 vertices the signed distances sit on the stack, which avoids an allocation
        // for every plane.
        Span<float> distance = count <= 64 ? stackalloc float[count] : new float[count];
        bool anyInside = false, anyOutside = false;
        for (int i = 0; i < count; i++)
        {
            distance[i] = plane.Distance(Vertices[i].Position);
            // Zero counts as inside, so a vertex lying on the plane never makes an outside piece
            // by itself.
            anyInside |= distance[i] <= 0.0f;
            anyOutside |= distance[i] > 0.0f;
        }

        // A polygon wholly on one side is handed back as the same instance, without copying.
        if (!anyOutside) { inside = this; outside = null; return; }
        if (!anyInside) { inside = null; outside = this; return; }

        var interior = new List<Vertex3D>(count + 2);
        var exterior = new List<Vertex3D>(count + 2);
        for (int i = 0; i < count; i++)
        {
            int next = (i + 1) % count;
            Vertex3D current = Vertices[i];
            float a = distance[i], b = distance[next];
            (a <= 0.0f ? interior : exterior).Add(current);
            if ((a <= 0.0f) != (b <= 0.0f))
            {
                // t = a/(a-b) is where the distance reaches zero along the edge; for example, a =
                // -1 and b = 3 give t = 0.25. The signs differ here, so a - b is never zero. Both
                // halves get the point, so they share the cut edge.
                Vertex3D cut = Lerp(current, Vertices[next], a / (a - b));
                interior.Add(cut);
                exterior.Add(cut);
            }
        }

        // Fewer than three vertices is degenerate and is reported as null.
        inside = interior.Count >= 3 ? new(interior, Subset) : null;
        outside = exterior.Count >= 3 ? new(exterior, Subset) : null;
    }

    /// <summary>Fan area.</summary>
    public float Area()
    {
        // Half the length of the summed fan cross products gives the area of a planar polygon; an
        // empty polygon throws at Vertices[0].
        Vector3f sum = default;
        Vector3f first = Vertices[0].Position;
        for (int i = 1; i + 1 < Vertices.Count; i++)
        {
            sum += Vector3f.Cross(Vertices[i].Position - first, Vertices[i + 1].Position - first);
        }
        return sum.Length * 0.5f;
    }

    public static Vertex3D Lerp(in Vertex3D a, in Vertex3D b, float t)
    {
        // The blended normal is renormalised, falling back to a's normal when the two nearly
        // cancel, while the surface normal is not blended but taken from the nearer endpoint.
        Vector3f normal = a.Normal + ((b.Normal - a.Normal) * t);
        return new(
            a.Position + ((b.Position - a.Position) * t),
            normal.LengthSquared > 1.0e-12f ? normal.Normalized() : a.Normal,
            a.DiffuseU + ((b.DiffuseU - a.DiffuseU) * t),
            a.DiffuseV + ((b.DiffuseV - a.DiffuseV) * t),
            a.LightmapU + ((b.LightmapU - a.LightmapU) * t),
            a.LightmapV + ((b.LightmapV - a.LightmapV) * t),
            LerpColour(a.Colour, b.Colour, t),
            t < 0.5f ? a.SurfaceNormal : b.SurfaceNormal);
    }

    /// <summary>
    /// Each channel is blended in float, then rounded and clamped to 0 to 255 before narrowing to a
    /// byte.
    /// </summary>
    private static Bgra32 LerpColour(Bgra32 a, Bgra32 b, float t) => new(
        (byte)Math.Clamp(MathF.Round(a.B + ((b.B - a.B) * t)), 0.0f, 255.0f),
        (byte)Math.Clamp(MathF.Round(a.G + ((b.G - a.G) * t)), 0.0f, 255.0f),
        (byte)Math.Clamp(MathF.Round(a.R + ((b.R - a.R) * t)), 0.0f, 255.0f),
        (byte)Math.Clamp(MathF.Round(a.A + ((b.A - a.A) * t)), 0.0f, 255.0f));
}
