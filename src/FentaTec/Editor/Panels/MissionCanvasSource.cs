using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FentaTec.Core.Graphics;
using FentaTec.Editor.Core.Graphs;
using FentaTec.Editor.Core.Graphs.Exec;
using FentaTec.Editor.Core.Missions;
using FentaTec.Scripting.Vocabulary;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Panels;

/// <summary>
/// A mission, or a container opened inside one, made explicit for the canvas: one node per drawable
/// task, one per used expression, and a wire per link between two of them, coloured by the pin it
/// leaves from. All of it is derived from the game's own data — this is a picture of it, not a
/// second place the mission is described.
/// </summary>
/// <remarks>
/// A reference to a task that lives elsewhere is drawn with a faded header and says where it lives.
/// </remarks>
internal sealed partial class MissionCanvasSource : INodeCanvasSource
{
    private readonly List<CanvasNode> _nodes;
    private readonly List<CanvasWire> _wires;
    private readonly List<CanvasFrame> _frames;

    /// <summary>What an action's id is prefixed with on the canvas.</summary>
    public const string ActionPrefix = "x:";

    /// <summary>The pin a hold node is wired from to the task input it drives.</summary>
    public const string DrivesPin = "drives";

    public const string ConditionPin = "condition";

    /// <summary>What an action is waiting for, in seconds.</summary>
    public const string SecondsPin = "seconds";

    /// <summary>Another action to run once this one has acted.</summary>
    public const string CallPin = "call";

    /// <summary>What a macro's argument pins are prefixed with.</summary>
    public const string ArgumentPrefix = "arg:";

    /// <summary>The pin an action is entered by.</summary>
    public const string ExecIn = "in";

    /// <summary>What action wires and pins are coloured as: the game has no type for them.</summary>
    private static readonly Bgra32 ExecInk = Bgra32.FromRgb(240, 240, 240);

    private const float FramePadding = 24;
    private const float FrameTitle = 34;

