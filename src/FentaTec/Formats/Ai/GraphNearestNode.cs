using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Ai;

/// <summary>
/// Ranks a graph's nodes by their distance to a target less their radius, keeping the best three.
/// </summary>
public static class GraphNearestNode
{
    public const int CandidateCount = 3;

    public static GraphNearestNodeResult Find(GraphFile graph, Vector3d target, out GraphNode? best, out IReadOnlyList<GraphNode> ranked)
    {
        ArgumentNullException.ThrowIfNull(graph);

        var nodes = new GraphNode?[CandidateCount];
        // Every slot starts at 4096 × 16384 = 67108864. Only an empty slot or a lower score
        // displaces it.
        var scores = new[] { NoCandidateScore, NoCandidateScore, NoCandidateScore };

        // Ids are walked in order, so among equal scores the lower id ranks first.
        for (int id = 0; id < graph.MaxNodes; id++)
        {
            GraphNode? node = graph.NodeAt(id);
            if (node is null || node.IsExcludedFromNearestQuery)
                continue;

            // The distance to the target less the radius times 4096, in x87 arithmetic.
            var dx = (X87)node.Position.X - (X87)target.X;
            var dy = (X87)node.Position.Y - (X87)target.Y;
            var dz = (X87)node.Position.Z - (X87)target.Z;
            // The radius is scaled by 4096 before subtraction. For example, a node 10 units away
            // with radius 0.5 scores 10 − 2048 = −2038, which counts as inside.
            double score = (X87.Sqrt(dz * dz + dy * dy + dx * dx) - (X87)node.Radius * (X87)4096f).Value;

            Insert(nodes, scores, node, score);
        }

        // The array holds at most three entries, and slots stay null when fewer nodes qualified,
        // despite the non-null element type.
        ranked = nodes;
        best = nodes[0];
        if (best is null)
            return GraphNearestNodeResult.None;

        // A score below zero lies within the node's radius; zero does not.
        if (!(scores[0] >= 0))
            return GraphNearestNodeResult.Inside;

        return GraphNearestNodeResult.Outside;
    }

    private static void Insert(GraphNode?[] nodes, double[] scores, GraphNode node, double score)
    {
        for (int slot = 0; slot < CandidateCount; slot++)
        {
            // Slots fill front to back, so an empty slot means every earlier slot already holds a
            // better or equal score.
            if (nodes[slot] is null)
            {
                nodes[slot] = node;
                scores[slot] = score;
                return;
            }

            // A tie or a NaN never displaces an earlier node, but it can still take an empty slot.
            if (!(score < scores[slot]))
                continue;

            // Entries shift down one place and the third falls off, which keeps the scores in
            // ascending order.
            for (int i = CandidateCount - 1; i > slot; i--)
            {
                nodes[i] = nodes[i - 1];
                scores[i] = scores[i - 1];
            }

            nodes[slot] = node;
            scores[slot] = score;
            return;
        }
    }

    public const double NoCandidateScore = 4096 * 16384f;
}
