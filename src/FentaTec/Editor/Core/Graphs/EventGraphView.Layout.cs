using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Editor.Core.Graphs;

/// <summary>
/// Reads an <see cref="EventGraph"/> as one lane per event the script waits
/// on, describes each node as a box, and lays those boxes out.
/// </summary>
public static class EventGraphView
{
    /// <summary>The name shown for the script as a whole, before Script Start.</summary>
    public const string SetupKey = "setup";

    // Geometry only.
    private const double StatementGap = 90, LaneGap = 40, ValueWidth = 250;

    /// <summary>
    /// The lanes of a script: one per event it waits on, ordered by key so
    /// diffs stay stable, after a Setup lane that holds everything else.
    /// Setup is left out when it holds no statement beyond Script Start and
    /// there is at least one event.
    /// </summary>
    public static IReadOnlyList<EventScope> Scopes(EventGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);

        // Handlers sort by key length, then ordinally, so a shorter key comes first ("e9" before
        // "e10") and the lane order stays the same across runs.
        var events = graph.Nodes.Values.OfType<EventStatementNode>()
            .Where(n => n.Event is not null)
            .OrderBy(n => n.Key.Value.Length).ThenBy(n => n.Key.Value, StringComparer.Ordinal)
            .ToArray();

        var setup = new EventScope(SetupKey, "Setup", EventGraph.StartKey);
        var scopes = new List<EventScope>();
        var handler = new Dictionary<string, EventScope>(StringComparer.Ordinal);
        foreach (var e in events)
        {
            var scope = new EventScope(e.Key.Value, "On " + EventName(e.Event!), e.Key);
            handler[e.Key.Value] = scope;
            scopes.Add(scope);
        }

        foreach (var node in graph.Nodes.Values)
        {
            if (IsInlined(node)) continue;

            // A handler's nodes carry its key as a prefix.
            var owner = node.Key.Value.Split('/')[0];

            // A value printed into this one's code is drawn on that node, not
            // placed on a lane of its own.
            if (node is EventValueNode && handler.ContainsKey(owner) && node.Key.Value.StartsWith(owner + "/c", StringComparison.Ordinal))
                continue;

            // The first segment of the key decides the lane; a node whose prefix names no handler
            // goes to Setup unless the nested-function test below claims it.
            var scope = handler.TryGetValue(owner, out var mine) ? mine : null;

            // A nested function's body is recompiled under a key of its own,
            // reading "<routine>.t<chunk>/...". It still belongs to the event
            // it was called from.
            foreach (var (prefix, handlerScope) in handler)
                if (owner.StartsWith(prefix + ".t", StringComparison.Ordinal))
                { scope = handlerScope; break; }

            (scope ?? setup).Members.Add(node.Key);
        }

        // A routine that only writes Script Start has nothing to split.
        if (!setup.Members.Any(k =>
                graph.Nodes[k] is EventStatementNode { Event: null, Kind: not EventStatementKind.Start }) &&
            scopes.Count != 0)
            return scopes;

