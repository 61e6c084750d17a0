using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// The per-zone binary space partition the forest is drawn from: the camera is tested against each
/// subtree's bounding box, and the subtrees wholly outside the visible volume are skipped.
/// </summary>
/// <remarks>
/// <para>
/// The index is a kd-tree of one record per <em>tree</em>, split alternately on X and Y. It removes
/// only whole instances: a tree whose own bounds are off screen is never asked to draw.
/// </para>
/// <para>
/// Every record here carries a copy of one tree model, placed (and scaled) at its record's
/// position, with the vertical extent the placed model reaches.
/// </para>
/// </remarks>
public sealed class Igi2ForestBsp
{
    /// <summary>The reference of a node's child when it has none.</summary>
    public const int NoNode = -1;

    /// <summary>
    /// Parallel arrays: _positions and _scales hold one entry per kept record, and a node's Tree
    /// field indexes them; _trees maps that entry back to the record's index in the list Build was
    /// given.
    /// </summary>
    private readonly Igi2ForestBspNode[] _nodes;
    private readonly Vector3f[] _positions;
    private readonly Vector3f[] _scales;
    private readonly int[] _trees;

    private Igi2ForestBsp(
        Igi2ForestBspNode[] nodes,
        Vector3f[] positions,
        Vector3f[] scales,
        int[] trees,
        int root,
        int depth,
        float halfExtent)
    {
        _nodes = nodes;
        _positions = positions;
        _scales = scales;
        _trees = trees;
        Root = root;
        Depth = depth;
        HalfExtent = halfExtent;
    }

    /// <summary>The node the search starts from.</summary>
    public int Root { get; }

    /// <summary>The number of nodes -- the records inside the zone's bounds.</summary>
    public int Count => _nodes.Length;

    /// <summary>The depth the subdivision reached.</summary>
    public int Depth { get; }

    /// <summary>Half-way across the zone the partition spans.</summary>
    public float HalfExtent { get; }

    /// <summary>Where each record puts its model, measured from the centre of the zone.</summary>
    public ReadOnlySpan<Vector3f> Positions => _positions;

    /// <summary>The index's nodes in the order they were allocated.</summary>
    public ReadOnlySpan<Igi2ForestBspNode> Nodes => _nodes;

    /// <summary>
    /// Builds the index over one copy of the tree per forest record.
    /// </summary>
    /// <param name="trees">The trees the forest places, in record order.</param>
    /// <param name="centre">The middle of the zone, in world units.</param>
    /// <param name="halfExtent">Half-way across the zone, in world units.</param>
    /// <param name="modelHeight">The height of one unit of the shared geometry, in world units.</param>
    /// <remarks>
    /// Records whose horizontal position lies further than <paramref name="halfExtent"/> from the
    /// centre on either axis are left out of the index.
    /// </remarks>
    public static Igi2ForestBsp Build(IReadOnlyList<Igi2Tree> trees, Vector3d centre, double halfExtent, float modelHeight)
    {
        ArgumentNullException.ThrowIfNull(trees);

        // These three lists grow in step, so entry k of each describes the same kept record.
        var positions = new List<Vector3f>(trees.Count);
        var scales = new List<Vector3f>(trees.Count);
        var copies = new List<int>(trees.Count);
        var halfSpan = (float)halfExtent;

        for (var i = 0; i < trees.Count; i++)
        {
            var tree = trees[i];
            var position = new Vector3f(
                (float)(tree.Position.X - centre.X),
                (float)(tree.Position.Y - centre.Y),
                (float)(tree.Position.Z - centre.Z));

            // Only X and Y are bounded, since the partition splits horizontally; a record far
            // above or below the centre is still kept.
            if (Math.Abs(position.X) > halfSpan || Math.Abs(position.Y) > halfSpan)
            {
                continue;
            }

            positions.Add(position);
            scales.Add(tree.Scale);
            // The index in the caller's list is stored, not the kept position, so skipped records
            // leave no gap in what TreeOf and Cull report.
            copies.Add(i);
        }

        var nodes = new Igi2ForestBspNode[positions.Count];
        var positionArray = positions.ToArray();
        // The split sorts this permutation rather than the positions, so positions and scales keep
        // their insertion order and stay aligned.
        var order = new int[positionArray.Length];
        for (var i = 0; i < order.Length; i++)
        {
            order[i] = i;
        }

        var allocated = 0;
        var deepest = 0;
        // With no kept records Split returns NoNode at once, leaving an empty index whose Cull
        // returns 0.
        var root = Split(positionArray, order, nodes, ref allocated, ref deepest, 0, positionArray.Length, 0);

        var index = new Igi2ForestBsp(nodes, positionArray, scales.ToArray(), copies.ToArray(), root, deepest, halfSpan);
        // Heights need every child written first, so they are filled only after the whole tree has
        // been allocated.
        index.GenerateHeights(root, modelHeight);
        return index;
    }

