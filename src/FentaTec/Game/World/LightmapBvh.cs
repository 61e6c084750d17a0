using System.Runtime.CompilerServices;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// A bounding volume hierarchy over the lightmap triangles. It answers closest-hit queries
/// for any origin and direction, and it is read-only once built.
///
/// It is a binary tree. Each node is split at the median along the longest axis of its
/// triangles' centroid bounds. The triangles are reordered so that each leaf holds a
/// contiguous range of them.
/// </summary>
public sealed partial class LightmapBvh
{
    private readonly int[] _order;
    private readonly Node[] _nodes;
    private readonly Edges[] _edges;

    /// <summary>
    /// The edges are stored in leaf order, so a leaf reads its triangles from one contiguous slot
    /// range. The order array maps a slot back to the caller's triangle index.
    /// </summary>
    private LightmapBvh(LightmapTriangle[] triangles, int[] order, Node[] nodes)
    {
        _order = order;
        _nodes = nodes;
        _edges = new Edges[order.Length];
        for (int slot = 0; slot < order.Length; slot++)
        {
            var triangle = triangles[order[slot]];
            _edges[slot] = new Edges(triangle.A,
                new Vector3d(triangle.B.X - triangle.A.X, triangle.B.Y - triangle.A.Y, triangle.B.Z - triangle.A.Z),
                new Vector3d(triangle.C.X - triangle.A.X, triangle.C.Y - triangle.A.Y, triangle.C.Z - triangle.A.Z));
        }
    }

    public static LightmapBvh Build(LightmapTriangle[] triangles)
    {
        ArgumentNullException.ThrowIfNull(triangles);

        int count = triangles.Length;
        var order = new int[count];
        var centroid = new Vector3d[count];
        var triMin = new Vector3d[count];
        var triMax = new Vector3d[count];
        for (int i = 0; i < count; i++)
        {
            order[i] = i;
            var t = triangles[i];
            triMin[i] = MinVec(MinVec(t.A, t.B), t.C);
            triMax[i] = MaxVec(MaxVec(t.A, t.B), t.C);
            // The centroid used here is the centre of the triangle's bounding box, not the mean of
            // its vertices.
            centroid[i] = new Vector3d((triMin[i].X + triMax[i].X) * .5, (triMin[i].Y + triMax[i].Y) * .5, (triMin[i].Z + triMax[i].Z) * .5);
        }

        var nodes = new List<Node>();
        // With no triangles no node is built, and ClosestHit then returns false at once.
        if (count > 0) BuildRange(nodes, order, centroid, triMin, triMax, 0, count);
        return new LightmapBvh(triangles, order, nodes.ToArray());
    }