    public MissionCanvasSource(MissionGraph graph, GraphLayout layout, GraphScope scope,
        System.Func<GraphNodeKey, string?> homes, string? firstScope, ScriptVocabulary? vocabulary,
        System.Func<string, string>? text, bool allPins, EditorTheme theme,
        IReadOnlyDictionary<MissionTask, MissionIssue>? problems)
    {
        System.ArgumentNullException.ThrowIfNull(graph);
        System.ArgumentNullException.ThrowIfNull(scope);
        System.ArgumentNullException.ThrowIfNull(homes);
        Scope = scope;

        _nodes = [];
        _wires = [];
        _frames = [];
        var outputTypes = new Dictionary<string, ScriptType>(System.StringComparer.Ordinal);
        var drawn = new HashSet<GraphNodeKey>();

        // Tasks are added before expressions, and every drawn key goes into the set. That set
        // later decides which links, and which hold-node wires, are shown.
        foreach (var node in graph.TaskNodes.Where(n => scope.Contains(n.Key)))
        {
            drawn.Add(node.Key);
            _nodes.Add(TaskNode(node, Position(layout, scope.LayoutKey(node.Key)), theme, problems, outputTypes, vocabulary)
                with
                {
                    Collapsed = layout.Collapsed.Contains(node.Key),
                    // A reference carries no details of its own.
                    Details = scope.References.Contains(node.Key)
                        ? System.Array.Empty<CanvasDetail>()
                        : TaskNodeDetails.For(node, text)
                            .Select(d => new CanvasDetail(d.Label, d.Value, d.Full)).ToArray(),
                });
            // A reference is drawn with its header alpha cut to 150 so it reads as faded. The
            // subtitle names the scope it lives in, or keeps the task's own subtitle when that
            // scope is unknown.
            if (scope.References.Contains(node.Key))
            {
                var last = _nodes[^1];
                var home = homes(node.Key);
                _nodes[^1] = last with
                {
                    Subtitle = home is null ? "Reference · " + last.Subtitle : "Reference · in " + home,
                    Header = last.Header.WithAlpha(150),
                };
            }
        }
        foreach (var node in graph.Nodes.Values.OfType<ExpressionGraphNode>()
                     .Where(n => scope.Members.Contains(n.Key)))
        {
            drawn.Add(node.Key);
            // Recorded so a link leaving this expression's "out" pin can be coloured by its type
            // when wires are added.
            outputTypes[node.Key.Value + "|out"] = node.OutputType;
            var drawnNode = ExpressionNode(node, Position(layout, node.Key), theme, vocabulary);
            if (scope.Chains.TryGetValue(node.Key, out var chained))
                drawnNode = Chain(drawnNode, graph, scope, chained, theme);
            _nodes.Add(drawnNode);
        }

        // An input with something wired to it is drawn connected. What colour the wire takes
        // cannot be found out while adding wires, because an input is drawn before an
        // expression that comes later in the script has been added; so it is remembered, and an
        // input is re-drawn connected to it afterwards.
        var wiredInputs = new Dictionary<GraphPinRef, Bgra32>();
        foreach (var link in graph.Links)
        {
            // Where each end of the link is drawn, which is not where the graph stores it: an
            // expression folded into another lives on that node. A link between the two of them,
            // or one with an end on no visible node, is left off.
            var from = scope.DrawnAs(link.From.Node);
            var (toNode, toPin) = scope.DrawnPin(link.To);
            // A link is skipped when both ends are drawn as the same node, which happens when one
            // expression is folded into the other. It is also skipped when either end is outside
            // this scope's drawn set.
            if (from == toNode || !drawn.Contains(from) || !drawn.Contains(toNode))
                continue;
            // An expression folded into another is drawn inside it, so its wire is left off.
            if (scope.Folded.ContainsKey(link.From.Node))
                continue;
            // The key is built as node and pin joined by a bar, to match what the task and
            // expression builders recorded. For example, an expression's result is keyed
            // "<key>|out". An output never recorded is coloured as Any.
            var type = outputTypes.GetValueOrDefault(link.From.Node.Value + "|" + link.From.Pin, ScriptType.Any);
            _wires.Add(new CanvasWire(from.Value, link.From.Pin, toNode.Value, toPin,
                PinColour(type, theme)) { Via = ViaOf(layout, from.Value, link.From.Pin, toNode.Value, toPin) });
            wiredInputs[new GraphPinRef(toNode, toPin)] = PinColour(type, theme);
        }
        // This runs after the wire loop and before frames and actions are added, so it rewrites
        // only task and expression nodes. Action nodes and their wires come later and are never
        // filtered here.
        for (var i = 0; i < _nodes.Count; i++)
        {
            var node = _nodes[i];
            var key = new GraphNodeKey(node.Id);
            // Each input is rebuilt here because a wire's colour is known only after every
            // expression has been added. A wired pin takes the wire's colour only while its own
            // colour is the muted one for an unknown type, so a pin with a known type keeps its
            // hue.
            _nodes[i] = node with
            {
                Inputs = [.. node.Inputs.Select(p =>
                    wiredInputs.TryGetValue(new GraphPinRef(key, p.Id), out var colour)
                        ? p with { IsConnected = true, Colour = p.Colour == PinColour(ScriptType.Any, theme) ? colour : p.Colour }
                        : scope.Inline.TryGetValue(GraphScope.Resolve(node.Id, p.Id), out var inline)
                            // Typed in, then: the value the folded expression reads.
                            ? p with
                            {
                                Value = inline.Item2,
                                // 0 and 1 are a number as often as a bool, so they only toggle
                                // on a bool pin.
                                IsToggle = inline.Item2 is "TRUE" or "FALSE"
                                    || (p.Colour == PinColour(ScriptType.Bool, theme) && inline.Item2 is "0" or "1"),
                                IsOn = inline.Item2 is "TRUE" or "1",
                            }
                            : p)],
            };

            // A reference shows only the pins that are wired, into it and out of it.
            if (scope.References.Contains(key))
            {
                // The outputs of a reference that any wire leaves from. The wire list is complete
                // at this point, so this holds every wire from the node.
                var feeding = _wires.Where(w => w.FromNode == node.Id).Select(w => w.FromPin).ToHashSet();
                var reference = _nodes[i];
                _nodes[i] = reference with
                {
                    Inputs = [.. _nodes[i].Inputs.Where(p => p.IsConnected)],
                    Outputs = [.. _nodes[i].Outputs.Where(p => feeding.Contains(p.Id))],
                };
            }
            else if (!allPins && graph.Nodes.GetValueOrDefault(key) is TaskGraphNode)
            {
                // Unless all pins are asked for, a task keeps every input but only the outputs
                // that are wired.
                var feeding = _wires.Where(w => w.FromNode == node.Id).Select(w => w.FromPin).ToHashSet();
                var task = _nodes[i];
                _nodes[i] = task with
                {
                    Outputs = [.. _nodes[i].Outputs.Where(p => feeding.Contains(p.Id))],
                };
            }
        }

        AddFrame(graph, layout, scope, theme);
        // A comment or action with no scope of its own counts as being in the first scope. This
        // keeps them on that scope's canvas.
        foreach (var comment in layout.Comments.Where(c => (c.Scope ?? firstScope) == scope.Key))
            _frames.Add(new CanvasFrame(comment.Id, comment.Text, ToUi(comment.Bounds),
                Bgra32.FromPacked(0xFF000000u | comment.Colour)) { IsComment = true });
        AddActions(layout, scope.Key, firstScope, drawn, theme);
    }

