using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Ai;

/// <summary>
/// The pathfinder a walker runs between two nodes of its own graph: a
/// best-first search, keeping the open set ordered by estimated total cost
/// and the closed set in recency order, over nodes drawn from a shared pool.
///
/// Linking nodes of different criteria costs a flat vehicle penalty of
/// 80 × 1024, and when the search exhausts without finding a path it
/// returns false and sets flag bit 0 in its status flags.
/// </summary>
public sealed class Igi2AiPathSearch
{
    /// <summary>The weight added to any link crossing node criteria.</summary>
    public const float VehicleLinkCost = 80.0f * 1024.0f;

    private readonly Igi2AiSearchPool _pool;
    private readonly List<Igi2AiSearchNode> _open = [];
    private readonly LinkedList<Igi2AiSearchNode> _closed = [];
    private readonly List<Igi2AiSearchNode> _path = [];

    public Igi2AiPathSearch(Igi2AiSearchPool pool)
    {
        _pool = pool ?? throw new ArgumentNullException(nameof(pool));
    }

    /// <summary>The owning graph's key, or -1 before any search.</summary>
    public int GraphId { get; private set; } = -1;

    /// <summary>The source node this search answers, or -1.</summary>
    public int SourceNodeId { get; private set; } = -1;

    /// <summary>The destination node this search answers, or -1.</summary>
    public int DestNodeId { get; private set; } = -1;

    /// <summary>
    /// The status flags: bit 0 is the one searches set when they fail.
    /// </summary>
    public int Flags { get; set; }

    /// <summary>The last finished path's total cost.</summary>
    public float PathCost { get; private set; }

    /// <summary>The current path, source first; empty when none exists.</summary>
    public IReadOnlyList<Igi2AiSearchNode> CurrentPath => _path;

    /// <summary>
    /// The memoised path for these endpoints on this graph, or null.
    /// </summary>
    public IReadOnlyList<Igi2AiSearchNode>? GetPath(int graphId, int source, int dest)
    {
        if (GraphId != graphId || SourceNodeId != source || DestNodeId != dest
            || _path.Count == 0)
        {
            return null;
        }
        return _path;
    }

    /// <summary>
    /// Drops the hop just reached so a memoised path hands back the new
    /// head.
    /// </summary>
    public void RemoveHeadFromCurrentPath()
    {
        if (_path.Count > 0)
        {
            _path.RemoveAt(0);
            // Each node in the path took one pool claim, so dropping one gives one back.
            _pool.Release();
        }
    }

    /// <summary>
    /// Drops the current state - used when the endpoints change, so a
    /// stale search's nodes cannot leak into the next one.
    /// </summary>
    public void Clear()
    {
        Release(_path);
        Release(_open);
        foreach (Igi2AiSearchNode _ in _closed)
        {
            _pool.Release();
        }
        _closed.Clear();
        SourceNodeId = DestNodeId = GraphId = -1;
    }