        // Setup always comes first when kept, so a routine with no events still has one lane: with
        // no scopes the early return above is skipped.
        return new[] { setup }.Concat(scopes).ToList();
    }

    /// <summary>
    /// True for a value that is written into its caller's code rather than
    /// drawn as a lane of its own — a number, text and a symbol are no easier
    /// to read as their own box than as the text they are.
    /// </summary>
    public static bool IsInlined(GraphNode node) =>
        node is EventValueNode { Kind: EventValueKind.Real or EventValueKind.Symbol or EventValueKind.Text or EventValueKind.Integer };

    /// <summary>
    /// <c>AIEVENT_WAIT_MOVE_TUTORIAL_HELP</c> reads as <c>Wait Move Tutorial
    /// Help</c>. An event without the prefix is split and cased the same way.
    /// </summary>
    public static string EventName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // The prefix test ignores case, so "aievent_x" is stripped too; its eight characters are
        // cut by count. Empty segments from doubled or trailing underscores are dropped, so w[0]
        // always exists.
        var stripped = name.StartsWith("AIEVENT_", StringComparison.OrdinalIgnoreCase) ? name[8..] : name;
        return string.Join(' ', stripped.Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant()));
    }

    /// <summary>
    /// What one event box is, for one routine. The <paramref name="scope"/>
    /// matters: the event statement a scope starts from reads as that event,
    /// anywhere else as the statement it is.
    /// </summary>
    public static EventNodeView Describe(EventGraph graph, EventScope scope, GraphNodeKey key)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(scope);

        // A key not in the graph throws here; any node that is neither a statement nor a value
        // gets a bare box titled with its key.
        return graph.Nodes[key] switch
        {
            EventStatementNode node => Statement(graph, scope, node),
            EventValueNode node => Value(graph, node),
            _ => new EventNodeView(key, key.Value, string.Empty, false, true, Array.Empty<EventPinView>(), Array.Empty<EventPinView>(), string.Empty),
        };
    }

    /// <summary>How tall a box is, so a column of them below it starts clear.</summary>
    public static double HeightOf(EventNodeView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        // A box is 52 high plus 24 per row, with at least one row: two inputs and three outputs
        // give 52 + 3 × 24 = 124.
        return 52 + Math.Max(1, Math.Max(view.Inputs.Count, view.Outputs.Count)) * 24;
    }

    /// <summary>
    /// Writes each scope's boxes onto <paramref name="layout"/>: a handler's
    /// statements run left to right down one lane, and the boxes that produce a
    /// statement's input — and the input that produces those — are drawn under
    /// the wire into them. Positions already in the layout are left alone, so
    /// a diagram someone moved stays where they put it.
    /// </summary>
    /// <returns>How many keys gained a position.</returns>
    public static int Place(EventGraph graph, EventScope scope, GraphLayout layout)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(layout);

        // A scope whose every member already has a position is left untouched and reports zero.
        if (scope.Members.All(k => layout.Positions.ContainsKey(k)))
            return 0;

        // Only values in this scope are fanned under a box, so a value from another lane never
        // draws here.
        var valuesInto = graph.Links
            .Where(l => graph.Nodes.TryGetValue(l.From.Node, out var n) && n is EventValueNode && scope.Members.Contains(l.From.Node))
            .ToLookup(l => l.To.Node, l => l.From.Node);
        // Successors are looked up by the exact source pin, so "true", "false" and "next" each
        // lead their own chain.
        var next = graph.Links.ToLookup(l => l.From, l => l.To.Node);

        int count = 0;
        void Put(GraphNodeKey key, double x, double y)
        {
            // TryAdd keeps any position already stored, so a box the user moved, or one reached
            // twice, keeps its first position and is counted once.
            if (layout.Positions.TryAdd(key, new GraphPoint(x, y))) count++;
        }

        // The values feeding a box, stacked down the column to its left, each
        // clear of the one above it and of whatever feeds that one.
        double Fan(GraphNodeKey into, double right, double top)
        {
            foreach (var value in valuesInto[into])
            {
                double x = right - ValueWidth;
                Put(value, x, top);
                // Each value takes its own height, and the values feeding it fan from its left at
                // the same top; the next sibling starts 20 below whichever ends lower.
                double below = top + HeightOf(Describe(graph, scope, value));
                double used = Math.Max(below, Fan(value, x, top));
                top = used + 20;
            }
            return top;
        }

        // Counts the columns the deepest chain of feeding values needs: a box fed by a value that
        // is itself fed by one is two columns deep, so it sits 2 × 250 = 500 right of x.
        int FanWidth(GraphNodeKey into) =>
            valuesInto[into].Select(v => 1 + FanWidth(v)).DefaultIfEmpty().Max();

        (double Right, double Bottom) Walk(GraphPinRef from, double x, double y)
        {
            double right = x, bottom = y;
            foreach (var to in next[from])
            {
                if (!scope.Members.Contains(to))
                {
                    // Another handler's event test is passed through: its
                    // otherwise and next edges carry the trace on.
                    if (graph.Nodes[to] is not EventStatementNode { Event: not null })
                        continue;
                    // The false edge is walked first at x, then the next edge starts past it, so
                    // the two chains beyond a foreign test do not overlap.
                    var (otherwiseRight, otherwiseBottom) = Walk(new GraphPinRef(to, "false"), x, y);
                    var (thenRight, thenBottom) = Walk(new GraphPinRef(to, "next"), Math.Max(x, otherwiseRight + StatementGap), y);
                    right = Math.Max(right, Math.Max(otherwiseRight, thenRight));
                    bottom = Math.Max(bottom, Math.Max(otherwiseBottom, thenBottom));
                    continue;
                }

                var view = Describe(graph, scope, to);
                // The statement is pushed right by its fan width so its feeding values fit in the
                // columns to its left without crossing earlier boxes.
                double col = x + FanWidth(to) * ValueWidth;
                Put(to, col, y);
                double height = y + HeightOf(view);
                // Values feeding the statement hang below it, a lane gap under its bottom, and end
                // at the returned top.
                double fanned = Fan(to, col, height + LaneGap);
                // Every statement box is taken as 220 wide for spacing.
                var (walkRight, walkBottom) = (col + 220, Math.Max(height, fanned));
                if (graph.Nodes[to] is EventStatementNode { Kind: EventStatementKind.Branch or EventStatementKind.Loop, Event: null })
                {
                    // A branch or loop with no event of its own: its true edge
                    // runs on to the right, its false edge below that, and its
                    // next edge after both.
                    var (taken, takenBottom) = Walk(new GraphPinRef(to, "true"), col + 220 + StatementGap, y);
                    // The false chain starts under the lower of the true chain and the box with
                    // its values, so the two never overlap.
                    var (icon, iconBottom) = Walk(new GraphPinRef(to, "false"), col + 220 + StatementGap, Math.Max(takenBottom, walkBottom) + LaneGap);
                    walkRight = Math.Max(taken, icon);
                    walkBottom = Math.Max(Math.Max(takenBottom, iconBottom), walkBottom);
                }
                // The next chain resumes on the statement's own row, to the right of everything
                // the branch or loop drew.
                var (nextRight, nextBottom) = Walk(new GraphPinRef(to, "next"), walkRight + StatementGap, y);
                right = Math.Max(walkRight, nextRight);
                bottom = Math.Max(Math.Max(bottom, walkBottom), nextBottom);
            }
            return (right, bottom);
        }

        // The scope's entry sits at the left; its chain starts a column to the
        // right of it.
        Put(scope.Entry, 0, 0);
        // The entry's height is the floor for the leftover column when nothing else in the scope
        // is placed.
        double entryBottom = HeightOf(Describe(graph, scope, scope.Entry));
        // Script Start runs on through "next"; an event's test through "true".
        string answered = scope.Entry == EventGraph.StartKey ? "next" : "true";
        // The chain starts at x = 310, a column right of the entry at 0.
        Walk(new GraphPinRef(scope.Entry, answered), 310, 0);

        // Every node is placed, reached or not: one the declared waits name but
        // no statement runs is still on screen, and an unplaced node is one the
        // canvas never draws.
        double y = scope.Members.Where(layout.Positions.ContainsKey).Select(BottomOf).DefaultIfEmpty(entryBottom).Max() + LaneGap;
        // ToList snapshots the keys first, since Put adds to the same dictionary the filter reads.
        foreach (var key in scope.Members.Where(k => !layout.Positions.ContainsKey(k)).ToList())
        {
            Put(key, 0, y);
            y += HeightOf(Describe(graph, scope, key)) + LaneGap;
        }
        return count;

        // Where a placed box ends.
        double BottomOf(GraphNodeKey k) => layout.Positions[k].Y + HeightOf(Describe(graph, scope, k));
    }

    private static EventNodeView Statement(EventGraph graph, EventScope scope, EventStatementNode node)
    {
        EventPinView ExecIn() => new("in", string.Empty, ScriptType.Exec, true, null);
        EventPinView ExecOut(string id, string label) => new(id, label, ScriptType.Exec, true, null);

        if (node.Kind == EventStatementKind.Start)
            return new EventNodeView(node.Key, "Script Start",
                "Runs once, before any event", true, false,
                Array.Empty<EventPinView>(), new[] { ExecOut("next", string.Empty) },
                "Where the script begins.");

        // An event statement reads as "On ..." only as the entry of its own scope; met in another
        // scope it falls through and is described by its kind.
        if (node.Event is { } anEvent && scope.Entry == node.Key)
            return new EventNodeView(node.Key, "On " + EventName(anEvent), anEvent, true, false,
                Array.Empty<EventPinView>(), new[] { ExecOut("true", string.Empty) },
                "Runs when the soldier's current event is " + anEvent + ".");

        if (node.Kind == EventStatementKind.Call)
        {
            var (title, category) = ExpressionNodeText.Humanise(node.Text);
            var inputs = new List<EventPinView> { ExecIn() };
            inputs.AddRange(Arguments(graph, node.Key, node.ArgumentCount, node.Native));
            // The category line joins the humanised category with the native's own, or "Native"
            // when the native has none; with no humanised category it is just "Native".
            return new EventNodeView(node.Key, title, category.Length > 0 ? category + " · " + (node.Native?.Category is { Length: > 0 } c ? ExpressionNodeText.Category(c) : "Native") : "Native",
                false, false, inputs,
                new[] { ExecOut("next", string.Empty) },
                node.Native?.Doc ?? "Calls " + node.Text + ".");
        }

        return node.Kind switch
        {
            EventStatementKind.Branch => new EventNodeView(node.Key, "Branch", node.HasElse ? "if · else" : "if", false, false,
                new[] { ExecIn(), Input(graph, node.Key, "condition", "Condition", ScriptType.Bool) },
                new[] { ExecOut("true", "True"), ExecOut("false", "False"), ExecOut("next", "Then") },
                "Takes True when the condition holds, else False; then carries on."),
            EventStatementKind.Loop => new EventNodeView(node.Key, "While", "Loop", false, false,
                new[] { ExecIn(), Input(graph, node.Key, "condition", "Condition", ScriptType.Bool) },
                new[] { ExecOut("true", "Loop Body"), ExecOut("next", "Completed") },
                "Runs the body while the condition holds, then carries on."),
            _ => new EventNodeView(node.Key, "Do", "Statement", false, false,
                new[] { ExecIn(), Input(graph, node.Key, "0", "Value", ScriptType.Any) },
                new[] { ExecOut("next", string.Empty) },
                "Works out its value for what that does, such as setting a variable."),
        };
    }

    private static EventNodeView Value(EventGraph graph, EventValueNode node)
    {
        EventPinView Out(ScriptType type) => new("out", "Result", type, false, null);
        switch (node.Kind)
        {
            case EventValueKind.Call:
                {
                    var (title, category) = ExpressionNodeText.Humanise(node.Text);
                    return new EventNodeView(node.Key, title,
                        category.Length > 0 ? category + " · Pure" : "Pure", false, true,
                        Arguments(graph, node.Key, node.InputCount, node.Native),
                        new[] { Out(node.Native?.Returns ?? ScriptType.Any) },
                        node.Native?.Doc ?? "Calls " + node.Text + " for its value.");
                }
            case EventValueKind.Unary:
                // Any unary operator not listed reads as unary plus.
                var (t1, s1) = node.Unary switch
                {
                    QscUnaryOperator.LogicalNot => ("NOT", "!"),
                    QscUnaryOperator.Minus => ("Negate", "-"),
                    QscUnaryOperator.BitwiseNot => ("Bitwise NOT", "~"),
                    _ => ("Plus", "+"),
                };
                return new EventNodeView(node.Key, t1, s1 + " value", false, true,
                    new[] { Input(graph, node.Key, "0", "Value", ScriptType.Any) },
                    new[] { Out(node.Unary == QscUnaryOperator.LogicalNot ? ScriptType.Bool : ScriptType.Any) },
                    t1 + " of the value.");
            case EventValueKind.Binary:
                var (t2, s2, rel) = Binary(node.Binary);
                return new EventNodeView(node.Key, t2, "A " + s2 + " B", false, true,
                    new[] { Input(graph, node.Key, "0", "A", ScriptType.Any), Input(graph, node.Key, "1", "B", ScriptType.Any) },
                    new[] { Out(rel ? ScriptType.Bool : ScriptType.Any) },
                    "A " + s2 + " B.");
            case EventValueKind.Assignment:
                return new EventNodeView(node.Key, "Set", "target = value", false, true,
                    new[] { Input(graph, node.Key, "0", "Target", ScriptType.Any), Input(graph, node.Key, "1", "Value", ScriptType.Any) },
                    new[] { Out(ScriptType.Any) },
                    "Writes the value into the target.");
            // Inlined kinds reach here only when described directly; any other kind with no
            // literal text falls back to its key.
            default:
                // A literal drawn on a box of its own shows its own text.
                return new EventNodeView(node.Key, Literal(node) ?? node.Key.Value, "Value", false, true,
                    Array.Empty<EventPinView>(), new[] { Out(ScriptType.Any) }, "A value.");
        }
    }

    /// <summary>
    /// One input pin per argument the call takes, named and typed from the
    /// native's signature where it has one.
    /// </summary>
    private static List<EventPinView> Arguments(EventGraph graph, GraphNodeKey key, int count, NativeSignature? native)
    {
        var inputs = new List<EventPinView>();
        for (int i = 0; i < count; i++)
        {
            // Arguments past the native's parameter list, or with no native, are untyped and named
            // by their one-based position, such as "Argument 3".
            NativeParameter? p = native is not null && i < native.Parameters.Count ? native.Parameters[i] : null;
            string id = i.ToString(CultureInfo.InvariantCulture);
            inputs.Add(Input(graph, key, id, p?.Name is { Length: > 0 } named ? named : $"Argument {i + 1}", p?.Type ?? ScriptType.Any));
        }
        return inputs;
    }

    private static EventPinView Input(EventGraph graph, GraphNodeKey key, string pin, string label, ScriptType type)
    {
        // Only the first link into a pin is read; an inlined source shows its literal on the pin,
        // any other shows nothing.
        var link = graph.Links.FirstOrDefault(l => l.To.Node == key && l.To.Pin == pin);
        return new EventPinView(pin, label, type, false,
            link is not null && graph.Nodes.TryGetValue(link.From.Node, out var source) && IsInlined(source)
                ? Literal((EventValueNode)source) : null);
    }

    private static string? Literal(EventValueNode node) => node.Kind switch
    {
        EventValueKind.Integer => node.Integer.ToString(CultureInfo.InvariantCulture),
        EventValueKind.Real => node.Real.ToString("0.###", CultureInfo.InvariantCulture),
        EventValueKind.Text => "\"" + node.Text + "\"",
        EventValueKind.Symbol => node.Text,
        _ => null,
    };

    /// <summary>
    /// Any operator not listed reads as Greater or Equal; the relational flag makes the output pin
    /// a Bool.
    /// </summary>
    private static (string Title, string Symbol, bool Relational) Binary(QscBinaryOperator op) => op switch
    {
        QscBinaryOperator.Add => ("Add", "+", false),
        QscBinaryOperator.Subtract => ("Subtract", "-", false),
        QscBinaryOperator.Multiply => ("Multiply", "*", false),
        QscBinaryOperator.Divide => ("Divide", "/", false),
        QscBinaryOperator.ShiftLeft => ("Shift Left", "<<", false),
        QscBinaryOperator.ShiftRight => ("Shift Right", ">>", false),
        QscBinaryOperator.BitwiseAnd => ("Bitwise AND", "&", false),
        QscBinaryOperator.BitwiseOr => ("Bitwise OR", "|", false),
        QscBinaryOperator.BitwiseXor => ("Bitwise XOR", "^", false),
        QscBinaryOperator.LogicalAnd => ("AND", "&&", true),
        QscBinaryOperator.LogicalOr => ("OR", "||", true),
        QscBinaryOperator.Equal => ("Equal", "==", true),
        QscBinaryOperator.NotEqual => ("Not Equal", "!=", true),
        QscBinaryOperator.Less => ("Less", "<", true),
        QscBinaryOperator.LessOrEqual => ("Less or Equal", "<=", true),
        QscBinaryOperator.Greater => ("Greater", ">", true),
        _ => ("Greater or Equal", ">=", true),
    };
}
