using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// The triangle surface test for a vertical ray through one terrain leaf. Among the triangles
/// whose span holds the point, it finds the nearest height within the limit. Ties go to the
/// later-listed triangle.
/// </summary>
public static class TerrainSurfaceTest
{
    /// <summary>The span tests' tolerance, in Source units.</summary>
    public const double Epsilon = 0.01f;

    /// <summary>The starting bound of the search, in Source units.</summary>
    public const double NoHitSentinel = 268435456d;

    /// <summary>The end nudge along the vertical, in Source units.</summary>
    public const double EndNudge = 0.1f;

    /// <summary>
    /// The contacted triangle, in the leaf's <b>local position space</b>. Downward, it is the highest
    /// height at or above <paramref name="limitZ"/>; upward, the lowest at or below it. Ties go to the
    /// later (higher-index) triangle.
    /// </summary>
    public static bool TryFindSurface(in TerrainLeaf leaf, double localX, double localY, double limitZ, bool downward, out TerrainSurfaceHit hit)
    {
        // Nothing is found in a leaf with no vertices or no triangles.
        hit = default;
        TerrainCommandBlock block = leaf.Block;
        int vertexCount = block.VertexCount;
        if (vertexCount == 0 || block.TriangleCount == 0)
        {
            return false;
        }
        // Local corner positions, orientation-mirrored like every other terrain query.
        double[] xs = new double[vertexCount], ys = new double[vertexCount], zs = new double[vertexCount];
        for (int index = 0; index < vertexCount; index++)
        {
            TerrainPackedVertex packed = block.Vertex(index);
            (int x, int y) = TerrainOrientation.Transform(leaf.Cursor.Orientation, packed.X, packed.Y);
            xs[index] = x * leaf.UnitScale;
            ys[index] = y * leaf.UnitScale;
            zs[index] = packed.Z * leaf.UnitScale;
            if (leaf.Heights.IsBound)
            {
                zs[index] += leaf.Heights.Sample(leaf.Origin.X + xs[index], leaf.Origin.Y + ys[index]);
            }
        }

        // Orientation bit 4 marks a mirrored cell; its normals are flipped by this sign.
        double mirror = (leaf.Cursor.Orientation & 0x4) != 0 ? -1 : 1;
        // The sentinel starts the search beyond any reachable height, so the first valid triangle
        // always replaces it.
        double best = downward ? -NoHitSentinel : NoHitSentinel;
        bool found = false;
        for (int triangleIndex = 0; triangleIndex < block.TriangleCount; triangleIndex++)
        {
            TerrainTriangle triangle = block.Triangle(triangleIndex);
            int i0 = triangle.I0, i1 = triangle.I1, i2 = triangle.I2;
            // Triangles referring past the vertex list are ignored.
            if (i0 >= vertexCount || i1 >= vertexCount || i2 >= vertexCount)
            {
                continue;
            }
            // The span test: the point must lie within the triangle's x and y ranges, per the tolerance.
            // A sample on a shared edge counts for both triangles and the higher list position wins.
            if (!Straddles(xs[i0], xs[i1], xs[i2], localX) || !Straddles(ys[i0], ys[i1], ys[i2], localY))
            {
                continue;
            }
            if (!TryHeightAt(xs, ys, zs, i0, i1, i2, localX, localY, out double height))
            {
                continue;
            }
            // Only heights within the limit count; one exactly at the limit does.
            if ((downward && height >= best && height >= limitZ) || (!downward && height <= best && height <= limitZ))
            {
                best = height;
                found = true;
                (double nx, double ny, double nz) = Normal(xs, ys, zs, i0, i1, i2);
                // A mirrored cell reverses a triangle's winding, so its normal is negated.
                hit = new TerrainSurfaceHit(height, nx * mirror, ny * mirror, nz * mirror, triangleIndex);
            }
        }
        return found;
    }

    /// <summary>True when the value lies within the range of the three coordinates, per the tolerance.</summary>
    private static bool Straddles(double a, double b, double c, double value)
    {
        double low = Math.Min(a, Math.Min(b, c));
        double high = Math.Max(a, Math.Max(b, c));
        // The tolerance widens the range by 0.01 on each side, so a point on a shared edge is
        // accepted by both triangles.
        return low - Epsilon <= value && high + Epsilon >= value;
    }