    /// <summary>
    /// The colour a pin, and a wire leaving it, takes for what it carries: text in the theme's text
    /// colour, anything unknown muted, and a hue of its own for every other kind.
    /// </summary>
    public static Bgra32 PinColour(ScriptType type, EditorTheme theme) => type.Kind switch
    {
        ScriptTypeKind.Text => theme.Text,
        ScriptTypeKind.Int => Bgra32.FromRgb(200, 46, 46),
        ScriptTypeKind.Real => Bgra32.FromRgb(31, 216, 170),
        ScriptTypeKind.NodeRef => Bgra32.FromRgb(156, 229, 60),
        ScriptTypeKind.PathRef => Bgra32.FromRgb(236, 108, 208),
        ScriptTypeKind.Vector3 => Bgra32.FromRgb(244, 196, 48),
        ScriptTypeKind.Orientation => Bgra32.FromRgb(160, 140, 240),
        ScriptTypeKind.TaskRef => Bgra32.FromRgb(46, 139, 245),
        ScriptTypeKind.Enum => Bgra32.FromRgb(70, 210, 230),
        ScriptTypeKind.Bool => Bgra32.FromRgb(0, 138, 96),
        _ => theme.TextMuted,
    };

    private static CanvasNode TaskNode(TaskGraphNode node, UiVec2 position, EditorTheme theme, IReadOnlyDictionary<MissionTask, MissionIssue>? problems, Dictionary<string, ScriptType> outputTypes, ScriptVocabulary? vocabulary)
    {
        var task = node.Task;
        var inputs = node.Definition.Inputs.Where(p => p.IsLinkable)
            .Select(p => Pin(p.Name, p.Type, theme, Describe(p))).ToList();
        // The output a chained [X].Call is fed by: the task there, whatever its type name is.
        var selfType = ScriptType.TaskOf(task.TypeName);
        // Every task gets a "self" output first, typed as a task of its own type name. This lets
        // it feed pins that take a task.
        var outputs = new List<CanvasPin> { Pin("self", selfType, theme, $"This {task.TypeName}, for pins that take a task") with { Label = "Self" } };
        outputTypes[node.Key.Value + "|self"] = selfType;
        foreach (var output in node.Definition.Outputs)
        {
            outputs.Add(Pin(output.Name, output.Type, theme, output.Type + ": " + task.TypeName + "_" + task.Id + "." + output.Name));
            outputTypes[node.Key.Value + "|" + output.Name] = output.Type;
        }

        // A null dictionary of problems means the task has none.
        var problem = problems?.GetValueOrDefault(task);
        return new CanvasNode(node.Key.Value, Title(node), position, Header(task.TypeName, theme),
            inputs, outputs)
        {
            Subtitle = (task.Id >= 0 ? task.TypeName + " #" + task.Id : task.TypeName) + OnlyFentaTec(task.TypeName, vocabulary),
            Problem = problem?.Message,
            IsError = problem?.Severity == IssueSeverity.Error,
            IsEvent = node.LatchCondition is not null,
            Tooltip = node.LatchCondition is { } cond
                ? "Counts to one the first tick " + cond + " holds."
                : null,
        };
    }