    /// <summary>
    /// Resumes the existing search when the endpoints and graph are
    /// unchanged, or starts a fresh one from the source. Returns whether
    /// the search is still usable; when it exhausts without a path the
    /// state is cleared and flag bit 0 set.
    /// </summary>
    public bool CreatePath(Igi2AiGraph graph, int source, int dest, uint maxNodesToCheck)
    {
        ArgumentNullException.ThrowIfNull(graph);

        Igi2AiGraphNode? destNode = graph.NodeAt(dest);
        if (destNode is null)
        {
            return false;
        }

        var known = new Dictionary<int, Igi2AiSearchNode>();
        var closedKnown = new Dictionary<int, Igi2AiSearchNode>();

        if (source == SourceNodeId && dest == DestNodeId && graph.Id == GraphId)
        {
            if (_open.Count == 0)
            {
                return true;
            }
            foreach (Igi2AiSearchNode node in _open)
            {
                known[node.NodeId] = node;
            }
            foreach (Igi2AiSearchNode node in _closed)
            {
                closedKnown[node.NodeId] = node;
            }
        }
        else
        {
            Clear();

            Igi2AiGraphNode? sourceNode = graph.NodeAt(source);
            Igi2AiSearchNode? root = _pool.Claim();
            if (root is null || sourceNode is null)
            {
                Clear();
                return false;
            }

            root.NodeId = source;
            root.Parent = null;
            root.CostToNode = 0.0f;
            // The heuristic is the straight-line distance from source to destination, rounded
            // through X87Single like every other cost so that ties in the open set order the same
            // way each run.
            float dx = ((X87Single)sourceNode.Position.X - (X87Single)destNode.Position.X).F;
            var dy = (X87Single)sourceNode.Position.Y - (X87Single)destNode.Position.Y;
            var dz = (X87Single)sourceNode.Position.Z - (X87Single)destNode.Position.Z;
            // The sum runs z, y, x, which is the reverse of the per-link sum below. Float addition
            // is not associative, so keep this order if the seeded estimate has to match.
            X87Single length = X87Single.Sqrt(dz * dz + dy * dy + (X87Single)dx * (X87Single)dx);
            root.EstimatedCostToDest = length.F;
            root.EstimatedTotalCost = length.F;
            // Only a fresh search resets the flags. A resumed search keeps bit 0 from an earlier
            // failure on other endpoints.
            Flags = 0;

            GraphId = graph.Id;
            DestNodeId = dest;
            SourceNodeId = source;
            InsertOpen(root);
            known[source] = root;
        }

        // The budget counts expanded nodes per call, not across ticks. With maxNodesToCheck 0 a
        // call only seeds or resumes the search and returns true.
        uint budget = 0;
        while (_open.Count > 0)
        {
            if (budget >= maxNodesToCheck)
            {
                // Out of budget - the best so far is kept, and the next
                // ticks resume this same open/closed pair.
                return true;
            }

            Igi2AiSearchNode head = _open[0];
            // The destination is tested only when it reaches the head of the open set, not when a
            // link first reaches it. This means a cheaper route found later can still replace it.
            if (head.NodeId == DestNodeId)
            {
                BuildPath(head);
                return true;
            }

            // NodeAt can return null, as the checks above show. Here the result is used without a
            // check, so every link must name a node that exists in this graph.
            Igi2AiGraphNode headNode = graph.NodeAt(head.NodeId);
            foreach (Igi2AiGraphLink link in headNode.Links)
            {
                int otherId = link.Other(head.NodeId);
                Igi2AiGraphNode other = graph.NodeAt(otherId);

                var cost = (X87Single)link.Length + (X87Single)head.CostToNode;
                // Only bit 0 of Criteria is compared. For example, criteria 2 and 3 differ in bit
                // 0 and pay the 81920 penalty, while 1 and 3 do not.
                if ((1 & headNode.Criteria) != (1 & other.Criteria))
                {
                    cost += (X87Single)VehicleLinkCost;
                }
                // The destination node's own Weight is added to the cost of reaching it, so a
                // node's weight is paid by every path that enters it.
                float costToNode = (cost + (X87Single)other.Weight).F;

                float ddx = ((X87Single)destNode.Position.X - (X87Single)other.Position.X).F;
                float ddy = ((X87Single)destNode.Position.Y - (X87Single)other.Position.Y).F;
                var ddz = (X87Single)destNode.Position.Z - (X87Single)other.Position.Z;
                float costToDest = X87Single
                    .Sqrt((X87Single)ddx * (X87Single)ddx + (X87Single)ddy * (X87Single)ddy + ddz * ddz).F;
                float estimated = ((X87Single)costToDest + (X87Single)costToNode).F;

                Igi2AiSearchNode node;
                if (known.TryGetValue(otherId, out Igi2AiSearchNode? open))
                {
                    // The comparison is negated so that a NaN estimate counts as "not better". A
                    // tie, where the estimates are equal, still re-parents the node and moves it
                    // to the back of its cost run.
                    if (!(estimated <= open.EstimatedTotalCost))
                    {
                        continue;
                    }
                    _open.Remove(open);
                    known.Remove(otherId);
                    node = open;
                }
                else if (closedKnown.TryGetValue(otherId, out Igi2AiSearchNode? closed))
                {
                    // A closed node whose estimate improves is reopened and taken out of the
                    // closed list. The heuristic is not relied on to be consistent.
                    if (!(estimated <= closed.EstimatedTotalCost))
                    {
                        continue;
                    }
                    _closed.Remove(closed);
                    closedKnown.Remove(otherId);
                    node = closed;
                }
                else
                {
                    // A pool that runs dry ends the search: the whole state is cleared and false
                    // is returned. Flag bit 0 is not set, so callers can tell this apart from an
                    // exhausted graph.
                    Igi2AiSearchNode? fresh = _pool.Claim();
                    if (fresh is null)
                    {
                        Clear();
                        return false;
                    }
                    node = fresh;
                }

                node.NodeId = otherId;
                node.Parent = head;
                node.CostToNode = costToNode;
                node.EstimatedTotalCost = estimated;
                node.EstimatedCostToDest = costToDest;

                InsertOpen(node);
                known[otherId] = node;
            }

            // The head moves to closed only after its neighbours are pushed. Inserting a neighbour
            // with an equal or lower estimate can shift the head away from index 0, so it is
            // removed by reference rather than by index.
            _open.Remove(head);
            _closed.AddFirst(head);
            closedKnown[head.NodeId] = head;
            budget++;
        }

        // Exhausted: no path - set the failure bit and clear.
        Flags |= 1;
        Clear();
        return false;
    }

