using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using FentaTec.Editor.Core.Missions;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Editor.Core.Graphs;

/// <summary>
///     The graph of a mission: a node for each of its tasks, a node for each part of the
///     expressions their inputs hold, and the links between them.
/// </summary>
public sealed class MissionGraph
{
    /// <summary>
    ///     The output pin a task is referenced by when another task takes it as a handle.
    /// </summary>
    public const string Self = "self";

    /// <summary>
    /// Keyed by "t{id}" for a unique task id, "p{path}" otherwise, and by expression keys; a later
    /// write with the same key replaces the earlier node.
    /// </summary>
    private readonly Dictionary<GraphNodeKey, GraphNode> _nodes = [];
    /// <summary>
    /// A weak table keyed by the task object itself, so a lookup finds a node only for the very
    /// instance the graph was built from, not for an equal copy.
    /// </summary>
    private readonly ConditionalWeakTable<MissionTask, TaskGraphNode> _byTask = new();
    private readonly List<GraphLink> _links = [];
    private readonly Dictionary<(GraphNodeKey Node, string Pin), GraphPinRef> _roots = [];
    /// <summary>
    /// Built lazily by SourceOf and cleared by Relink, so it never outlives a change to the links.
    /// </summary>
    private Dictionary<GraphPinRef, GraphPinRef>? _sources;

    private MissionGraph()
    {
    }

    /// <summary>Every node, the mission's own tasks and every expression under them.</summary>
    public IReadOnlyDictionary<GraphNodeKey, GraphNode> Nodes => _nodes;

    /// <summary>Every link, across every task.</summary>
    public IReadOnlyList<GraphLink> Links => _links;

    /// <summary>The expression each linkable pin reads.</summary>
    public IReadOnlyDictionary<(GraphNodeKey Node, string Pin), GraphPinRef> ExpressionRoots => _roots;

    /// <summary>The mission's own tasks.</summary>
    public IEnumerable<TaskGraphNode> TaskNodes => _nodes.Values.OfType<TaskGraphNode>();

    /// <summary>
    ///     Builds the graph of <paramref name="document" />.
    /// </summary>
    public static MissionGraph Build(MissionDocument document, TaskCatalogue catalogue, ScriptVocabulary vocabulary, LevelExpressionDialect dialect)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(vocabulary);

        MissionGraph graph = new();
        Dictionary<int, TaskGraphNode> byId = [];
        // Ids seen on more than one task; none of them can key a node or be trusted to name one
        // producer, so those tasks fall back to their path.
        HashSet<int> repeated = document.EnumerateTasks()
            .Where(t => t.Id >= 0)
            .GroupBy(t => t.Id)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();

        int index = 0;
        foreach (MissionTask root in document.RootTasks)
        {
            // The root's position is the first segment of the path, e.g. the third root's second
            // child is "p2.1".
            graph.AddTasks(root, index.ToString(CultureInfo.InvariantCulture), frame: null, catalogue, repeated, byId);

            index++;
        }

        // Expressions that name a task by id resolve through byId, which must already hold every
        // task; hence all tasks are added before any are wired.
        ExpressionGraphReader reader = new(vocabulary, dialect, id => byId.GetValueOrDefault(id));

        // Snapshot the task nodes: `Wire` adds expression nodes to the collection being enumerated.
        foreach (TaskGraphNode task in graph.TaskNodes.ToList())
        {
            graph.Wire(task, reader, byId);
        }

        graph.MarkShown();

