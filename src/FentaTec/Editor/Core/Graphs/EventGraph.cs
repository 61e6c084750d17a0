using System.Collections.ObjectModel;
using System.Globalization;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Editor.Core.Graphs;

/// <summary>
/// One event of a script, as the graph the designer sees.
/// </summary>
///
/// <remarks>
///   The graph is a projection of the script AST, not a second source of it: <see cref="Read"/> is
///   the only way in, and every statement and expression of the event's source appears as exactly
///   one node.
/// </remarks>
public sealed class EventGraph
{
    /// <summary>
    ///   The runtime's query for "the event now firing". A top-level branch comparing it for
    ///   equality with a symbol is shown as the event that symbol names.
    /// </summary>
    public const string EventTypeNative = "AIFunction_GetCurrentEventType";

    /// <summary>The fixed root node every event has.</summary>
    public static GraphNodeKey StartKey { get; } = new("start");

    private readonly ScriptVocabulary? _vocabulary;
    private readonly Dictionary<GraphNodeKey, GraphNode> _nodes = new();
    private readonly List<GraphLink> _links = new();

    private EventGraph(QscScript header, ScriptVocabulary? vocabulary)
    {
        Header = header;
        _vocabulary = vocabulary;
    }

    /// <summary>The script the graph was read from.</summary>
    public QscScript Header { get; }

    /// <summary>
    ///   Every node of the projection. The mapping is keyed by <see cref="GraphNodeKey"/>; the
    ///   value's own key is redundant by design - it lets an undo step act on a node once it
    ///   has left the graph.
    /// </summary>
    public IReadOnlyDictionary<GraphNodeKey, GraphNode> Nodes => _nodes;

    public IReadOnlyList<GraphLink> Links => _links;

    /// <summary>
    ///   Project the script's statements into a graph.
    /// </summary>
    ///
    /// <remarks>
    ///   The vocabulary, when given, resolves the natives that calls name.
    /// </remarks>
    public static EventGraph Read(QscScript script, ScriptVocabulary? vocabulary = null)
    {
        ArgumentNullException.ThrowIfNull(script);

        // The flow opens on the event's own start; the body goes after it, each node keyed by
        // the path that leads to it.
        EventGraph graph = new(script, vocabulary);
        graph._nodes[StartKey] = new EventStatementNode(StartKey, EventStatementKind.Start, String.Empty);
        graph.ReadList(script.Statements, new GraphPinRef(StartKey, "next"), "s", true);

        return graph;
    }

    public void AddNode(GraphNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        // Throws if the key is already present, so a node cannot be added twice without first
        // being removed.
        _nodes.Add(node.Key, node);
    }

    /// <summary>
    ///   Take a node away together with the links that carry it, returning those - so an undo
    ///   step can put the node back with all of them.
    /// </summary>
    public IReadOnlyList<GraphLink> RemoveNode(GraphNodeKey key)
    {
        // The removed links are collected before they leave the list, so the caller gets back
        // every link that touched the node, in list order; an absent key yields an empty list and
        // changes nothing.
        GraphLink[] affected = [.. _links.Where(l => l.From.Node == key || l.To.Node == key)];
        _links.RemoveAll(l => l.From.Node == key || l.To.Node == key);
        _nodes.Remove(key);
        return affected;
    }

    public void AddLink(GraphLink link)
    {
        ArgumentNullException.ThrowIfNull(link);
        _links.Add(link);
    }

    public bool RemoveLink(GraphLink link)
    {
        return _links.Remove(link);
    }

    /// <summary>
    ///   Lay a statement list out as a chain behind <paramref name="from"/>, each node's exec
    ///   coming out of the one before.
    /// </summary>
    private void ReadList(ReadOnlyCollection<QscStatement> statements, GraphPinRef from, string path, bool top)
    {
        GraphPinRef link = from;

        for (int i = 0; i < statements.Count; i++)
        {
            // Keys come from the path of list positions, so the third statement of the then-chain
            // of top-level statement 1 is "s1.t2"; invariant formatting keeps keys the same under
            // any culture.
            GraphNodeKey key = new(FormattableString.Invariant($"{path}{i}"));
            ReadStatement(statements[i], key, top);

            // Each statement's "in" is wired from the previous statement's "next", or from the
            // opening pin for the first; an empty list adds no nodes and no links, leaving the
            // opening pin unwired.
            _links.Add(new GraphLink(link, new GraphPinRef(key, "in")));
            link = new GraphPinRef(key, "next");
        }
    }