    /// <summary>
    /// Partitions <c>order[start..start+count)</c> at the median of its longest centroid axis.
    /// A range becomes a leaf when it holds at most four triangles, or when its centroids
    /// cannot be separated.
    /// </summary>
    private static int BuildRange(List<Node> nodes, int[] order, Vector3d[] centroid, Vector3d[] triMin, Vector3d[] triMax, int start, int count)
    {
        var boundsMin = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue);
        var boundsMax = new Vector3d(double.MinValue, double.MinValue, double.MinValue);
        var centreMin = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue);
        var centreMax = new Vector3d(double.MinValue, double.MinValue, double.MinValue);

        for (int i = start; i < start + count; i++)
        {
            int triangle = order[i];
            boundsMin = MinVec(boundsMin, triMin[triangle]);
            boundsMax = MaxVec(boundsMax, triMax[triangle]);
            centreMin = MinVec(centreMin, centroid[triangle]);
            centreMax = MaxVec(centreMax, centroid[triangle]);
        }

        int index = nodes.Count;
        // The parent is reserved before its children, so the root is always node 0.
        nodes.Add(default);            // reserved now, filled once both children exist

        double spanX = centreMax.X - centreMin.X, spanY = centreMax.Y - centreMin.Y, spanZ = centreMax.Z - centreMin.Z;
        // The 1e-9 span check stops the recursion on centroids that sit together, where the median
        // split would never separate them.
        if (count <= 4 || (spanX <= 1e-09 && spanY <= 1e-09 && spanZ <= 1e-09))
        {
            nodes[index] = new Node { Min = boundsMin, Max = boundsMax, Start = start, Count = count, Left = -1, Right = -1 };
            return index;
        }

        int axis = spanX >= spanY && spanX >= spanZ ? 0 : (spanY >= spanZ ? 1 : 2);
        // This sort reorders only this range of order, leaving its sibling ranges untouched.
        Array.Sort(order, start, count, Comparer<int>.Create((a, b) => Axis(centroid[a], axis).CompareTo(Axis(centroid[b], axis))));

        // An odd count puts the extra triangle on the right. For example, 9 splits into 4 and 5.
        int half = count / 2;
        int left = BuildRange(nodes, order, centroid, triMin, triMax, start, half);
        int right = BuildRange(nodes, order, centroid, triMin, triMax, start + half, count - half);
        // Count 0 marks an interior node, and this is how the traversal tells it from a leaf.
        nodes[index] = new Node { Min = boundsMin, Max = boundsMax, Start = 0, Count = 0, Left = left, Right = right };
        return index;
    }

    /// <summary>
    /// The closest triangle the ray touches strictly inside <paramref name="maxDistance"/>.
    /// </summary>
    public bool ClosestHit(Vector3d origin, Vector3d direction, double maxDistance, out int triangle, out double u, out double v)
    {
        triangle = -1;
        u = v = 0d;
        if (_nodes.Length == 0) return false;

        // A zero direction component gives an infinite inverse, which the slab test handles.
        var inverse = new Vector3d(1 / direction.X, 1 / direction.Y, 1 / direction.Z);
        double nearest = maxDistance;

        // a fixed-depth traversal stack
        Span<StackEntry> stack = stackalloc StackEntry[64];
        int top = 0;
        ref readonly var root = ref _nodes[0];
        // A ray that misses the root's box, or enters it beyond maxDistance, returns false without
        // any traversal.
        if (!SlabTest(in root.Min, in root.Max, in origin, in inverse, nearest, out double rootEntry)) return false;
        stack[top++] = new StackEntry(0, rootEntry);

        while (top > 0)
        {
            var entry = stack[--top];
            if (entry.Entry >= nearest) continue;                   // a closer hit already beats what is here

            ref readonly var node = ref _nodes[entry.Index];
            if (node.Count > 0)
            {
                for (int slot = 0; slot < node.Count; slot++)
                {
                    int position = node.Start + slot;
                    if (Intersect(origin, direction, in _edges[position], out double t, out double baryU, out double baryV)
                        && t > 1e-5 && t < nearest)
                    {
                        nearest = t;
                        // The reported index is the caller's original triangle index, not the
                        // reordered slot.
                        triangle = _order[position];
                        u = baryU;
                        v = baryV;
                    }
                }
                continue;
            }

            // the nearer child is pushed last so it is visited first, and the farther one is
            // then skipped when a hit closer than its entry distance has been found
            ref readonly var left = ref _nodes[node.Left];
            ref readonly var right = ref _nodes[node.Right];
            bool hitLeft = SlabTest(in left.Min, in left.Max, in origin, in inverse, nearest, out double leftEntry);
            bool hitRight = SlabTest(in right.Min, in right.Max, in origin, in inverse, nearest, out double rightEntry);

            if (hitLeft && hitRight)
            {
                if (top + 2 > stack.Length) continue;                        // stack full; the subtree is skipped
                if (leftEntry <= rightEntry)
                {
                    stack[top++] = new StackEntry(node.Right, rightEntry);
                    stack[top++] = new StackEntry(node.Left, leftEntry);
                }
                else
                {
                    stack[top++] = new StackEntry(node.Left, leftEntry);
                    stack[top++] = new StackEntry(node.Right, rightEntry);
                }
            }
            else if (hitLeft && top < stack.Length) stack[top++] = new StackEntry(node.Left, leftEntry);
            else if (hitRight && top < stack.Length) stack[top++] = new StackEntry(node.Right, rightEntry);
        }

        return triangle >= 0;
    }

    /// <summary>
    /// The ray against one triangle (Möller–Trumbore), from either side: the distance
    /// <paramref name="t"/> along the direction and the barycentric <paramref name="u"/> (toward
    /// B) and <paramref name="v"/> (toward C) of the crossing. A ray in the triangle's plane
    /// misses.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool Intersect(in Vector3d origin, in Vector3d direction, in Edges edges, out double t, out double u, out double v)
    {
        t = u = v = 0d;
        // p = direction × edge2
        double px = direction.Y * edges.Edge2.Z - direction.Z * edges.Edge2.Y;
        double py = direction.Z * edges.Edge2.X - direction.X * edges.Edge2.Z;
        double pz = direction.X * edges.Edge2.Y - direction.Y * edges.Edge2.X;
        double determinant = edges.Edge1.X * px + edges.Edge1.Y * py + edges.Edge1.Z * pz;
        if (Math.Abs(determinant) < 1e-12) return false;

        double inverse = 1d / determinant;
        double sx = origin.X - edges.A.X, sy = origin.Y - edges.A.Y, sz = origin.Z - edges.A.Z;
        u = (sx * px + sy * py + sz * pz) * inverse;
        if (u < 0d || u > 1d) return false;

        // q = s × edge1
        double qx = sy * edges.Edge1.Z - sz * edges.Edge1.Y;
        double qy = sz * edges.Edge1.X - sx * edges.Edge1.Z;
        double qz = sx * edges.Edge1.Y - sy * edges.Edge1.X;
        v = (direction.X * qx + direction.Y * qy + direction.Z * qz) * inverse;
        if (v < 0d || u + v > 1d) return false;

        t = (edges.Edge2.X * qx + edges.Edge2.Y * qy + edges.Edge2.Z * qz) * inverse;
        return true;
    }

    private static double Axis(Vector3d value, int axis) => axis == 0 ? value.X : axis == 1 ? value.Y : value.Z;
    private static Vector3d MinVec(Vector3d a, Vector3d b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
    private static Vector3d MaxVec(Vector3d a, Vector3d b) => new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));

    /// <summary>
    /// True when the ray crosses the box and enters it nearer than <paramref name="closest"/>.
    /// <paramref name="entry"/> is the distance at which the ray enters the box, or zero when
    /// the ray starts inside it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool SlabTest(in Vector3d min, in Vector3d max, in Vector3d origin, in Vector3d inverse, double closest, out double entry)
    {
        double tMin = double.NegativeInfinity;
        double tMax = double.PositiveInfinity;
        Narrow(min.X, max.X, origin.X, inverse.X, ref tMin, ref tMax);
        Narrow(min.Y, max.Y, origin.Y, inverse.Y, ref tMin, ref tMax);
        Narrow(min.Z, max.Z, origin.Z, inverse.Z, ref tMin, ref tMax);
        // The entry is clamped at zero so an origin inside the box sorts first and is never beaten
        // by a negative distance.
        entry = Math.Max(tMin, 0);
        return tMax >= entry && tMin < closest;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Narrow(double low, double high, double origin, double inverse, ref double tMin, ref double tMax)
    {
        double first = (low - origin) * inverse, second = (high - origin) * inverse;
        double near = Math.Min(first, second), far = Math.Max(first, second);
        // a ray parallel to a slab whose origin lies on one of its planes gives 0 × ∞ = NaN;
        // MaxNumber and MinNumber ignore it and keep the bound found so far
        tMin = double.MaxNumber(tMin, near);
        tMax = double.MinNumber(tMax, far);
    }

    /// <summary>
    /// A node's bounds, and either a leaf's triangle range (<c>Count</c> > 0) or its two
    /// children (<c>Count</c> = 0).
    /// </summary>
    private struct Node
    {
        public Vector3d Min, Max;
        public int Start, Count;
        public int Left, Right;
    }

    /// <summary>
    /// A triangle's first vertex with its two edges <c>B − A</c> and <c>C − A</c>.
    /// </summary>
    private readonly struct Edges
    {
        public readonly Vector3d A, Edge1, Edge2;
        public Edges(Vector3d a, Vector3d edge1, Vector3d edge2) => (A, Edge1, Edge2) = (a, edge1, edge2);
    }

    /// <summary>A node waiting to be visited, with the distance at which the ray enters it.</summary>
    private readonly struct StackEntry
    {
        public readonly int Index;
        public readonly double Entry;
        public StackEntry(int index, double entry) => (Index, Entry) = (index, entry);
    }
}