    /// <summary>The record a node tests, as an index into the zone's tree records.</summary>
    public int TreeOf(int node)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(node);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(node, _nodes.Length);
        // The node's Tree field indexes the kept records; _trees turns it back into the caller's
        // record index.
        return _trees[_nodes[node].Tree];
    }

    /// <summary>
    /// Hands the indices of each of the forest's trees that would draw to
    /// <paramref name="visit"/> and returns how many it drew.
    /// </summary>
    /// <remarks>
    /// Each subtree is tested against its region's box, grown horizontally by
    /// <paramref name="margin"/>, before it is entered; each record reached is tested against its
    /// own scaled model bounds before it is handed on. The child on the camera's side of the split
    /// is visited first.
    /// </remarks>
    public int Cull(
        in Igi2ForestClipPlanes planes,
        Vector3f standOffset,
        float margin,
        float modelRadius,
        float modelHeight,
        Action<int> visit)
    {
        ArgumentNullException.ThrowIfNull(visit);

        if (Root == NoNode)
        {
            return 0;
        }

        // The root region is the whole zone square, from -HalfExtent to +HalfExtent on both axes,
        // matching the filter Build applied.
        var region = new Region(HalfExtent, -HalfExtent, HalfExtent, -HalfExtent);
        var drawn = 0;
        Walk(planes, standOffset, margin, modelRadius, modelHeight, Root, 0, region, 0, visit, ref drawn);
        return drawn;
    }

    /// <summary>
    /// The grow a subtree's box is tested with: the model's radius, scaled by one plus half the
    /// larger of the two horizontal random scale ranges.
    /// </summary>
    public static float MarginOf(float modelRadius, float randomScaleRangeX, float randomScaleRangeY)
    {
        // For example, a radius of 2 with ranges 0.4 and 0.6 gives (0.3 + 1) * 2 = 2.6.
        return (Math.Max(randomScaleRangeX, randomScaleRangeY) * 0.5f + 1.0f) * modelRadius;
    }

    public override string ToString() => $"forest index, {Count} node(s), depth {Depth}";

    /// <summary>
    /// Field order matches Region.With's slots: 0 MaxX, 1 MinX, 2 MaxY, 3 MinY, so axis * 2 + side
    /// selects one bound.
    /// </summary>
    private readonly record struct Region(float MaxX, float MinX, float MaxY, float MinY)
    {
        public Region With(int slot, float value) => slot switch
        {
            0 => this with { MaxX = value },
            1 => this with { MinX = value },
            2 => this with { MaxY = value },
            _ => this with { MinY = value },
        };
    }

    private static int Split(
        Vector3f[] positions,
        int[] order,
        Igi2ForestBspNode[] nodes,
        ref int allocated,
        ref int deepest,
        int start,
        int count,
        int depth)
    {
        // An empty slice ends a branch; that is the only way a child becomes NoNode.
        if (count <= 0)
        {
            return NoNode;
        }

        if (depth > deepest)
        {
            deepest = depth;
        }

        var slice = order.AsSpan(start, count);
        // Even depths split on X and odd depths on Y; Walk derives the same axis from depth & 1,
        // so the two must agree.
        if ((depth & 1) == 0)
        {
            slice.Sort((a, b) => positions[a].X.CompareTo(positions[b].X));
        }
        else
        {
            slice.Sort((a, b) => positions[a].Y.CompareTo(positions[b].Y));
        }

        // The node holds the middle record of the sorted slice: the low subtree takes the records
        // before it and the high one the records after it.
        var mid = count >> 1;
        // The parent takes its slot before its children, so the root is always node 0 and each
        // subtree's nodes follow their parent.
        var node = allocated++;
        var low = Split(positions, order, nodes, ref allocated, ref deepest, start, mid, depth + 1);
        // For a slice of 5, mid is 2: the low subtree gets 2 records, the node 1, and the high
        // subtree 2.
        var high = Split(positions, order, nodes, ref allocated, ref deepest, start + mid + 1, count - mid - 1, depth + 1);

        // The height span is filled in afterwards by GenerateHeights.
        nodes[node] = new Igi2ForestBspNode(order[start + mid], low, high, MinZ: 0.0f, MaxZ: 0.0f);
        return node;
    }

    /// <summary>
    /// Writes each node's height span bottom-up: a node's span covers its own placed model and both
    /// of its subtrees, so the subtrees are done first.
    /// </summary>
    private void GenerateHeights(int node, float modelHeight)
    {
        if (node == NoNode)
        {
            return;
        }

        var current = _nodes[node];
        GenerateHeights(current.Low, modelHeight);
        GenerateHeights(current.High, modelHeight);

        // Read the node again after the recursion, although the children only write their own
        // slots.
        current = _nodes[node];
        var sourceZ = _positions[current.Tree].Z;
        // The placed model stands upward from its position: a Z scale of 2 with a model height of
        // 3 reaches 6 units above it.
        var topZ = sourceZ + _scales[current.Tree].Z * modelHeight;
        var minZ = sourceZ;
        var maxZ = topZ;

        if (current.Low != NoNode)
        {
            minZ = Math.Min(minZ, _nodes[current.Low].MinZ);
            maxZ = Math.Max(maxZ, _nodes[current.Low].MaxZ);
        }

        if (current.High != NoNode)
        {
            minZ = Math.Min(minZ, _nodes[current.High].MinZ);
            maxZ = Math.Max(maxZ, _nodes[current.High].MaxZ);
        }

        // With neither child present, the span is just this node's own model, from its base to its
        // top.
        _nodes[node] = current with { MinZ = minZ, MaxZ = maxZ };
    }

    private void Walk(
        in Igi2ForestClipPlanes planes,
        Vector3f standOffset,
        float margin,
        float modelRadius,
        float modelHeight,
        int node,
        int depth,
        Region region,
        int inside,
        Action<int> visit,
        ref int drawn)
    {
        var current = _nodes[node];
        var origin = _positions[current.Tree];
        // The axis has to match the one Split sorted on at this depth, or the regions handed to
        // the children would be wrong.
        var axis = depth & 1;
        var value = axis == 0 ? origin.X : origin.Y;

        // Which side of the split the camera stands on: the split coordinate plus the camera offset
        // on that axis, tested strictly against zero.
        var onLow = value + (axis == 0 ? standOffset.X : standOffset.Y) < 0.0f ? 1 : 0;

        // The near child goes first.
        var near = onLow == 0 ? current.Low : current.High;
        var far = onLow == 0 ? current.High : current.Low;

        if (near != NoNode)
        {
            // Slot axis * 2 + onLow: with the camera on the high side (onLow 0) the near child is
            // Low, and its region's Max on that axis becomes the split value.
            var nearRegion = region.With(axis * 2 + onLow, value);
            var nearNode = _nodes[near];
            // The child's box uses its stored subtree height span, not the region, because regions
            // are only horizontal.
            if (!planes.IsBoxOutOfSight(
                    nearRegion.MaxX,
                    nearRegion.MinX,
                    nearRegion.MaxY,
                    nearRegion.MinY,
                    nearNode.MinZ,
                    nearNode.MaxZ,
                    standOffset,
                    margin,
                    inside,
                    out var nearInside))
            {
                // A child starts from the planes its parent's box was wholly inside of, so those
                // planes are not tested again.
                Walk(planes, standOffset, margin, modelRadius, modelHeight, near, depth + 1, nearRegion, nearInside, visit, ref drawn);
            }
        }

        // The node's own record is tested against its placed model's box: each horizontal extent
        // grown by that axis's instance scale times the model's radius, with its scaled height.
        var scale = _scales[current.Tree];
        var grownX = scale.X * modelRadius;
        var grownY = scale.Y * modelRadius;
        // The record's own test uses no margin, since its grown extent already comes from that
        // axis's own scale.
        if (!planes.IsBoxOutOfSight(
                origin.X + grownX,
                origin.X - grownX,
                origin.Y + grownY,
                origin.Y - grownY,
                origin.Z,
                origin.Z + scale.Z * modelHeight,
                standOffset,
                margin: 0.0f,
                inside,
                out _))
        {
            // Records are reported in near-to-far order, this one between its near and far
            // subtrees.
            visit(_trees[current.Tree]);
            drawn++;
        }

        // The far child is bounded by its parent's split on the split axis, which is what the
        // region's replaced coordinate stands for.
        if (far != NoNode)
        {
            // The opposite slot: when the near child got Max = value, the far child gets Min =
            // value on the same axis.
            var farRegion = region.With(axis * 2 + (1 - onLow), value);
            var farNode = _nodes[far];
            if (!planes.IsBoxOutOfSight(
                    farRegion.MaxX,
                    farRegion.MinX,
                    farRegion.MaxY,
                    farRegion.MinY,
                    farNode.MinZ,
                    farNode.MaxZ,
                    standOffset,
                    margin,
                    inside,
                    out var farInside))
            {
                Walk(planes, standOffset, margin, modelRadius, modelHeight, far, depth + 1, farRegion, farInside, visit, ref drawn);
            }
        }
    }
}
