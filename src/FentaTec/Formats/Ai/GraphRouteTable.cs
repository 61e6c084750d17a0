using System.Buffers.Binary;
using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Ai;

/// <summary>
/// Re-implements the <c>TgeGraphDescr</c> distance matrix that a loaded graph carries and
/// that <c>igglobal_found_path</c> consults when a character routes to a point.
/// </summary>
/// <remarks>
/// A graph may omit its distance matrix entirely; <see cref="GraphRouteBuilder.Build"/> rebuilds
/// the leading table, and <see cref="FromLinks"/> computes the routes straight from the links.
/// <para/>
/// A graph declares its capacity up front as the <c>maxs</c> field of its descriptor, and
/// that capacity is what sizes every per-graph structure that exists independently of how
/// many nodes are actually there. The distance matrix is sized <c>maxs * maxs * 8</c> and
/// indexed over the full capacity rather than over the live node count.
/// </remarks>
public sealed class GraphRouteTable
{
    /// <summary>One matrix entry: destination node id as signed 32-bit, length as a 32-bit IEEE float.</summary>
    public const int EntryStride = 8;

    /// <summary>
    /// What the entry's node id reads back as when no route exists.
    /// <see cref="GraphRouteBuilder.Build"/> emits it for every pair it found no route between.
    /// </summary>
    public const int NoRoute = -1;

    /// <summary>The entry a pair with no route reads back as.</summary>
    public static (int NextNode, float Cost) Sentinel
    {
        // The cost is -1, which no real path length can be, so either half of the pair identifies
        // a missing route.
        get { return (NoRoute, -1f); }
    }

    private readonly ReadOnlyMemory<byte> _data;

    /// <summary>The routes computed from links, when the table was built from them.</summary>
    private readonly RouteColumns? _columns;

