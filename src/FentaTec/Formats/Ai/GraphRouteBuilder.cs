using System.Buffers.Binary;
using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Ai;

/// <summary>
/// Builds the pairwise route table for a graph slot set.
/// </summary>
public static class GraphRouteBuilder
{
    /// <summary>
    /// Builds a <paramref name="maxNodes"/>-by-<paramref name="maxNodes"/> little-endian table
    /// where entry 8*(from+to*max) holds the first hop and path length from
    /// <c>from</c> to <c>to</c> (<see cref="GraphRouteTable.Sentinel"/> when unreachable).
    /// Built from the valid links between live slots.
    /// </summary>
    /// <remarks>
    /// Every entry starts as the sentinel; only pairs joined through links get a route. Each
    /// entry is a little-endian integer followed by its IEEE-754 path length.
    /// </remarks>
    public static byte[] Build(
        int maxNodes,
        IReadOnlyList<(int Id, Vector3d Position)> nodes,
        IReadOnlyList<(int NodeA, int NodeB)> links)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maxNodes);
        ArgumentNullException.ThrowIfNull(nodes);
        ArgumentNullException.ThrowIfNull(links);

        // Size is 8 * maxNodes * maxNodes in int arithmetic. At IdLimit (1000) that is 8,000,000
        // bytes. Much larger capacities overflow int before the allocation happens.
        byte[] table = new byte[8 * maxNodes * maxNodes];

        (int unreachableNode, float unreachableDistance) = GraphRouteTable.Sentinel;

        // The table is pre-filled with the sentinel so that unreachable pairs, self pairs and dead
        // slots all read back as no route.
        for (int offset = 0; offset < table.Length; offset += 8)
        {
            BinaryPrimitives.WriteInt32LittleEndian(table.AsSpan(offset), unreachableNode);
            BinaryPrimitives.WriteSingleLittleEndian(table.AsSpan(offset + 4), unreachableDistance);
        }

        Vector3d?[] positions = new Vector3d?[maxNodes];

        foreach ((int id, Vector3d position) in nodes)
        {
            // The unsigned compare rejects negative ids and ids at or past maxNodes in one test.
            // Such nodes are dropped silently. A duplicate id overwrites the earlier position.
            if ((uint)id < (uint)maxNodes)
            {
                positions[id] = position;
            }
        }

        var neighbours = new List<(int Other, double Distance)>[maxNodes];

        foreach ((int a, int b) in links)
        {
            // A link counts only if both ends are in range and have a position. Unlike
            // RouteColumns, this keeps self-links and zero-length links, so a path may cost
            // nothing.
            if ((uint)a < (uint)maxNodes && (uint)b < (uint)maxNodes &&
                positions[a] is { } posA && positions[b] is { } posB)
            {
                double length = (posA - posB).Length;
                (neighbours[a] ??= []).Add((b, length));
                (neighbours[b] ??= []).Add((a, length));
            }
        }

        double[] distance = new double[maxNodes];
        int[] first = new int[maxNodes];
        var queue = new PriorityQueue<int, double>();

        for (int start = 0; start < maxNodes; start++)
        {
            // A slot with no position or no links can reach nothing, so its whole row is left as
            // the sentinel.
            if (positions[start] is null || neighbours[start] is null)
            {
                continue;
            }

            // These buffers are reused across starts and must be reset for every search.
            Array.Fill(distance, double.PositiveInfinity);
            Array.Fill(first, -1);
            distance[start] = 0.0;
            queue.Enqueue(start, 0.0);

            while (queue.TryDequeue(out int at, out double dist))
            {
                // This skips stale queue entries. A node may be queued several times, and only the
                // entry matching its best known distance is expanded.
                if (dist > distance[at])
                {
                    continue;
                }

                List<(int Other, double Distance)>? edges = neighbours[at];

                if (edges is null)
                {
                    continue;
                }

                foreach ((int other, double w) in edges)
                {
                    double relaxed = dist + w;

                    if (relaxed < distance[other])
                    {
                        distance[other] = relaxed;
                        // The first hop is carried forward. Neighbours of the start are their own
                        // first hop, and everything beyond them inherits the hop of the node it
                        // was reached through.
                        first[other] = at == start ? other : first[at];
                        queue.Enqueue(other, relaxed);
                    }
                }
            }

            for (int other = 0; other < maxNodes; other++)
            {
                // The self pair keeps the sentinel, and so does any node this search never
                // reached.
                if (other == start || first[other] < 0)
                {
                    continue;
                }

                // The column-major index is from + to * max, which is the same layout
                // GraphRouteTable's indexer reads.
                int entry = 8 * (start + other * maxNodes);
                BinaryPrimitives.WriteInt32LittleEndian(table.AsSpan(entry), first[other]);
                BinaryPrimitives.WriteSingleLittleEndian(table.AsSpan(entry + 4), (float)distance[other]);
            }
        }

        return table;
    }
}