    /// <summary>
    /// What an operator node becomes once a chain has been drawn into it: one operand per pin, each
    /// labelled with a letter in order and typed as the expression it is read from.
    /// </summary>
    private static CanvasNode Chain(CanvasNode node, MissionGraph graph, GraphScope scope, List<GraphPinRef> operands, EditorTheme theme)
    {
        var inputs = new List<CanvasPin>();
        for (var i = 0; i < operands.Count; i++)
        {
            var operand = operands[i];
            // The operand's type comes from the expression's input at the index given by the pin
            // name. If the pin is not a number or is out of range, the type falls back to Any.
            var type = graph.Nodes[operand.Node] is ExpressionGraphNode expression
                && int.TryParse(operand.Pin, out var index) && index < expression.Inputs.Count
                    ? expression.Inputs[index].Type : ScriptType.Any;
            // Operands are lettered A to Z. From the 27th on they are numbered from 1, so the 27th
            // operand is labelled "27".
            var letter = i < 26 ? ((char)('A' + i)).ToString()
                : (i + 1).ToString(CultureInfo.InvariantCulture);
            inputs.Add(Pin(scope.DrawnPin(operand).Item2, type, theme, $"{letter}: {type}") with { Label = letter });
        }
        return node with { Inputs = inputs, Subtitle = operands.Count + " inputs · " + node.Subtitle };
    }

    /// <summary>
    /// A note for a subtitle where the vocabulary says a name exists only in FentaTec.
    /// </summary>
    private static string OnlyFentaTec(string name, ScriptVocabulary? vocabulary)
        => vocabulary is not null && vocabulary.RuntimeOf(name) == ScriptRuntime.FentaTec
            ? " · FentaTec only" : string.Empty;

    private static CanvasNode ExpressionNode(ExpressionGraphNode node, UiVec2 position, EditorTheme theme, ScriptVocabulary? vocabulary)
    {
        // What the node and its pins are called, as the vocabulary names them.
        var label = ExpressionNodeText.Describe(node, vocabulary);
        var inputs = node.Inputs.Select((p, i) =>
                Pin(i.ToString(CultureInfo.InvariantCulture), p.Type, theme,
                    $"{label.Inputs.ElementAtOrDefault(i)}: {p.Type}" +
                    (p.Doc is { Length: > 0 } doc ? " — " + doc : string.Empty))
                with { Label = label.Inputs.ElementAtOrDefault(i) ?? string.Empty, })
            .ToList();
        CanvasPin output = Pin("out", node.OutputType, theme, $"{label.Output}: {node.OutputType}") with { Label = label.Output };
        // Unparsed, unknown and invalid expressions show the vocabulary's text as their problem. A
        // native call with no native behind it is flagged by its text.
        string? problem = node.Kind switch
        {
            ExpressionNodeKind.Raw or ExpressionNodeKind.UnknownName or ExpressionNodeKind.UnresolvedField
                => label.Doc,
            ExpressionNodeKind.Call when node.Native is null
                => node.Text + " is not a native the game has.",
            _ => null,
        };
        var kind = node.Kind;
        var colour = kind switch
        {
            ExpressionNodeKind.Call => Bgra32.FromRgb(47, 108, 181),
            ExpressionNodeKind.Constant or ExpressionNodeKind.Global => Bgra32.FromRgb(78, 122, 60),
            ExpressionNodeKind.Text or ExpressionNodeKind.Number => Bgra32.FromRgb(36, 126, 128),
            _ => Bgra32.FromRgb(90, 90, 102),
        };
        return new CanvasNode(node.Key.Value, label.Title, position, colour, inputs, [output])
        {
            Subtitle = label.Subtitle + ((kind == ExpressionNodeKind.Text || kind == ExpressionNodeKind.Call)
                ? OnlyFentaTec(node.Native?.Name ?? node.Text, vocabulary)
                : string.Empty),
            Problem = problem,
            // The vocabulary's own wording, where it has any.
            Tooltip = label.Doc,
        };
    }