    /// <summary>Inserts keeping the open set sorted by estimated total cost.</summary>
    private void InsertOpen(Igi2AiSearchNode node)
    {
        // The new node goes after every entry whose cost is equal or lower, so equal costs keep
        // their insertion order. The negated test also places it before any NaN entries.
        int index = _open.FindIndex(o => !(o.EstimatedTotalCost <= node.EstimatedTotalCost));
        if (index < 0)
        {
            _open.Add(node);
        }
        else
        {
            _open.Insert(index, node);
        }
    }

    /// <summary>
    /// Walks parents from the arrived-at node to the source and writes the
    /// chain out source-first, copying each node so the search's own pool
    /// entries can be recycled.
    /// </summary>
    private void BuildPath(Igi2AiSearchNode destination)
    {
        PathCost = destination.CostToNode;

        // The path reads source first because each copy is inserted at index 0 while the walk goes
        // from destination to source. Copies get no Parent.
        for (Igi2AiSearchNode? node = destination; node is not null; node = node.Parent)
        {
            Igi2AiSearchNode? copy = _pool.Claim();
            if (copy is null)
            {
                // If the pool runs out partway through, Clear also releases the copies already
                // made, so CurrentPath is left empty rather than partial.
                Clear();
                return;
            }
            copy.NodeId = node.NodeId;
            copy.CostToNode = node.CostToNode;
            copy.EstimatedCostToDest = node.EstimatedCostToDest;
            copy.EstimatedTotalCost = node.EstimatedTotalCost;
            _path.Insert(0, copy);
        }

        // Once the path is built, the open and closed sets are dropped but the endpoints are kept.
        // GetPath can then serve the path, and a later CreatePath with the same endpoints starts
        // from an empty open set and returns true at once.
        Release(_open);
        foreach (Igi2AiSearchNode _ in _closed)
        {
            _pool.Release();
        }
        _closed.Clear();
    }

    /// <summary>
    /// The pool is released by count, not by node identity: one Release call per list entry.
    /// </summary>
    private void Release(List<Igi2AiSearchNode> nodes)
    {
        for (int i = 0; i < nodes.Count; i++)
        {
            _pool.Release();
        }
        nodes.Clear();
    }
}
