/*
 * Finds a graph node for a panicking human to run to after an event. The search starts at the node
 * nearest the event and moves outward breadth-first over graph links. It stops at the first usable
 * node that lies farther from the event than the requested distance. It returns null when no such
 * node turns up within a small budget.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;

namespace FentaTec.Game.Igi1.Ai;

public static class AiRunPanicking
{
    public const int SearchBudget = 10;

    public const double UnitsPerMetre = 4096.0;

    public static int? FindDestination(GraphFile graph, Vector3d humanPosition, Vector3d eventPosition, double distanceMetres, Func<int, bool>? canUseNode = null)
    {
        ArgumentNullException.ThrowIfNull(graph);
        // Graphs reporting 1024 or more nodes, and negative distances, are rejected outright.
        if (graph.MaxNodes >= 1024 || distanceMetres < 0)
        {
            return null;
        }
        // Example: 2 metres becomes 8192 units.
        var minimumDistance = distanceMetres * UnitsPerMetre;
        // A human already farther than that from the event gets no destination.
        if (Vector3d.Distance(humanPosition, eventPosition) > minimumDistance)
        {
            return null;
        }
        GraphNode? closest = null;
        var closestDistance = double.MaxValue;
        foreach (var node in graph.Nodes)
        {
            if (node.IsExcludedFromNearestQuery)
            {
                continue;
            }
            // Squared distances rank nodes the same as true distances without taking square roots.
            var distanceSquared = Vector3d.DistanceSquared(node.Position, eventPosition);
            if (distanceSquared < closestDistance)
            {
                closest = node;
                closestDistance = distanceSquared;
            }
        }
        if (closest is null)
        {
            return null;
        }
        var visited = new HashSet<int> { closest.Id };
        var expand = new Queue<int>();
        expand.Enqueue(closest.Id);
        var scanned = 0;
        while (expand.Count > 0)
        {
            var nodeId = expand.Dequeue();
            var node = graph.NodeAt(nodeId);
            // A node id the graph cannot resolve is not returned, but its links are still
            // expanded; a null canUseNode accepts every node.
            if (node is not null
                && Vector3d.Distance(node.Position, eventPosition) > minimumDistance
                && (canUseNode?.Invoke(nodeId) ?? true))
            {
                return nodeId;
            }
            foreach (var link in graph.LinksOf(nodeId))
            {
                // scanned counts nodes enqueued over the whole search, so at most ten neighbours
                // join the start node; break ends only this link loop, and the outer loop still
                // drains what is queued.
                if (scanned >= SearchBudget)
                {
                    break;
                }
                var other = link.Other(nodeId);
                if (other >= 0 && visited.Add(other))
                {
                    expand.Enqueue(other);
                    scanned++;
                }
            }
        }
        return null;
    }
}