    /// <summary>
    /// The box around a gated container's members, with room for its title; a size saved for it
    /// in the layout is the least it is drawn at.
    /// </summary>
    private void AddFrame(MissionGraph graph, GraphLayout layout, GraphScope scope, EditorTheme theme)
    {
        // Only a gated scope whose container is itself a task gets a frame. Any other scope gets
        // none.
        if (!scope.IsGated || scope.Container is not { } container
            || graph.Nodes[container] is not TaskGraphNode wrapper)
            return;

        var sizes = _nodes.Where(n => scope.Members.Contains(new GraphNodeKey(n.Id)))
            .Select(NodeCanvas.SizeOf).ToArray();
        // With no drawn members, no frame is added, and Min and Max are never called on an empty
        // sequence.
        if (sizes.Length == 0) return;
        // The box takes the members' bounds, adds padding on every side, and adds the title height
        // on top. For example, members spanning Y from 100 to 300 give a frame from 42 to 324.
        var frame = UiRect.FromEdges(
            sizes.Min(b => b.X) - FramePadding, sizes.Min(b => b.Y) - FramePadding - FrameTitle,
            sizes.Max(b => b.Right) + FramePadding, sizes.Max(b => b.Bottom) + FramePadding);
        // A saved size only enlarges the frame. Width and height each become the larger of the
        // computed and saved values, and the top-left corner stays where it is.
        if (layout.FrameSizes.TryGetValue(container, out var floor))
            frame = frame with
            {
                Width = System.MathF.Max(frame.Width, (float)floor.X),
                Height = System.MathF.Max(frame.Height, (float)floor.Y),
            };
        _frames.Add(new CanvasFrame(container.Value, Title(wrapper), frame, theme.Accent));
    }

    public IReadOnlyList<CanvasNode> Nodes => _nodes;
    public GraphScope Scope { get; }
    public IReadOnlyList<CanvasWire> Wires => _wires;
    public IReadOnlyList<CanvasFrame> Frames => _frames;

    private static CanvasPin Pin(string id, ScriptType type, EditorTheme theme, string? tooltip)
        => new(id, id, PinColour(type, theme), type.Kind == ScriptTypeKind.Text) { Tooltip = tooltip };

    /// <summary>
    /// What a task input is for, said as what the task does with it.
    /// </summary>
    private static string Describe(TaskPin pin) => pin.Role switch
    {
        TextRole.Condition => "A condition the task reads every tick",
        TextRole.Action => "Calls run when the task starts",
        TextRole.Number => "A number the task reads every tick",
        _ => pin.Type.Kind == ScriptTypeKind.TaskRef ? "A task: " + (pin.Type.Family ?? "any type") : pin.Type.ToString(),
    };

    internal static string Title(TaskGraphNode node) =>
        node.LatchCondition is { } condition
            ? "When " + condition + " first holds"
            : node.Task.Label.Length > 0 ? node.Task.Label : node.Task.TypeName;

