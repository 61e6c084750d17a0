/*
 * Lays out mission-graph nodes on a column grid, scope by scope from GraphScopes.Build, adding a
 * position only for nodes that lack one and returning how many it added. Member nodes get columns
 * from the longest chain of incoming links. Each is then stacked in its column near the average
 * height of its already placed sources. Reference nodes follow, one column before their first
 * reader or one after their last writer. HeightOf sizes each box from its pins and detail rows, so
 * Put can keep a NodeGap between boxes.
 */
using FentaTec.Core.Collections;
using FentaTec.Editor.Core.Missions;

namespace FentaTec.Editor.Core.Graphs;

public readonly record struct GraphPoint(double X, double Y);

/// <summary>Data-flow auto layout for mission graphs.</summary>
public static class GraphAutoLayout
{
    public const double ColumnWidth = 280d;
    /// <summary>
    /// Works out to 28, the same as NodeGap (280 minus 252).
    /// </summary>
    public const double RowHeight = NodeGap + 120d * 2 - 240;
    const double NodeGap = ColumnWidth - 252;
    /// <summary>
    /// Works out to 20.
    /// </summary>
    public const double DetailRowHeight = 12d + 8 - 0;

    public static int Place(MissionGraph graph, GraphLayout layout)
    {
        ArgumentNullException.ThrowIfNull(graph);
        return GraphScopes.Build(graph)
            .Sum(scope => Place(graph, layout, scope));
    }

    public static int Place(MissionGraph graph, GraphLayout layout, GraphScope scope)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(scope);

        // Keeps the graph's node order, which later decides row order inside a column.
        List<GraphNodeKey> members = [.. graph.Nodes.Keys.Where(scope.Members.Contains)];
        List<GraphNodeKey> references = [.. graph.Nodes.Keys.Where(scope.References.Contains)];
        GraphNodeKey[] all = [.. references, .. members];
        // A scope whose nodes all have positions is left untouched and adds nothing.
        if (Array.TrueForAll(all, k => layout.Positions.ContainsKey(scope.LayoutKey(k))))
        {
            return 0;
        }

        GraphPoint[] certain = [.. all.Select(scope.LayoutKey)
            .Where(layout.Positions.ContainsKey)
            .Select(k => layout.Positions[k])];
        // New nodes start 400 below the lowest existing node of the scope and line up with its
        // leftmost one; with none placed they start at the origin.
        double top = certain.Length == 0 ? 0d : certain.Max(p => p.Y) + 400d;
        double left = certain.Length == 0 ? 0d : certain.Min(p => p.X);

        HashSet<GraphNodeKey> drawn = [.. all];
        // Both ends are mapped through DrawnAs, and a link is kept only if both ends are drawn and
        // do not collapse to a self-link.
        List<GraphLink> links = [.. graph.Links
            .Select(l => new GraphLink(l.From with { Node = scope.DrawnAs(l.From.Node) }, l.To with { Node = scope.DrawnAs(l.To.Node) }))
            .Where(l => drawn.Contains(l.From.Node) && drawn.Contains(l.To.Node) && l.From.Node != l.To.Node)];

        // Members start at column 1, so a reference read by a column-1 member can sit in column 0.
        Dictionary<GraphNodeKey, (int Column, int Row)> cells = Columns(links, members, 1);

        Dictionary<GraphNodeKey, double> y = [];
        Dictionary<int, List<(double Top, double Bottom)>> columns = [];
        int count = 0;

        void Put(GraphNodeKey key, int column, double target)
        {
            double height = HeightOf(graph, key, scope);
            List<(double Top, double Bottom)> spans = columns.GetOrAdd(column);
            double placed = Math.Max(top, target);
            bool moved = true;
            // Pushing below one span can make the box hit a span already checked, so the scan
            // repeats until a pass moves nothing. For example, a 100-high box aimed at 0 against a
            // span (50, 150) overlaps, since 0 < 178 and 50 < 128, and moves to 178.
            while (moved)
            {
                moved = false;
                foreach ((double otherTop, double otherBottom) in spans)
                {
                    if (placed < otherBottom + NodeGap && otherTop < placed + height + NodeGap)
                    {
                        placed = otherBottom + NodeGap;
                        moved = true;
                    }
                }
            }

            spans.Add((placed, placed + height));
            y[key] = placed;
            // An existing position is never overwritten; y then takes its stored Y, so later nodes
            // align with where this node really is.
            if (layout.Positions.TryAdd(scope.LayoutKey(key), new GraphPoint(left + column * ColumnWidth, placed)))
            {
                count++;
            }
            else
            {
                y[key] = layout.Positions[scope.LayoutKey(key)].Y;
            }
        }

        // Column-then-row order places sources in earlier columns before the nodes that read them.
        foreach ((GraphNodeKey key, (int Column, int _)) in cells.OrderBy(c => c.Value.Column).ThenBy(c => c.Value.Row))
        {
            double[] known =
                [.. links.Where(l => l.To.Node == key && y.ContainsKey(l.From.Node)).Select(l => y[l.From.Node])];
            Put(
                key,
                cells[key].Column,
                known.Length != 0 ? known.Average() :
                columns.TryGetValue(cells[key].Column, out List<(double Top, double Bottom)>? spans) && spans.Count > 0 ? spans.Max(t => t.Bottom) + NodeGap : top);
        }