    private EventStatementNode ReadStatement(QscStatement statement, GraphNodeKey key, bool top)
    {
        switch (statement)
        {
            case QscExpressionStatement { Expression: QscCall call }:
            {
                var node = Add(new EventStatementNode(key, EventStatementKind.Call, call.Name)
                {
                    Native = Native(call.Name),
                    ArgumentCount = call.Arguments.Count,
                });

                for (int i = 0; i < call.Arguments.Count; i++)
                    Wire(ReadValue(call.Arguments[i], $"{key.Value}/{i}"), key, i.ToString(CultureInfo.InvariantCulture));

                return node;
            }

            case QscExpressionStatement { Expression: var expression }:
            {
                // An expression other than a call, in statement position.
                var node = Add(new EventStatementNode(key, EventStatementKind.Expression, String.Empty));
                Wire(ReadValue(expression, key.Value + "/0"), key, "0");
                return node;
            }

            case QscIf branch:
            {
                var node = Add(new EventStatementNode(key, EventStatementKind.Branch, String.Empty)
                {
                    HasElse = branch.Else is not null,
                    Event = top ? EventOf(branch.Condition) : null,
                });

                Wire(ReadValue(branch.Condition, key.Value + "/c"), key, "condition");
                ReadList(branch.Then, new GraphPinRef(key, "true"), key.Value + ".t", false);
                // The else chain counts as top level only when this branch names an event, so an
                // if/else-if ladder over the event type shows each rung as its own event; any
                // other else is nested.
                ReadList(branch.Else ?? NoStatements, new GraphPinRef(key, "false"), key.Value + ".e", top && node.Event is not null);

                return node;
            }

            case QscWhile loop:
            {
                var node = Add(new EventStatementNode(key, EventStatementKind.Loop, String.Empty));

                Wire(ReadValue(loop.Condition, key.Value + "/c"), key, "condition");
                ReadList(loop.Body, new GraphPinRef(key, "true"), key.Value + ".b", false);

                return node;
            }

            default:
                // Only calls, other expressions, if and while reach the graph; any other statement
                // type aborts the whole read.
                throw new ArgumentException($"Unknown statement {statement.GetType().Name}.", nameof(statement));
        }
    }

    private GraphNodeKey ReadValue(QscExpression expression, string path)
    {
        GraphNodeKey key = new(path);

        switch (expression)
        {
            // Literals and symbols take no inputs, so they are created with no argument pins.
            case QscIntLiteral integer: Add(new EventValueNode(key, EventValueKind.Integer, 0) { Integer = integer.Value }); break;
            case QscRealLiteral real: Add(new EventValueNode(key, EventValueKind.Real, 0) { Real = real.Value }); break;
            case QscStringLiteral text: Add(new EventValueNode(key, EventValueKind.Text, 0) { Text = text.Value }); break;
            case QscSymbol symbol: Add(new EventValueNode(key, EventValueKind.Symbol, 0) { Text = symbol.Name }); break;

            case QscCall call:
            {
                Add(new EventValueNode(key, EventValueKind.Call, call.Arguments.Count)
                {
                    Text = call.Name,
                    Native = Native(call.Name),
                });

                for (int i = 0; i < call.Arguments.Count; i++)
                    Wire(ReadValue(call.Arguments[i], $"{path}.{i}"), key, i.ToString(CultureInfo.InvariantCulture));

                break;
            }

            case QscUnary unary:
            {
                Add(new EventValueNode(key, EventValueKind.Unary, 1) { Unary = unary.Operator });
                Wire(ReadValue(unary.Operand, path + ".0"), key, "0");
                break;
            }

            case QscBinary binary:
            {
                Add(new EventValueNode(key, EventValueKind.Binary, 2) { Binary = binary.Operator });
                Wire(ReadValue(binary.Left, path + ".0"), key, "0");
                Wire(ReadValue(binary.Right, path + ".1"), key, "1");
                break;
            }

            case QscAssignment assignment:
            {
                Add(new EventValueNode(key, EventValueKind.Assignment, 2));
                Wire(ReadValue(assignment.Target, path + ".0"), key, "0");
                Wire(ReadValue(assignment.Value, path + ".1"), key, "1");
                break;
            }

            default:
                throw new ArgumentException($"Unknown expression {expression.GetType().Name}.", nameof(expression));
        }

        return key;
    }

    /// <summary>
    ///   The event a branch's condition names: an equality test between the current-event query
    ///   and a symbol, in either order. Anything else yields no event.
    /// </summary>
    private static string? EventOf(QscExpression condition)
    {
        if (condition is QscBinary { Operator: QscBinaryOperator.Equal } binary)
        {
            // The query must take no arguments; a call with arguments, or a comparison with
            // anything but a bare symbol, is read as an ordinary condition with no event.
            if (binary.Left is QscCall { Name: EventTypeNative, Arguments.Count: 0 } query && binary.Right is QscSymbol typedEvent) return typedEvent.Name;
            if (binary.Left is QscSymbol typedSymbol && binary.Right is QscCall { Name: EventTypeNative, Arguments.Count: 0 }) return typedSymbol.Name;
        }

        return null;
    }

    private NativeSignature? Native(string name)
    {
        return _vocabulary is not null && _vocabulary.TryGetNative(name, out NativeSignature? signature) ? signature : null;
    }

    private T Add<T>(T node) where T : GraphNode
    {
        // Indexer assignment rather than Add, so a repeated key overwrites instead of throwing;
        // distinct paths keep keys unique during a read.
        _nodes[node.Key] = node;
        return node;
    }

    private void Wire(GraphNodeKey value, GraphNodeKey into, string pin)
    {
        _links.Add(new GraphLink(new GraphPinRef(value, "out"), new GraphPinRef(into, pin)));
    }

    /// <summary>
    /// Shared empty list, so a branch without else still gets its "false" chain read, adding
    /// nothing.
    /// </summary>
    private static readonly ReadOnlyCollection<QscStatement> NoStatements = new(new List<QscStatement>());
}
