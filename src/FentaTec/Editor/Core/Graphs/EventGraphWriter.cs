using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Qsc;

namespace FentaTec.Editor.Core.Graphs;

/// <summary>Turns an <see cref="EventGraph"/> back into a QSC script: exec wires become the statement list down each chain.</summary>
public static class EventGraphWriter
{
    /// <summary>
    /// Writes the graph. Pure: the graph is not mutated.
    /// <para>Statements stay in place; formatting is <see cref="QscScriptWriter"/>'s call.</para>
    /// </summary>
    public static QscScript Write(EventGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);

        Dictionary<GraphPinRef, List<GraphNodeKey>> exec = [];
        Dictionary<GraphPinRef, GraphNodeKey> values = [];
        Dictionary<GraphNodeKey, int> execInCounts = [];
        foreach (GraphLink link in graph.Links)
        {
            // Only the "in" pin carries execution; every other target pin is a data input, so a
            // later wire into the same data pin replaces an earlier one.
            if (link.To.Pin == "in")
            {
                if (!exec.TryGetValue(link.From, out List<GraphNodeKey>? next))
                {
                    exec[link.From] = next = [];
                }
                next.Add(link.To.Node);
                // Counts incoming exec wires per node, so a node reached from two chains can be
                // reported before anything is written.
                execInCounts[link.To.Node] = execInCounts.GetValueOrDefault(link.To.Node) + 1;
            }
            else
            {
                // An output wired into a data pin.
                values[link.To] = link.From.Node;
            }
        }

        // One event, one chain in: wiring two exec wires into a node would silently drop one at write time.
        KeyValuePair<GraphNodeKey, int> joined = execInCounts.FirstOrDefault(e => e.Value > 1);
        // FirstOrDefault yields a default pair when no node is joined; a null key value marks that
        // case, so only a real key throws.
        if (joined.Key.Value != null)
        {
            throw new EventGraphWriteException($"{graph.Nodes[joined.Key].Title} is reached by more than one exec wire.");
        }

