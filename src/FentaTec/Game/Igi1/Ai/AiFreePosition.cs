/*
 * Finds a standing node near a target node, spreading breadth-first over the graph's links from
 * the target outward. Find tests the target first, then each newly reached neighbour, through
 * Accept, which runs its gates in a fixed order: route length, an existing claim by the claimant,
 * a full node, the shooting test, then a fresh claim. The first candidate to pass is returned, and
 * if occupancy was given it stays claimed. Each verdict goes to the Tested observer when one is
 * set.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// Nearest reachable alternative standing node.
/// </summary>
public static class AiFreePosition
{
    /// <summary>Nodes expanded before giving up (<c>sub_45AD9E</c>).</summary>
    public const int DefaultBudget = 5;

    /// <summary>Graph size at which the search is refused.</summary>
    public const int NodeLimit = 1024;

    /// <summary>
    /// Observer of every candidate tested, for tracing.
    /// </summary>
    public static System.Action<object?, int, bool, string>? Tested { get; set; }

    /// <summary>
    /// BFS outward from the target's node (<c>sub_45AD9E</c>).
    /// </summary>
    public static int?
        Find(
            GraphFile graph,
            int myNodeId,
            int targetNodeId,
            bool towardTarget,
            System.Func<int, bool>? canShootFrom = null,
            int budget = DefaultBudget,
            AiNodeOccupancy? occupancy = null,
            object? claimant = null,
            System.Action<Vector3d>? claimedPosition = null)
    {
        System.ArgumentNullException.ThrowIfNull(graph);

        // Oversized graphs or negative ids give null rather than an exception.
        if (graph.MaxNodes >= NodeLimit || targetNodeId < 0 || myNodeId < 0)
        {
            return null;
        }

        // The target node is tried before any search, so it wins whenever it passes every gate.
        if (Accept(
                graph,
                targetNodeId,
                myNodeId,
                targetNodeId,
                towardTarget,
                canShootFrom,
                occupancy,
                claimant,
                claimedPosition))
        {
            return targetNodeId;
        }

        // The target is seeded as visited so that reaching it again through a neighbour does not
        // test it twice.
        HashSet<int> visited = [targetNodeId];
        Queue<int> frontier = new();
        frontier.Enqueue(targetNodeId);

        int expanded = 0;
        // The budget counts rejected neighbours rather than dequeued nodes. With budget 5, the
        // search ends after five candidates fail, even partway through one node's links.
        while (frontier.Count > 0 && expanded < budget)
        {
            int node = frontier.Dequeue();

            foreach (GraphLink link in graph.LinksOf(node))
            {
                if (expanded >= budget)
                {
                    break;
                }

                int neighbour = link.Other(node);
                // Negative ids from Other are skipped, and visited.Add filters out nodes already
                // reached by another link.
                if (neighbour < 0 || !visited.Add(neighbour))
                {
                    continue;
                }

                if (Accept(
                        graph,
                        neighbour,
                        myNodeId,
                        targetNodeId,
                        towardTarget,
                        canShootFrom,
                        occupancy,
                        claimant,
                        claimedPosition))
                {
                    return neighbour;
                }

                frontier.Enqueue(neighbour);
                expanded++;
            }
        }

        return null;
    }

    /// <summary>
    /// <c>sub_45AAB6</c>: keep only moves that do not lengthen the fighter's current trip.
    /// </summary>
    public static bool ShortensTheRoute(
        GraphFile graph,
        int candidateId,
        int myNodeId,
        int targetNodeId)
    {
        System.ArgumentNullException.ThrowIfNull(graph);

        // Without a route table every candidate counts as not lengthening the trip.
        if (graph.RouteTable is null)
        {
            return true;
        }

        // Any negative cost rejects the candidate. Example: candidate to me 3, candidate to target
        // 4, me to target 8 gives 3 + 4 = 7 <= 8, so the move is kept. The sum is taken in double.
        float candidateCost = graph.RouteTable[candidateId, myNodeId].Item2;
        float targetCost = graph.RouteTable[candidateId, targetNodeId].Item2;
        float currentCost = graph.RouteTable[myNodeId, targetNodeId].Item2;

        return candidateCost >= 0.0f
               && targetCost >= 0.0f
               && currentCost >= 0.0f
               && (double)candidateCost + targetCost <= currentCost;
    }

    private static bool Accept(
        GraphFile graph,
        int candidateId,
        int myNodeId,
        int targetNodeId,
        bool towardTarget,
        System.Func<int, bool>? canShootFrom,
        AiNodeOccupancy? occupancy,
        object? claimant,
        System.Action<Vector3d>? claimedPosition)
    {
        GraphNode? node = graph.NodeAt(candidateId);
        if (node is null)
        {
            return false;
        }

        // This cost trace runs only for toward-target searches with a route table and an observer.
        if (towardTarget && Tested is { } traceCosts && graph.RouteTable is { } costs)
        {
            traceCosts(claimant, candidateId, towardTarget,
                string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"costs me={myNodeId} target={targetNodeId} c2t={costs[candidateId, targetNodeId].Item2:0.000} c2me={costs[candidateId, myNodeId].Item2:0.000} me2t={costs[myNodeId, targetNodeId].Item2:0.000}"));
        }

        if (towardTarget && !ShortensTheRoute(graph, candidateId, myNodeId, targetNodeId))
        {
            Tested?.Invoke(claimant, candidateId, towardTarget, "route");
            return false;
        }

        // A node the claimant already holds is accepted before the full check, so its own claim
        // can never make it count as full, and it is not claimed again.
        if (occupancy is not null && claimant is not null
            && occupancy.IsClaimedBy(graph, candidateId, claimant))
        {
            Tested?.Invoke(claimant, candidateId, towardTarget, "own");
            return true;
        }

        if (occupancy is not null && claimant is not null
            && occupancy.IsFull(graph, candidateId))
        {
            Tested?.Invoke(claimant, candidateId, towardTarget, "full");
            return false;
        }

        // When no shooting test is given, every node counts as clear.
        bool clear = canShootFrom?.Invoke(candidateId) ?? true;
        if (!clear)
        {
            Tested?.Invoke(claimant, candidateId, towardTarget, "noshoot");
            return false;
        }

        if (occupancy is not null && claimant is not null)
        {
            // A failed claim rejects the node without reporting a reason to Tested.
            if (!occupancy.TryClaim(graph, node, claimant, out Vector3d claimed))
            {
                return false;
            }

            // The claimed position is reported only for a fresh claim, not for a node the claimant
            // already held.
            claimedPosition?.Invoke(claimed);
        }

        Tested?.Invoke(claimant, candidateId, towardTarget, "ok");
        return true;
    }
}