    /// <summary>
    /// A header tint per kind of task: purple for flow, amber for devices in the level, green for
    /// objectives and messages, red for humans, and the theme's chrome for the rest.
    /// </summary>
    private static Bgra32 Header(string type, EditorTheme theme) => type switch
    {
        "ConditionalContainer" or "LevelFlow" or "LevelTimer" or "EditVariable" or "CutScene" =>
            Bgra32.FromRgb(106, 62, 156),
        "AreaActivate" or "AlarmControl" or "Terminal" or "Switch" or "SCamera" or "SCameraControl" =>
            Bgra32.FromRgb(140, 90, 30),
        "DefineComputerObjective" or "StatusMessage" or "ComputerHilight" =>
            Bgra32.FromRgb(30, 122, 85),
        _ => type.StartsWith("Human", System.StringComparison.Ordinal) ? Bgra32.FromRgb(140, 46, 46) : theme.Chrome,
    };

    /// <summary>
    /// The action nodes laid out in this scope, the wires between them, and a wire from a hold
    /// node to the task input it drives.
    /// </summary>
    private void AddActions(GraphLayout layout, string scope, string? firstScope, HashSet<GraphNodeKey> drawn, EditorTheme theme)
    {
        var actions = layout.Actions;
        var here = new HashSet<string>();
        foreach (var node in actions.Nodes.Where(n => (n.Scope ?? firstScope) == scope))
        {
            here.Add(node.Id);
            // Action nodes are given an "x:" prefix so their ids cannot collide with task or
            // expression keys on the canvas. ActionIdOf removes that prefix.
            var id = CanvasIdOf(node.Id);
            var at = layout.Positions.TryGetValue(new GraphNodeKey(id), out var point)
                ? new UiVec2((float)point.X, (float)point.Y) : default;
            _nodes.Add(ActionNode(node, id, at, actions, theme));
            // A hold node is wired to the task input it drives, where that task is drawn here.
            if (node is { Kind: ExecNodeKind.Drive, Target: { } target } && drawn.Contains(target))
                _wires.Add(new CanvasWire(id, DrivesPin, target.Value, node.TargetPin,
                    PinColour(ScriptType.Bool, theme)) { Via = ViaOf(layout, id, DrivesPin, target.Value, node.TargetPin) });
        }

        // A wire between actions is kept only when both ends are in this scope. It always enters
        // the target's "in" pin and uses the action colour.
        foreach (var wire in actions.Wires.Where(w => here.Contains(w.From) && here.Contains(w.To)))
        {
            var from = CanvasIdOf(wire.From);
            var to = CanvasIdOf(wire.To);
            _wires.Add(new CanvasWire(from, wire.Pin, to, ExecIn, ExecInk) { IsExec = true, Via = ViaOf(layout, from, wire.Pin, to, ExecIn) });
        }
    }