        // References are placed in order of their highest reader; those without readers sort last
        // through double.MaxValue.
        foreach (GraphNodeKey key in references.OrderBy(k => Readers(links, k, cells).Select(r => y[r]).DefaultIfEmpty(double.MaxValue).Min()))
        {
            GraphNodeKey[] readers = Readers(links, key, cells);
            GraphNodeKey[] writers = [.. links.Where(l => l.To.Node == key && cells.ContainsKey(l.From.Node)).Select(l => l.From.Node)];
            if (readers.Length != 0)
            {
                // The reference sits one column left of its leftmost reader, at the average height
                // of the readers in that column.
                GraphNodeKey first = readers.MinBy(r => cells[r].Column);
                Put(
                    key,
                    cells[first].Column - 1,
                    readers.Where(r => cells[r].Column == cells[first].Column).Average(r => y[r]));
            }
            else if (writers.Length != 0)
            {
                GraphNodeKey last = writers.MaxBy(f => cells[f].Column);
                Put(key, cells[last].Column + 1, y[last]);
            }
            else
            {
                Put(key, 0, top);
            }
        }

        return count;
    }

    public static double HeightOf(MissionGraph graph, GraphNodeKey key)
    {
        ArgumentNullException.ThrowIfNull(graph);
        // A task with 3 linkable inputs and 1 output needs max(3, 2) = 3 pin rows, giving 52 + 72
        // = 124.
        int pins = graph.Nodes[key] switch
        {
            TaskGraphNode task => Math.Max(task.Definition.Inputs.Count(p => p.IsLinkable), task.Definition.Outputs.Count + 1),
            ExpressionGraphNode expression => Math.Max(expression.Inputs.Count, 1),
            _ => 1
        };
        return 52d + pins * 24;
    }

    public static double HeightOf(MissionGraph graph, GraphNodeKey key, GraphScope scope, bool allPins = false)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(scope);

        // A chained node is sized by its chain length alone.
        if (scope.Chains.TryGetValue(key, out List<GraphPinRef>? chain))
        {
            return 52d + chain.Count * 24;
        }

        (int inputs, int outputs) = UsedPins(graph, key, scope);
        if (scope.References.Contains(key))
        {
            // Reference boxes count only pins that links in the scope actually use, with at least
            // one row.
            return 52d + Math.Max(1, Math.Max(inputs, outputs)) * 24;
        }

        if (graph.Nodes[key] is not TaskGraphNode task)
        {
            return HeightOf(graph, key);
        }

        int declared = task.Definition.Inputs.Count(p => p.IsLinkable);
        // allPins sizes for every declared output plus one, rather than only the used outputs.
        int pins = allPins ? task.Definition.Outputs.Count + 1 : outputs;
        int details = TaskNodeDetails.For(task).Count;
        // With 2 linkable inputs, 1 used output and 2 detail rows: 52 + 2 * 24 + 6 + 2 * 20 = 146.
        return 52d + Math.Max(1, Math.Max(declared, pins)) * 24 + (details > 0 ? 6d + details * DetailRowHeight : 0d);
    }

    public static (int Inputs, int Outputs) UsedPins(MissionGraph graph, GraphNodeKey key, GraphScope scope)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(scope);
        // Counts distinct pin names by ordinal comparison, so several links to one pin count once;
        // the far end must lie in the scope after DrawnAs.
        int inputs = graph.Links
            .Where(l => l.To.Node == key && scope.Contains(scope.DrawnAs(l.From.Node)))
            .Select(l => l.To.Pin).Distinct(StringComparer.Ordinal).Count();
        int outputs = graph.Links
            .Where(l => l.From.Node == key && scope.Contains(scope.DrawnAs(l.To.Node)))
            .Select(l => l.From.Pin).Distinct(StringComparer.Ordinal).Count();
        return (inputs, outputs);
    }

    static GraphNodeKey[] Readers(List<GraphLink> links, GraphNodeKey key, Dictionary<GraphNodeKey, (int Column, int Row)> cells) =>
        [.. links.Where(l => l.From.Node == key && cells.ContainsKey(l.To.Node)).Select(l => l.To.Node).Distinct()];

    static Dictionary<GraphNodeKey, (int Column, int Row)> Columns(
        List<GraphLink> links, List<GraphNodeKey> members, int first)
    {
        Dictionary<GraphNodeKey, int> column = members.ToDictionary(k => k, _ => 0);
        ILookup<GraphNodeKey, GraphNodeKey> incoming = links.Where(l => column.ContainsKey(l.From.Node) && column.ContainsKey(l.To.Node) && l.From.Node != l.To.Node)
            .ToLookup(l => l.To.Node, l => l.From.Node);
        // Keeping every column below the member count bounds the relaxation, so cycles stop
        // growing instead of looping forever.
        int ceiling = Math.Max(1, members.Count);
        bool moved = true;
        while (moved)
        {
            moved = false;
            foreach (GraphNodeKey key in members)
            {
                // A node moves to one past its furthest source; for A to B to C this yields
                // columns 0, 1 and 2.
                int want = incoming[key].Select(k => column[k] + 1).DefaultIfEmpty(0).Max();
                if (want > column[key] && want < ceiling)
                {
                    column[key] = want;
                    moved = true;
                }
            }
        }

        Dictionary<int, int> rows = new();
        Dictionary<GraphNodeKey, (int, int)> placed = new();
        foreach (GraphNodeKey key in members)
        {
            // Rows number the members of each column in list order, after shifting by first.
            int at = column[key] + first;
            int row = rows.GetValueOrDefault(at);
            rows[at] = row + 1;
            placed[key] = (at, row);
        }

        return placed;
    }
}