        return graph;
    }

    private void AddTasks(MissionTask task, string path, GraphNodeKey? frame, TaskCatalogue catalogue, HashSet<int> repeated, Dictionary<int, TaskGraphNode> byId, bool generated = false)
    {
        // A unique id keys the node. A missing or shared one falls back to the task's path,
        // which spans its parent and the order it sits in, so it cannot collide.
        GraphNodeKey key = task.Id >= 0 && !repeated.Contains(task.Id)
            ? new($"t{task.Id}")
            : new($"p{path}");

        // A type the catalogue lacks still gets a node, with no pins, and counts as a container
        // only if it has children.
        TaskNodeDefinition definition = catalogue.TryGet(task.TypeName, out TaskNodeDefinition? found)
            ? found
            : new(task.TypeName, [], []) { IsContainer = task.Children.Count > 0 };

        // A blueprint's container, and everything under it, is generated.
        generated |= task.TypeName == "Container" && task.Label == "Blueprint";

        TaskGraphNode node = new(key, task, definition)
        {
            Frame = frame,
            IsGenerated = generated,
            LatchCondition = LatchOf(task),
        };

        _nodes[key] = node;
        // AddOrUpdate rather than Add, so the same task object met twice does not throw.
        _byTask.AddOrUpdate(task, node);

        if (task.Id >= 0)
        {
            // With a shared id, the first task met in document order keeps it.
            byId.TryAdd(task.Id, node);
        }

        for (int index = 0; index < task.Children.Count; index++)
        {
            AddTasks(task.Children[index], $"{path}.{index}", key, catalogue, repeated, byId, generated);
        }
    }

    private void Wire(TaskGraphNode node, ExpressionGraphReader reader, Dictionary<int, TaskGraphNode> byId)
    {
        foreach (TaskPin pin in node.Definition.Inputs.Where(p => p.IsLinkable))
        {
            MissionParameter? parameter = node.Task.FindParameter(pin.Name);

            if (parameter is null)
            {
                continue;
            }

            // Only a pin that plays an expression role and holds exactly one string literal is
            // read as an expression; any other shape leaves the pin unlinked.
            if (pin.Role is { } role && TaskPinRoles.IsExpression(role) &&
                parameter.Arguments is [QscStringLiteral { Value: { } text }])
            {
                ExpressionReadResult result = reader.Read(text, node, pin.Name);

                foreach (ExpressionGraphNode expression in result.Nodes)
                {
                    // An expression sits in the frame its task sits in.
                    expression.Frame = node.Frame;
                    _nodes[expression.Key] = expression;
                }

                _links.AddRange(result.Links);

                if (result.Root is { } root)
                {
                    // A later read for the same pin replaces the root rather than adding a second
                    // one.
                    _roots[(node.Key, pin.Name)] = root;
                    _links.Add(new(root, new(node.Key, pin.Name)));
                }

                continue;
            }

            if (pin.Type.Kind == ScriptTypeKind.TaskRef && parameter.TryGetNumbers(out double[]? ids))
            {
                // Handles are stored as numbers; zero and negatives name no task, and a fraction
                // is truncated, so 4.9 refers to task 4.
                foreach (int id in ids.Select(v => (int)v).Where(v => v > 0))
                {
                    if (byId.TryGetValue(id, out TaskGraphNode? producer))
                    {
                        // An id with no task is skipped rather than linked to nothing.
                        _links.Add(new(new(producer.Key, Self), new(node.Key, pin.Name)));
                    }
                }
            }
        }
    }

    /// <summary>
    ///     The condition an <c>EditVariable</c> without a <c>Sub</c> latches: what follows
    ///     <c>&amp;&amp;</c> in an <c>Add</c> that first compares its own value with zero.
    /// </summary>
    private static string? LatchOf(MissionTask task)
    {
        if (task.TypeName is not "EditVariable")
        {
            return null;
        }

        if (task.FindParameter("Add") is not { Arguments: [QscStringLiteral { Value: { } add }] } || add.Length is 0)
        {
            return null;
        }

        if (task.FindParameter("Sub") is { Arguments: [QscStringLiteral { Value.Length: > 0 }] })
        {
            return null;
        }

        // For task 12 this is "EditVariable_12.nValue"; the compile step gets "EditVariable_12",
        // the same text without ".nValue".
        string scalar = string.Create(CultureInfo.InvariantCulture, $"EditVariable_{task.Id}.nValue");

        try
        {
            ScriptExpression written = ScriptExpressionParser.Parse(LevelExpression.Compile(add, scalar[..^".nValue".Length]));

            // Only `EditVariable_N.nValue = 0 && ...` latches; what follows `&&` is the condition.
            bool latchable = written is
            {
                Kind: ScriptExpressionKind.Operator,
                Operator: ScriptOperator.LogicalAnd,
                Left:
                {
                    Kind: ScriptExpressionKind.Operator,
                    Operator: ScriptOperator.Equal,
                    Left.Text: { } named,
                    Right: { Kind: ScriptExpressionKind.Number, Number: 0 },
                },
            } && named == scalar;

            // The condition is cut from the raw text after the first "&&", so its own spelling is
            // kept, e.g. "EditVariable_3.nValue = 0 && A" gives "A".
            int chain = add.IndexOf("&&", StringComparison.Ordinal);

            return latchable && chain >= 0 ? add[(chain + 2)..].Trim() : null;
        }
        catch (ScriptExpressionException)
        {
            // Text that does not parse has no latch rather than stopping the whole graph from
            // building.
            return null;
        }
    }

    private void MarkShown()
    {
        // A task shows when a link reaches it, unless a blueprint generated it.
        HashSet<GraphNodeKey> carrying = _links.SelectMany(l => new[] { l.From.Node, l.To.Node }).ToHashSet();

        foreach (TaskGraphNode node in TaskNodes)
        {
            node.IsShown = carrying.Contains(node.Key) && !node.IsGenerated;
        }

        // Every frame around a shown task shows too.
        foreach (TaskGraphNode node in TaskNodes.Where(n => n.IsShown).ToList())
        {
            // Walks up the frames until a key is null; a key that is missing from _nodes throws
            // here.
            for (GraphNodeKey? key = node.Frame; key is not null && _nodes[key.Value] is TaskGraphNode parent; key = parent.Frame)
            {
                parent.IsShown = true;
            }
        }
    }

    public GraphPinRef? SourceOf(GraphPinRef input)
    {
        // If an input somehow has several links, the first one added is taken as its source.
        _sources ??= _links.GroupBy(l => l.To).ToDictionary(g => g.Key, g => g.First().From);

        return _sources.TryGetValue(input, out GraphPinRef source) ? source : null;
    }

    /// <summary>
    ///     Rewires one input: drops the link it has and makes <paramref name="source" />, if any, feed it.
    /// </summary>
    /// <remarks>
    ///     An input has one source, so the link it had is dropped rather than left beside the new one.
    ///     A task's input also takes the new source as the expression it reads.
    /// </remarks>
    public void Relink(GraphPinRef input, GraphPinRef? source)
    {
        // Every link into the input goes, even when no new source is given, so passing null leaves
        // it unfed.
        _links.RemoveAll(l => l.To == input);

        if (source is { } from)
        {
            _links.Add(new(from, input));
        }

        // Only task inputs have roots; an expression node's input is fed through links alone.
        if (_nodes[input.Node] is TaskGraphNode)
        {
            if (source is { } value)
            {
                _roots[(input.Node, input.Pin)] = value;
            }
            else
            {
                _roots.Remove((input.Node, input.Pin));
            }
        }

        // The link list changed, so the cached sources must be rebuilt on the next lookup.
        _sources = null;
    }

    /// <summary>
    ///     Adds <paramref name="text" /> as a raw expression node under <paramref name="owner" />, and
    ///     returns its output. Nothing is linked to it.
    /// </summary>
    /// <remarks>
    ///     The node is keyed under the pin it is for; feeding the pin from it is <see cref="Relink" />'s.
    /// </remarks>
    public GraphPinRef AddSnippet(string text, (GraphNodeKey Node, string Pin) owner)
    {
        ArgumentNullException.ThrowIfNull(text);

        // One snippet per pin: adding another for the same pin replaces the first node under this
        // key.
        GraphNodeKey key = new($"{owner.Node.Value}/{owner.Pin}/snippet");

        _nodes[key] = new ExpressionGraphNode(key, ExpressionNodeKind.Raw, text, ScriptType.Any, [])
        {
            Owner = owner,
        };

        return new(key, "out");
    }

    /// <summary>The graph node a mission task is rendered as.</summary>
    public bool TryGetNode(MissionTask task, [NotNullWhen(true)] out TaskGraphNode? node) => _byTask.TryGetValue(task, out node);
}