    /// <summary>
    /// An action drawn as a node: its exec input (an event and a macro's entry have none), the
    /// values it holds as pins the designer edits — a condition, a delay's seconds, a call, a
    /// macro's arguments — and its exec outputs, a branch's two sides or the one that runs next;
    /// a hold node also has the pin it drives a task's input from.
    /// </summary>
    private static CanvasNode ActionNode(ExecNode node, string id, UiVec2 at, ExecLayer actions, EditorTheme theme)
    {
        var inputs = new List<CanvasPin>();
        if (node.Kind is not (ExecNodeKind.OnBecomesTrue or ExecNodeKind.MacroEntry))
        {
            inputs.Add(new CanvasPin(ExecIn, string.Empty, ExecInk, IsExec: true)
            {
                IsConnected = actions.Wires.Any(w => w.To == node.Id),
            });
        }

        CanvasPin Value(string pin, string label, string value, ScriptType type) =>
            new(pin, label, PinColour(type, theme)) { Value = value, Tooltip = "Click to edit " + label.ToLowerInvariant() };

        switch (node.Kind)
        {
            case ExecNodeKind.OnBecomesTrue:
            case ExecNodeKind.Branch:
                inputs.Add(Value(ConditionPin, "Condition", node.Condition, ScriptType.Bool));
                break;
            case ExecNodeKind.Delay:
                inputs.Add(Value(SecondsPin, "Seconds", node.Seconds.ToString(CultureInfo.InvariantCulture), ScriptType.Real));
                break;
            case ExecNodeKind.Call:
                inputs.Add(Value(CallPin, "Call", node.Call, ScriptType.Text));
                break;
            case ExecNodeKind.Macro:
                // In name order, so a macro's pins keep their places however its arguments were stored.
                foreach (var (name, value) in node.Arguments.OrderBy(a => a.Key, System.StringComparer.Ordinal))
                {
                    inputs.Add(Value(ArgumentPrefix + name, name, value, ScriptType.Text));
                }

                break;
        }

        CanvasPin Exec(string pin) => new(pin, pin == ExecNode.Then ? string.Empty : pin, ExecInk, IsExec: true)
        {
            IsConnected = actions.Wires.Any(w => w.From == node.Id && w.Pin == pin),
        };

        var outputs = node.Kind switch
        {
            ExecNodeKind.Branch => new List<CanvasPin> { Exec(ExecNode.True), Exec(ExecNode.False) },
            ExecNodeKind.MacroExit => new List<CanvasPin>(),
            _ => new List<CanvasPin> { Exec(ExecNode.Then) },
        };
        if (node.Kind == ExecNodeKind.Drive)
        {
            outputs.Add(new CanvasPin(DrivesPin, "Holds", PinColour(ScriptType.Bool, theme))
            {
                IsConnected = node.Target is not null,
                Tooltip = "Wire to the task input this holds true",
            });
        }

        var title = node.Kind == ExecNodeKind.Macro && node.Macro.Length > 0 ? node.Macro : TitleOf(node.Kind);
        return new CanvasNode(id, title, at,
            node.Kind == ExecNodeKind.OnBecomesTrue ? Bgra32.FromRgb(140, 46, 46) : Bgra32.FromRgb(106, 62, 156),
            inputs, outputs)
        {
            Subtitle = node.Kind == ExecNodeKind.OnBecomesTrue ? "Event"
                : node.Kind == ExecNodeKind.Macro ? "Macro" : "Action",
            IsEvent = node.Kind == ExecNodeKind.OnBecomesTrue,
        };
    }

    /// <summary>The action id behind a canvas node, or null where it is not an action.</summary>
    public static string? ActionIdOf(string canvasId) =>
        canvasId.StartsWith(ActionPrefix, System.StringComparison.Ordinal)
            ? canvasId[ActionPrefix.Length..] : null;

    public static string CanvasIdOf(string id) => ActionPrefix + id;

    /// <summary>The corners a wire's saved line runs through, in the order it travels.</summary>
    internal static IReadOnlyList<UiVec2> ViaOf(GraphLayout layout, string fromNode, string fromPin,
        string toNode, string toPin) =>
        layout.Reroutes.TryGetValue(GraphLayout.WireKey(fromNode, fromPin, toNode, toPin), out var via)
            ? [.. via.Select(p => new UiVec2((float)p.X, (float)p.Y))] : [];

    private static UiVec2 Position(GraphLayout layout, GraphNodeKey key) =>
        layout.Positions.TryGetValue(key, out var point) ? new UiVec2((float)point.X, (float)point.Y) : default;

    private static UiRect ToUi(GraphRect rect) =>
        new((float)rect.X, (float)rect.Y, (float)rect.Width, (float)rect.Height);

    /// <summary>
    /// The title an action node is drawn with, by its kind.
    /// </summary>
    public static string TitleOf(ExecNodeKind kind) => kind switch
    {
        ExecNodeKind.OnBecomesTrue => "On Becomes True",
        ExecNodeKind.Delay => "Delay",
        ExecNodeKind.Branch => "Branch",
        ExecNodeKind.Call => "Call",
        ExecNodeKind.Drive => "Make Hold",
        ExecNodeKind.Macro => "Macro",
        _ => kind.ToString(),
    };
}