    /// <summary>
    /// The triangle's height at a sampled point. It is interpolated between the point on the long
    /// edge and the point on the edge holding the middle corner, both at the sample's y. False when
    /// the triangle has no y span, or when the sample lies outside the x span between the two points.
    /// </summary>
    private static bool TryHeightAt(double[] xs, double[] ys, double[] zs, int i0, int i1, int i2, double localX, double localY, out double height)
    {
        height = 0;
        // The y-ordered triangle: v0 bottom, v1 middle, v2 top.
        int v0 = i0, v1 = i1, v2 = i2;
        // Three compare-swaps sort the three corners by y.
        Order(ys, ref v0, ref v1);
        Order(ys, ref v1, ref v2);
        Order(ys, ref v0, ref v1);
        double span = ys[v2] - ys[v0];
        // A triangle flat in y has no line across it at a given y, so it gives no height.
        if (span == 0)
        {
            return false;
        }
        // Along the long edge from bottom to top, this is how far the sample's y lies; e.g. y 5
        // between 0 and 10 gives 0.5.
        double weight = (localY - ys[v0]) / span;
        double lowerX = xs[v0] + (xs[v2] - xs[v0]) * weight;
        double lowerZ = zs[v0] + (zs[v2] - zs[v0]) * weight;
        double upperX, upperZ;
        // Above the middle corner, or with the bottom two corners level, the second point lies on
        // the upper short edge; otherwise on the lower one.
        if (localY > ys[v1] || ys[v0] == ys[v1])
        {
            double upperSpan = ys[v2] - ys[v1];
            if (upperSpan == 0)
            {
                return false;
            }
            double t = (localY - ys[v1]) / upperSpan;
            upperX = xs[v1] + (xs[v2] - xs[v1]) * t;
            upperZ = zs[v1] + (zs[v2] - zs[v1]) * t;
        }
        else
        {
            double lowerSpan = ys[v1] - ys[v0];
            if (lowerSpan == 0)
            {
                return false;
            }
            double t = (localY - ys[v0]) / lowerSpan;
            upperX = xs[v0] + (xs[v1] - xs[v0]) * t;
            upperZ = zs[v0] + (zs[v1] - zs[v0]) * t;
        }
        // The x filter: the sample must lie between the two edge points, in either order, per the tolerance.
        if (!(lowerX - Epsilon <= localX && upperX + Epsilon >= localX || lowerX + Epsilon >= localX && upperX - Epsilon <= localX))
        {
            return false;
        }
        // Interpolate along x between the two edge points; when they coincide, the long edge's height stands.
        double upper = upperX - lowerX;
        // With edge points at x 0 and 10, heights 2 and 6, a sample at x 5 gives 4.
        height = upper == 0 ? lowerZ : lowerZ + (localX - lowerX) / upper * (upperZ - lowerZ);
        return true;
    }

    /// <summary>Orders two index slots by their corner's y, first not above the second.</summary>
    private static void Order(double[] ys, ref int first, ref int second)
    {
        if (ys[first] > ys[second])
        {
            (first, second) = (second, first);
        }
    }

    /// <summary>The triangle's unit normal.</summary>
    /// <remarks>
    /// A degenerate triangle's zero normal is returned unnormalised.
    /// </remarks>
    private static (double X, double Y, double Z) Normal(double[] xs, double[] ys, double[] zs, int i0, int i1, int i2)
    {
        double ax = xs[i1] - xs[i0], ay = ys[i1] - ys[i0], az = zs[i1] - zs[i0];
        double bx = xs[i2] - xs[i0], by = ys[i2] - ys[i0], bz = zs[i2] - zs[i0];
        // The cross product of the two edges from corner i0; its direction follows the triangle's
        // winding.
        double nx = ay * bz - az * by;
        double ny = az * bx - ax * bz;
        double nz = ax * by - ay * bx;
        double lengthSquared = nx * nx + ny * ny + nz * nz;
        if (lengthSquared == 0)
        {
            return (nx, ny, nz);
        }
        double scale = 1 / Math.Sqrt(lengthSquared);
        return (nx * scale, ny * scale, nz * scale);
    }
}
