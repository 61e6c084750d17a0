/*
 * Lays a square grid of points over the requested area and gives each point the height that
 * `ground` returns for it. Grid neighbours are linked where `Walkable` accepts the pair, and only
 * the largest connected group of linked points is kept. The kept points are numbered from 1, row
 * by row, and the links are returned between those numbers.
 */
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Collections;
using FentaTec.Core.Numerics;

namespace FentaTec.Editor.Core.Missions;

/// <summary>The walkable nodes of a <see cref="NavGraphRequest"/>.</summary>
public sealed record NavGraphLayout(IReadOnlyList<(int Number, Vector3d Position)> Nodes,
    IReadOnlyList<(int From, int To)> Links, double SpacingMetres)
{
    /// <summary>Lays the nodes out under height, grid bounds and a slope limit; nothing more.</summary>
    /// <remarks>
    /// Links join grid neighbours only, and only the largest connected part of them is kept.
    /// </remarks>
    public static NavGraphLayout Build(NavGraphRequest request, System.Func<double, double, double?> ground)
    {
        System.ArgumentNullException.ThrowIfNull(request);
        System.ArgumentNullException.ThrowIfNull(ground);

        // A first guess at the grid side comes from the node budget, and the spacing then grows to
        // the minimum if needed. The side is recomputed to fit that spacing: with 100 nodes, side
        // 90 and minimum spacing 20, the guess is 10, the spacing is 20 and the side becomes 5.
        int side = System.Math.Max(2, (int) System.Math.Floor(System.Math.Sqrt(request.MaximumNodes)));
        double spacing = System.Math.Max(request.MinimumSpacingMetres, request.SideMetres / (side - 1));
        side = System.Math.Max(2, (int) System.Math.Floor(request.SideMetres / spacing) + 1);
        // Shifting by half the grid's width centres it on the requested centre.
        double originX = request.CentreMetres.X - spacing * (side - 1) / 2;
        double originY = request.CentreMetres.Y - spacing * (side - 1) / 2;

        var grid = new Vector3d?[side, side];
        for (int row = 0; row < side; row++)
        {
            for (int column = 0; column < side; column++)
            {
                double x = originX + column * spacing, y = originY + row * spacing;
                double? height = ground(x, y);
                // Where `ground` returns null, the cell stays empty and never becomes a node or a
                // link end.
                if (height.HasValue) grid[column, row] = new Vector3d(x, y, height.Value);
            }
        }

        var links = new List<((int Column, int Row) A, (int Column, int Row) B)>();
        (int dx, int dy)[] neighbours = [(1, 0), (0, 1), (1, 1), (-1, 1)];  // each pair once
        // The four offsets reach right, down and both lower diagonals, so each neighbouring pair
        // is tried from one side only.
        for (int n = 0; n < neighbours.Length; n++)
        {
            (int dx, int dy) = neighbours[n];
            for (int row = 0; row < side; row++)
            {
                for (int column = 0; column < side; column++)
                {
                    int c = column + dx, r = row + dy;
                    // No row bound below zero is checked, because every offset's dy is zero or
                    // positive.
                    if (c < 0 || c >= side || r >= side) continue;
                    if (grid[column, row] is not { } a || grid[c, r] is not { } b) continue;
                    if (Walkable(a, b, request, ground)) links.Add(((column, row), (c, r)));
                }
            }
        }

        // Only linked cells get entries here, so a point with no walkable neighbour can never be
        // kept.
        var adjacency = new Dictionary<(int, int), List<(int, int)>>();
        foreach (((int Column, int Row) A, (int Column, int Row) B) in links)
        {
            adjacency.GetOrAdd(A).Add(B);
            adjacency.GetOrAdd(B).Add(A);
        }

        var kept = new HashSet<(int, int)>();
        var seen = new HashSet<(int, int)>();
        // This is a breadth-first search over each group. `seen` is shared between searches, so
        // every point is visited once in all. The strict comparison keeps the first of equally
        // large groups.
        foreach ((int Column, int Row) start in adjacency.Keys)
        {
            if (!seen.Add(start)) continue;
            var part = new HashSet<(int, int)> {start};
            var frontier = new Queue<(int, int)>([start]);
            while (frontier.TryDequeue(out (int Column, int Row) here))
            {
                foreach ((int Column, int Row) there in adjacency[here])
                {
                    if (!seen.Add(there)) continue;
                    part.Add(there);
                    frontier.Enqueue(there);
                }
            }
            if (part.Count > kept.Count) kept = part;
        }

        // Numbered in the order the grid is walked.
        var ids = new Dictionary<(int Column, int Row), int>();
        var nodes = new List<(int, Vector3d)>();
        for (int row = 0; row < side; row++)
        {
            for (int column = 0; column < side; column++)
            {
                if (!kept.Contains((column, row))) continue;
                // The id matches the node's number, so links can be mapped to node numbers.
                ids[(column, row)] = nodes.Count + 1;
                nodes.Add((nodes.Count + 1, grid[column, row]!.Value));
            }
        }

        // All points of the kept group are linked among themselves, so a link is dropped only when
        // both of its ends lie outside the group.
        List<(int From, int To)> joins = [.. links.Where(p => ids.ContainsKey(p.A) && ids.ContainsKey(p.B))
            .Select(p => (ids[p.A], ids[p.B]))];
        return new NavGraphLayout(nodes, joins, spacing);
    }

    /// <summary>Whether two points can be linked: a rise bounded by the slope, and ground within the gap all along.</summary>
    public static bool Walkable(Vector3d a, Vector3d b,
        NavGraphRequest request, System.Func<double, double, double?> ground)
    {
        System.ArgumentNullException.ThrowIfNull(request);
        System.ArgumentNullException.ThrowIfNull(ground);

        double span = System.Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        // Zero span is refused before the division. The slope is the rise over the horizontal
        // distance, so a rise of 1 over 5 is 0.2.
        if (span <= 0 || System.Math.Abs(b.Z - a.Z) / span > request.MaximumSlope) return false;

        // Sampled along the span.
        int steps = System.Math.Max(2, (int) System.Math.Ceiling(span / 2));
        for (int i = 1; i < steps; i++)
        {
            double part = (double) i / steps;
            double x = a.X + (b.X - a.X) * part, y = a.Y + (b.Y - a.Y) * part;
            double? height = ground(x, y);
            // The check fails where there is no ground or where the ground strays from the
            // straight line between the endpoints by more than the allowed gap.
            if (height is not {} h ||
                System.Math.Abs(h - (a.Z + (b.Z - a.Z) * part)) > request.MaximumGroundGapMetres)
                return false;
        }
        return true;
    }
}