    /// <summary>
    /// Binds a route table over the bytes a graph declared for its leading table.
    /// </summary>
    /// <param name="data">
    /// Exactly <c>8 * maxNodes * maxNodes</c> bytes, where <paramref name="maxNodes"/> is the
    /// declared capacity and not the number of nodes that follow. Nothing is copied, so a
    /// <see cref="ReadOnlyMemory{T}"/> over a streamed member costs nothing to attach.
    /// </param>
    /// <param name="maxNodes">The capacity the graph declares, which is the only way to size this.</param>
    public GraphRouteTable(ReadOnlyMemory<byte> data, int maxNodes)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maxNodes);

        // Computed in int, so this shares the builder's overflow limit for very large capacities.
        int expected = EntryStride * maxNodes * maxNodes;

        // An exact length is required. A short buffer would make the indexer's Slice throw, and a
        // long one would mean maxNodes was misread.
        if (data.Length != expected)
        {
            throw new GraphFormatException(
                $"A route table for {maxNodes} slots must be {expected} bytes, not {data.Length}.");
        }

        // The memory is held and not copied, so the caller must keep the bytes unchanged for the
        // table's lifetime.
        _data = data;
        MaxNodes = maxNodes;
    }

    private GraphRouteTable(RouteColumns columns, int maxNodes)
    {
        _columns = columns;
        MaxNodes = maxNodes;
    }

    /// <summary>
    /// Builds a route table whose pair (from, to) carries the first hop on the chosen path and the
    /// path's length.
    /// </summary>
    /// <remarks>
    /// Routes are computed from the link lengths, one destination at a time, the first time a
    /// pair towards that destination is asked for.
    /// </remarks>
    public static GraphRouteTable FromLinks(int maxNodes,
        IReadOnlyList<GraphNode> nodes,
        IReadOnlyList<GraphLink> links)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maxNodes);
        ArgumentNullException.ThrowIfNull(nodes);
        ArgumentNullException.ThrowIfNull(links);

        return new GraphRouteTable(new RouteColumns(maxNodes, nodes, links), maxNodes);
    }

    /// <summary>The capacity the table is declared over.</summary>
    public int MaxNodes
    { get; }

    /// <summary>
    /// The step from one node to another.
    /// </summary>
    /// <param name="from">The node a character is standing at, by id.</param>
    /// <param name="to">The node the route is for, by id.</param>
    /// <returns>
    /// The id of the node to step to next and the route's length, or <see cref="Sentinel"/>
    /// when there is no route.
    /// </returns>
    public (int NextNode, float Cost) this[int from, int to]
    {
        get
        {
            ArgumentOutOfRangeException.ThrowIfNegative(from);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(from, MaxNodes);
            ArgumentOutOfRangeException.ThrowIfNegative(to);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(to, MaxNodes);

            // A table is either link-built or byte-backed, never both. When _columns is set, _data
            // is empty.
            RouteColumns? columns = _columns;

            if (columns is not null)
            {
                return columns.Entry(from, to);
            }

            // This is column-major. For example, with MaxNodes 10, pair (3, 2) is at 8 * (3 + 20)
            // = 184.
            ReadOnlySpan<byte> slice = _data.Span.Slice(EntryStride * (from + to * MaxNodes), EntryStride);

            return (BinaryPrimitives.ReadInt32LittleEndian(slice),
                BinaryPrimitives.ReadSingleLittleEndian(slice[4..]));
        }
    }

    /// <summary>
    /// The first hop on the route between two nodes, if the graph has one.
    /// </summary>
    /// <remarks>
    /// An entry counts as a step whenever its node id is not <see cref="NoRoute"/>.
    /// </remarks>
    /// <returns><see langword="true"/> when both the step and a route between them exist.</returns>
    public bool TryGetStep(int from, int to, out int next, out float cost)
    {
        (next, cost) = this[from, to];

        return next != NoRoute;
    }

    /// <summary>
    /// The route between two nodes, in the order a character would walk it.
    /// </summary>
    /// <remarks>
    /// Walks one step at a time, so nothing here knows how the matrix was built.
    /// </remarks>
    public IReadOnlyList<int> EnumerateRoute(int from, int to)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(from);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(from, MaxNodes);
        ArgumentOutOfRangeException.ThrowIfNegative(to);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(to, MaxNodes);

        var route = new List<int>();
        int node = from;

        // The hop cap is MaxNodes + 1 iterations. A simple route needs at most MaxNodes - 1 steps,
        // so this bounds the walk if the data makes the steps loop back on themselves.
        for (int hops = 0; hops <= MaxNodes; hops++)
        {
            // This is checked before any lookup, so from == to returns an empty route even though
            // the self entry is the sentinel.
            if (node == to)
            {
                return route;
            }

            if (!TryGetStep(node, to, out int next, out float cost))
            {
                // A gap partway through discards the partial route, so callers see either a full
                // route or none.
                return [];
            }

            // The route lists the hops after from and ends with to. The start node itself is not
            // included.
            route.Add(next);
            node = next;
        }

        return [];
    }

    /// <summary>Describes the capacity and how many bytes it binds.</summary>
    public override string ToString()
    {
        return _columns is not null
            ? $"route table over {MaxNodes} slots, from links"
            : $"route table over {MaxNodes} slots, {_data.Length} bytes";
    }

    /// <summary>
    /// The routes a graph's links imply, computed once a pair is asked for.
    /// </summary>
    /// <remarks>
    /// Only links between two distinct live nodes count, and every link is given at least
    /// <see cref="ShortestLink"/> of length.
    /// </remarks>
    private sealed class RouteColumns
    {
        /// <summary>The shortest length a link is given, so that no link costs nothing.</summary>
        private const double ShortestLink = 0.001;

        private readonly int _maxNodes;

        /// <summary>
        /// Columns are cached per destination and never evicted, so memory grows with each distinct
        /// destination asked for, up to maxNodes columns. Entry mutates this dictionary without
        /// locking.
        /// </summary>
        private readonly Dictionary<int, (int[] First, float[] Cost)> _columns = new();

        private readonly Vector3d?[] _positions;

        private readonly List<(int Other, double Distance)>[] _neighbours;

        public RouteColumns(int maxNodes, IReadOnlyList<GraphNode> nodes, IReadOnlyList<GraphLink> links)
        {
            _maxNodes = maxNodes;
            _positions = new Vector3d?[maxNodes];
            var live = new bool[maxNodes];
            _neighbours = new List<(int Other, double Distance)>[maxNodes];

            foreach (GraphNode node in nodes)
            {
                if ((uint)node.Id < (uint)maxNodes)
                {
                    live[node.Id] = true;
                    _positions[node.Id] = node.Position;
                }
            }

            foreach (GraphLink link in links)
            {
                // Out-of-range ends, dead ends and self-links are dropped before any position is
                // read. That is what makes the null-forgiving reads below hold.
                if ((uint)link.NodeA >= (uint)maxNodes || (uint)link.NodeB >= (uint)maxNodes ||
                    !live[link.NodeA] || !live[link.NodeB] || link.NodeA == link.NodeB)
                {
                    continue;
                }

                // The length is clamped so that a link between two nodes at the same position
                // still has a positive cost.
                double length = Math.Max(Vector3d.Distance(_positions[link.NodeA]!.Value,
                    _positions[link.NodeB]!.Value), ShortestLink);

                (_neighbours[link.NodeA] ??= []).Add((link.NodeB, length));
                (_neighbours[link.NodeB] ??= []).Add((link.NodeA, length));
            }
        }

        /// <summary>The first hop and length for one pair, solving <paramref name="to"/>'s column on demand.</summary>
        public (int NextNode, float Cost) Entry(int from, int to)
        {
            if (!_columns.TryGetValue(to, out (int[] First, float[] Cost) column))
            {
                column = Search(to);
                _columns[to] = column;
            }

            int first = column.First[from];

            // For from == to, the column has NoRoute at the destination, so the self pair reads as
            // the sentinel.
            return first == NoRoute ? Sentinel : (first, column.Cost[from]);
        }

        /// <summary>Every node's first hop and length towards <paramref name="to"/>, by Dijkstra from <paramref name="to"/>.</summary>
        private (int[] First, float[] Cost) Search(int to)
        {
            var first = new int[_maxNodes];
            var distance = new double[_maxNodes];
            Array.Fill(first, NoRoute);
            Array.Fill(distance, double.PositiveInfinity);
            distance[to] = 0.0;

            var queue = new PriorityQueue<int, double>();
            queue.Enqueue(to, 0.0);

            while (queue.TryDequeue(out int at, out double dist))
            {
                if (dist > distance[at])
                {
                    continue;
                }

                List<(int Other, double Distance)>? edges = _neighbours[at];

                if (edges is null)
                {
                    continue;
                }

                foreach ((int other, double weight) in edges)
                {
                    double relaxed = dist + weight;

                    if (relaxed < distance[other])
                    {
                        distance[other] = relaxed;
                        // Searching from the destination, the node that reached other is other's
                        // next step towards the destination.
                        first[other] = at;
                        queue.Enqueue(other, relaxed);
                    }
                }
            }

            var cost = new float[_maxNodes];

            for (int node = 0; node < _maxNodes; node++)
            {
                // Unreached nodes get the sentinel cost -1, matching the byte-backed table.
                cost[node] = first[node] == NoRoute ? -1f : (float)distance[node];
            }

            return (first, cost);
        }
    }
}