        Writer writer = new(graph, exec, values);
        // Writing always begins at the start node's "next" pin; nodes not reachable from it are
        // left out of the script.
        List<QscStatement> statements = writer.List(new GraphPinRef(EventGraph.StartKey, "next"));
        QscScript source = graph.Header;
        // Only the statements are rebuilt; version, stack size, locals and file info are carried
        // over from the graph's header.
        return new QscScript([.. statements], source.Version)
        {
            RequestedStackSizeBytes = source.RequestedStackSizeBytes,
            RequestedMaxLocals = source.RequestedMaxLocals,
            FileInfo = source.FileInfo,
        };
    }

    /// <summary>One graph's write, kept together rather than threaded through every step.</summary>
    private sealed class Writer
    {
        private readonly EventGraph graph;
        private readonly Dictionary<GraphPinRef, List<GraphNodeKey>> exec;
        private readonly Dictionary<GraphPinRef, GraphNodeKey> values;
        // Value nodes currently being written, so a data chain that loops back is caught.
        private readonly HashSet<GraphNodeKey> valuePath = [];

        public Writer(EventGraph graph, Dictionary<GraphPinRef, List<GraphNodeKey>> exec, Dictionary<GraphPinRef, GraphNodeKey> values)
        {
            this.graph = graph;
            this.exec = exec;
            this.values = values;
        }

        /// <summary>
        /// The statements wired after <paramref name="from"/>, in order, branches and loops recursed into their pins.
        /// Chains that loop back into themselves or fan a pin out to more than one statement are rejected.
        /// </summary>
        public List<QscStatement> List(GraphPinRef from)
        {
            List<QscStatement> statements = [];
            HashSet<GraphNodeKey> seen = [];
            // The walk ends at the first pin with no exec wire out; each step follows the single
            // successor's "next" pin.
            for (GraphPinRef at = from; exec.TryGetValue(at, out List<GraphNodeKey>? next); at = new GraphPinRef(next![0], "next"))
            {
                // Checked before next[0] is taken, so fan-out is reported instead of one wire
                // being picked silently.
                if (next!.Count > 1)
                {
                    throw new EventGraphWriteException($"{graph.Nodes[at.Node].Title} has more than one wire out of {at.Pin}.");
                }

                GraphNodeKey node = next[0];
                // The seen set belongs to this one List call, so only a cycle inside this chain is
                // caught; branch and loop bodies get their own set through recursion.
                if (!seen.Add(node))
                {
                    throw new EventGraphWriteException($"{graph.Nodes[node].Title} loops back into its own chain.");
                }

                // The cast assumes every node on an exec chain is a statement node.
                statements.Add(Statement((EventStatementNode)graph.Nodes[node]));
            }
            return statements;
        }

        private QscStatement Statement(EventStatementNode node)
        {
            switch (node.Kind)
            {
                case EventStatementKind.Call:
                    string name = node.Text;
                    List<QscExpression> arguments = new();
                    // Arguments are read from pins "0", "1", ... in order, so argument order
                    // matches pin number.
                    arguments.AddRange(Enumerable.Range(0, node.ArgumentCount).Select(delegate(int i)
                    {
                        return Input(node.Key, Pin(i));
                    }));
                    return new QscExpressionStatement(new QscCall(name, arguments));

                case EventStatementKind.Expression:
                    return new QscExpressionStatement(Input(node.Key, "0"));

                case EventStatementKind.Branch:
                    return new QscIf(Input(node.Key, "condition"),
                        List(new GraphPinRef(node.Key, "true")),
                        node.HasElse ? List(new GraphPinRef(node.Key, "false")) : null);

                case EventStatementKind.Loop:
                    // A loop body hangs off the "true" pin, as in a branch.
                    return new QscWhile(Input(node.Key, "condition"),
                        List(new GraphPinRef(node.Key, "true")));

                default:
                    throw new EventGraphWriteException($"{node.Title} cannot stand inside a script.");
            }
        }

        private QscExpression Input(GraphNodeKey node, string pin)
        {
            // Every input a node needs must be wired; an empty pin is an error, not a default
            // value.
            if (!values.TryGetValue(new GraphPinRef(node, pin), out GraphNodeKey value))
            {
                throw new EventGraphWriteException($"{graph.Nodes[node].Title} has nothing wired into {pin}.");
            }
            // Value nodes are recursed through their own inputs, so a data chain that loops back
            // into itself is rejected before it recurses again.
            if (!valuePath.Add(value))
            {
                throw new EventGraphWriteException($"{graph.Nodes[value].Title} loops back into its own inputs.");
            }
            try
            {
                return Value((EventValueNode)graph.Nodes[value]);
            }
            finally
            {
                valuePath.Remove(value);
            }
        }

        private QscExpression Value(EventValueNode node)
        {
            switch (node.Kind)
            {
                case EventValueKind.Integer:
                    return new QscIntLiteral(node.Integer);
                case EventValueKind.Real:
                    return new QscRealLiteral(node.Real);
                case EventValueKind.Text:
                    return new QscStringLiteral(node.Text);
                case EventValueKind.Symbol:
                    return new QscSymbol(node.Text);
                case EventValueKind.Call:
                    string name = node.Text;
                    List<QscExpression> arguments = new();
                    arguments.AddRange(Enumerable.Range(0, node.InputCount).Select(delegate(int i)
                    {
                        return Input(node.Key, Pin(i));
                    }));
                    return new QscCall(name, arguments);

                case EventValueKind.Unary:
                    return new QscUnary(node.Unary, Input(node.Key, "0"));

                case EventValueKind.Binary:
                    return new QscBinary(node.Binary, Input(node.Key, "0"), Input(node.Key, "1"));

                case EventValueKind.Assignment:
                    return new QscAssignment(Input(node.Key, "0"), Input(node.Key, "1"));

                default:
                    throw new EventGraphWriteException($"Unknown value {node.Kind}.");
            }
        }

        private static string Pin(int index)
        {
            // Invariant culture keeps pin names as plain digits such as "10", matching the names
            // written when the graph was built.
            return index.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
