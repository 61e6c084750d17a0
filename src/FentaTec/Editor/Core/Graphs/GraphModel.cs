namespace FentaTec.Editor.Core.Graphs;

using FentaTec.Editor.Core.Missions;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Vocabulary;

/// <summary>The key that identifies a node in a graph.</summary>
public readonly record struct GraphNodeKey(string Value)
{
    public override string ToString() => Value;
}

/// <summary>
/// An endpoint on a node: a node key plus a pin.
/// </summary>
public readonly record struct GraphPinRef(GraphNodeKey Node, string Pin);

/// <summary>
/// A connection: from an output pin to an input pin.
/// </summary>
public sealed record GraphLink(GraphPinRef From, GraphPinRef To);

/// <summary>A single node of an IGI graph.</summary>
public abstract class GraphNode(GraphNodeKey key)
{
    /// <summary>The flow output pin.</summary>
    public const string Output = "out";

    public GraphNodeKey Key { get; } = key;

    public abstract string Title { get; }

    /// <summary>The node's container, if any.</summary>
    public GraphNodeKey? Frame { get; set; }
}

/// <summary>
/// A TASK node: a <c>MissionTask</c> from the document, with its node definition.
/// </summary>
public sealed class TaskGraphNode(GraphNodeKey key, MissionTask task, TaskNodeDefinition definition) : GraphNode(key)
{
    public MissionTask Task { get; } = task;

    public TaskNodeDefinition Definition { get; } = definition;

    public bool IsShown { get; set; }

    public string? LatchCondition { get; init; }

    /// <summary>True for a node the program generated rather than one the author wrote.</summary>
    public bool IsGenerated { get; init; }

    /// <summary>
    /// An empty label falls back to the task's own ToString.
    /// </summary>
    public override string Title => Task.Label.Length > 0
        ? $"{Task.TypeName} '{Task.Label}'"
        : Task.ToString();
}

/// <summary>
/// An expression node: one expression from a predicate — a native call with operands, or a literal.
/// </summary>
public sealed class ExpressionGraphNode(
    GraphNodeKey key,
    ExpressionNodeKind kind,
    string text,
    ScriptType output,
    IReadOnlyList<NativeParameter> inputs) : GraphNode(key)
{
    public ExpressionNodeKind Kind { get; } = kind;

    /// <summary>Display name: the call's path (<c>"Math.Abs"</c>), or a literal's spelling (<c>"1.5"</c>).</summary>
    public string Text { get; } = text;

    /// <summary>The type this node produces — what a consumer reads it as.</summary>
    public ScriptType OutputType { get; } = output;

    /// <summary>The input pins, in order.</summary>
    public IReadOnlyList<NativeParameter> Inputs { get; } = inputs;

    /// <summary>For a relational comparison: which operator.</summary>
    public ScriptOperator Operator { get; init; }

    /// <summary>The resolved native call for a call node, or <see langword="null"/> for anything else.</summary>
    public NativeSignature? Native { get; init; }

    /// <summary>For a literal — its parsed number.</summary>
    public double Number { get; init; }

    public bool IsBare { get; init; }

    /// <summary>The node that owns this one, and the pin on it that draws it.</summary>
    public (GraphNodeKey Task, string Pin) Owner { get; init; }

    /// <summary>
    /// A Raw node has no usable text, so it gets a fixed title instead.
    /// </summary>
    public override string Title => Kind switch
    {
        ExpressionNodeKind.Call => $"{Text}()",
        ExpressionNodeKind.Raw => "Unreadable expression",
        _ => Text,
    };
}

/// <summary>
/// A scope of the graph: its member nodes, the nodes it only references, inlined pins, chains and folded nodes.
/// </summary>
public sealed record GraphScope(string Key, string Title, string? Parent, GraphNodeKey? Container)
{
    /// <summary>
    /// Joins a node key and a pin name when a chain draws a pin that belongs to another node.
    /// </summary>
    private const char ChainPinSeparator = '#';

    public HashSet<GraphNodeKey> Members { get; } = [];

    public HashSet<GraphNodeKey> References { get; } = [];

    public Dictionary<GraphPinRef, (GraphNodeKey Node, string Pin)> Inline { get; } = [];

    public Dictionary<GraphNodeKey, List<GraphPinRef>> Chains { get; } = [];

    public Dictionary<GraphNodeKey, GraphNodeKey> Folded { get; } = [];

    public bool IsGated { get; init; }

    /// <summary>The node a key is drawn as: the node it is folded into, or itself.</summary>
    public GraphNodeKey DrawnAs(GraphNodeKey key) => Folded.TryGetValue(key, out GraphNodeKey drawn) ? drawn : key;

    /// <summary>The node and pin an input is drawn at; a pin on a chain is encoded with its own node.</summary>
    public (GraphNodeKey Node, string Pin) DrawnPin(GraphPinRef input)
    {
        GraphNodeKey drawn = DrawnAs(input.Node);
        // A pin is encoded only when its drawn node is a chain; otherwise the original node and
        // pin are returned unchanged, even if the node is folded.
        return Chains.ContainsKey(drawn) ? (drawn, Encode(input)) : (input.Node, input.Pin);
    }

    /// <summary>Decodes a pin drawn on a chain back to its own node and pin.</summary>
    public static GraphPinRef Resolve(string node, string pin)
    {
        ArgumentNullException.ThrowIfNull(pin);
        // LastIndexOf splits at the final '#', so a node key containing '#' still decodes, e.g.
        // "a#b#in" gives node "a#b" and pin "in"; a pin name containing '#' would not round-trip.
        int separator = pin.LastIndexOf(ChainPinSeparator);
        // A separator at index 0 or absent means the pin is not encoded, so it stays on the given
        // node; "#in" is kept whole as a pin name.
        return separator <= 0
            ? new GraphPinRef(new GraphNodeKey(node), pin)
            : new GraphPinRef(new GraphNodeKey(pin[..separator]), pin[(separator + 1)..]);
    }

    private static string Encode(GraphPinRef input) => $"{input.Node.Value}{ChainPinSeparator}{input.Pin}";

    public bool Contains(GraphNodeKey key) => Members.Contains(key) || References.Contains(key);

    /// <summary>The key a node is laid out under: a referenced node gets a key of its own in this scope.</summary>
    public GraphNodeKey LayoutKey(GraphNodeKey key) => References.Contains(key) ? new GraphNodeKey($"{Key}|{key.Value}") : key;
}
