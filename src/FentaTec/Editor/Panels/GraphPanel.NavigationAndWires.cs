/*
 * Supports the graph panel's pin typing, Back/Forward history, frame and comment editing, wire
 * reroute points and the palette of things that can be wired to a pin. Arrive records places into
 * a capped back list and clears the forward stack. GoBack and GoForward shuffle the current place
 * between those two and replay it through Go, which raises _navigating so any Arrive reached
 * meanwhile records nothing. Edits go through _workspace.Execute as commands. A pin search
 * resolves the pin, builds entries from InputType or OutputType and ConnectsTo, then shows them in
 * the CommandPalette.
 */
using System.Globalization;
using System.Linq;
using System.Numerics;
using FentaTec.Editor.Core.Graphs;
using FentaTec.Editor.Core.Missions;
using FentaTec.Host.Editor;
using FentaTec.Scripting.Vocabulary;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;
using FentaTec.UI.Rhi;

namespace FentaTec.Editor.Panels;

internal sealed partial class GraphPanel : EditorElement
{
    /// <summary>The task pin or expression that <paramref name="input"/>
    /// belongs to, or null where the pin takes no expression.</summary>
    private static (GraphNodeKey Node, string Pin)? OwnerOf(MissionGraph graph, GraphPinRef input)
    {
        // An unknown node key gives null here and falls through to the final null.
        var node = graph.Nodes.GetValueOrDefault(input.Node);
        if (node is TaskGraphNode task)
        {
            // A task input owns an expression only when its definition names a role that
            // TaskPinRoles counts as an expression. A missing pin, a missing role or any other
            // role gives null.
            if (task.Definition.Inputs.FirstOrDefault(p => p.Name == input.Pin) is { Role: { } role } &&
                TaskPinRoles.IsExpression(role))
            {
                return (task.Key, input.Pin);
            }

            return null;
        }

        if (node is ExpressionGraphNode expression)
        {
            // Expression nodes hand back their stored Owner as is, which may itself be null.
            return expression.Owner;
        }

        return null;
    }

    private static ScriptType InputType(MissionGraph graph, GraphPinRef input)
    {
        // Unknown nodes, and node kinds not matched below, type as Any.
        switch (graph.Nodes.GetValueOrDefault(input.Node))
        {
            case TaskGraphNode task:
                return task.Definition.Inputs.FirstOrDefault(p => p.Name == input.Pin)?.Type ?? ScriptType.Any;
            // Expression pins are named by their index as a decimal string, so pin "2" on a node
            // with three inputs reads Inputs[2]. A non-numeric pin, or one at or past Count, falls
            // to Any.
            case ExpressionGraphNode expression
                when int.TryParse(input.Pin, out var index) && index < expression.Inputs.Count:
                return expression.Inputs[index].Type;
            default:
                return ScriptType.Any;
        }
    }

    private static ScriptType OutputType(MissionGraph graph, GraphPinRef output)
    {
        switch (graph.Nodes.GetValueOrDefault(output.Node))
        {
            // The "self" pin must be matched before the general task case. It yields a reference
            // to the task's own type rather than a named output.
            case TaskGraphNode task when output.Pin == "self":
                return ScriptType.TaskOf(task.Task.TypeName);
            case TaskGraphNode task:
                return task.Definition.Outputs.FirstOrDefault(p => p.Name == output.Pin)?.Type ?? ScriptType.Any;
            case ExpressionGraphNode expression:
                return expression.OutputType;
            default:
                return ScriptType.Any;
        }
    }

    /// <summary><paramref name="node"/> is the clicked task's own key, so a
    /// note's text can't move it to the wrong node.</summary>
    private void Reveal(GraphScope scope, string node)
    {
        CloseAi();
        _stale = true;
        Open(scope.Key);
        if (_rows.GetValueOrDefault(scope.Key) is { } row)
        {
            _listSelection.Set(row);
            _list.Reveal(row);
        }

        // Now, not next frame: whoever called this throws the view over to
        // this tab the same frame, and the tab isn't theirs to own.
        Refresh();
        _frameWanted = false;
        // Selection and framing cover only the given node key, not anything read from a note's
        // text.
        _canvas.Select([node]);
        _canvas.Frame([node]);
        LeadWorkspaceSelection();
    }

    private void Arrive(GraphPlace next)
    {
        // History records the current place only outside replay, only when one exists, and only
        // when the target differs. Arriving twice at the same place adds nothing.
        if (!_navigating && _here is { } here && here != next)
        {
            _back.Add(here);
            // Once the list exceeds HistoryDepth, the oldest entry at index 0 is dropped, which is
            // why _back is a list rather than a stack.
            if (_back.Count > HistoryDepth)
            {
                _back.RemoveAt(0);
            }

            // Any fresh navigation discards the forward trail.
            _forward.Clear();
        }

        _here = next;
    }

    private void GoBack()
    {
        if (_back.Count == 0 || _here is not { } here)
        {
            return;
        }

        // The list's last item is the most recent place.
        var place = _back[^1];
        _back.RemoveAt(_back.Count - 1);
        // The current place is pushed before Go runs so that GoForward can return to it.
        _forward.Push(here);
        Go(place);
    }

    private void GoForward()
    {
        if (_forward.Count == 0 || _here is not { } here)
        {
            return;
        }

        // This mirrors GoBack: the place being left goes onto the back list without going through
        // Arrive's cap.
        _back.Add(here);
        Go(_forward.Pop());
    }

    /// <summary>Opens <paramref name="place"/> without recording it, so Back
    /// and Forward never guess at each other — the record, not whatever
    /// the graph animates to on the way, is where we went.</summary>
    private void Go(GraphPlace place)
    {
        // _navigating stays true for the whole replay and is reset in finally even if opening
        // throws. Arrive calls made inside therefore leave the history lists as GoBack or
        // GoForward set them.
        _navigating = true;
        try
        {
            if (place.AiPath is { } path)
            {
                LoadAiScripts();
                // When the script or scope no longer exists, nothing opens, yet _here below still
                // becomes the requested place.
                if (_aiScripts.TryGetValue(path, out var script) &&
                    script.Scopes.FirstOrDefault(s => s.Key == place.AiScopeKey) is { } scope)
                {
                    OpenAi(path, scope);
                }
            }
            else if (place.ScopeKey is { } key)
            {
                CloseAi();
                _stale = true;
                Open(key);
                if (_rows.GetValueOrDefault(key) is { } row)
                {
                    _listSelection.Set(row);
                    _list.Reveal(row);
                }
            }

            // _here is set directly because Arrive skips recording while _navigating is true.
            _here = place;
        }
        finally
        {
            _navigating = false;
        }
    }

    private void ResizeFrame(string id, UiVec2 size)
    {
        var layout = OpenLayout;
        // An id that matches a comment is resized as that comment. Any other id is treated as a
        // frame node key.
        var comment = layout.Comments.Find(c => c.Id == id);
        if (comment is not null)
        {
            // The comment record is replaced through `with`, so only Width and Height change and
            // its position is kept.
            _workspace.Execute(new SetCommentCommand(layout, comment,
                comment with
                {
                    Bounds = comment.Bounds with { Width = size.X, Height = size.Y },
                }));
            return;
        }

        _workspace.Execute(new ResizeFrameCommand(
            layout, new GraphNodeKey(id), new GraphPoint(size.X, size.Y)));
    }

    private void OpenFrameMenu(string id, UiVec2 at)
    {
        if (Root is not { } root)
        {
            return;
        }

        var layout = OpenLayout;
        var comment = layout.Comments.Find(c => c.Id == id);
        if (comment is null)
        {
            // A frame that is not a comment gets a single entry, which passes null as the size to
            // ResizeFrameCommand.
            CommandPalette.Open(root, new PaletteEntry[]
            {
                new("Fit Frame to Contents", () =>
                    _workspace.Execute(new ResizeFrameCommand(layout, new GraphNodeKey(id), null))),
            }, "Frame");
            return;
        }

        var entries = new List<PaletteEntry>
        {
            new("Rename Comment…", () => RenameComment(layout, comment)),
            new("Delete Comment", () =>
                _workspace.Execute(new SetCommentCommand(layout, comment, null))),
        };
        // Each colour adds one entry, and Detail marks the colour the comment already has as
        // "current".
        entries.AddRange(CommentColours.Select(c => new PaletteEntry("Colour: " + c.Label,
            () => _workspace.Execute(new SetCommentCommand(
                layout, comment, comment with { Colour = c.Colour })))
        { Detail = c.Colour == comment.Colour ? "current" : null }));
        CommandPalette.Open(root, entries, comment.Text);
    }

    /// <summary>A text box would be truer to the design — a comment's name
    /// can be anything — but the palette is already this panel's text box;
    /// <see cref="CommandPalette.Typed"/> turns what is written into a row.</summary>
    private void RenameComment(GraphLayout layout, GraphComment comment)
    {
        if (Root is not { } root)
        {
            return;
        }

        var palette = CommandPalette.Open(root, Array.Empty<PaletteEntry>(), "The comment's name");
        // Typed runs on the written text. Blank or whitespace-only text yields no row, and the new
        // name is stored trimmed.
        palette.Typed = text => text.Trim().Length == 0
            ? null
            : new PaletteEntry("Rename to " + text.Trim(), () =>
                _workspace.Execute(new SetCommentCommand(
                    layout, comment, comment with { Text = text.Trim() })));
        palette.Query = comment.Text;
    }

    private void AddReroute(CanvasWire wire, int index, UiVec2 at)
    {
        // PointsOf builds a fresh list, so edits never touch the wire's own Via. The whole list is
        // then sent in one command.
        var points = PointsOf(wire);
        // The index is clamped so that out-of-range positions land at an end. With 3 points, index
        // 5 appends and index -1 inserts first.
        points.Insert(Math.Clamp(index, 0, points.Count),
            new GraphPoint(at.X, at.Y));
        _workspace.Execute(new SetRerouteCommand(
            OpenLayout, KeyOf(wire), points));
    }

    private void MoveReroute(CanvasWire wire, int index, UiVec2 at)
    {
        var points = PointsOf(wire);
        // An out-of-range index is ignored and no command is issued.
        if (index >= 0 && index < points.Count)
        {
            points[index] = new GraphPoint(at.X, at.Y);
            _workspace.Execute(new SetRerouteCommand(
                OpenLayout, KeyOf(wire), points));
        }
    }

    private void RemoveReroute(CanvasWire wire, int index)
    {
        var points = PointsOf(wire);
        if (index >= 0 && index < points.Count)
        {
            points.RemoveAt(index);
            _workspace.Execute(new SetRerouteCommand(
                OpenLayout, KeyOf(wire), points));
        }
    }

    private static List<GraphPoint> PointsOf(CanvasWire wire) =>
        wire.Via.Select(p => new GraphPoint(p.X, p.Y)).ToList();

    /// <summary>
    /// The layout key is built from both wire ends, node and pin, so reroutes follow that exact
    /// connection.
    /// </summary>
    private static string KeyOf(CanvasWire wire) =>
        GraphLayout.WireKey(wire.FromNode, wire.FromPin, wire.ToNode, wire.ToPin);

    private void OpenSearchFromPin(string nodeId, string pinId, bool isOutput, UiVec2 at)
    {
        // While the AI view is open, AiAdd gets first claim on the click, and the pin search runs
        // only if it declines.
        if (_ai is not null && AiAdd(at))
        {
            return;
        }

        if (Graph is not { } graph || Root is not { } root)
        {
            return;
        }

        var pin = GraphScope.Resolve(nodeId, pinId);
        // From an output pin the list offers inputs to wire into. From an input pin it offers
        // sources to feed it.
        var fitting = isOutput ? InputsAccepting(graph, pin) : SourcesFor(graph, pin);
        if (fitting.Count == 0)
        {
            _notify("Nothing in this mission fits that pin.", false);
            return;
        }

        CommandPalette.Open(root, fitting, isOutput ? "Wire into…" : "Search fields, natives, constants and operators");
    }

    /// <summary>
    /// What can feed <paramref name="input"/> — operators, fields any task
    /// authored in this mission writes, natives the script runtime calls,
    /// and constants.
    /// </summary>
    private List<PaletteEntry> SourcesFor(MissionGraph graph, GraphPinRef input)
    {
        var wanted = InputType(graph, input);
        var entries = new List<PaletteEntry>();
        // Without an owner the list stays empty, so even field links that don't need the owner are
        // not offered.
        if (OwnerOf(graph, input) is not { } owner)
        {
            return entries;
        }

        // Operators are kept when their result kind equals the pin's kind. An Any or TaskRef pin
        // takes every operator.
        foreach (var (label, text, accepts) in Operators.Where(o => o.Result == wanted.Kind ||
            wanted.Kind is ScriptTypeKind.Any or ScriptTypeKind.TaskRef))
        {
            entries.Add(new PaletteEntry(label, () =>
                Insert(graph, input, owner, text))
            {
                Detail = "Operator", Icon = KitIcon.OpenFile,
            });
        }

        foreach (var task in graph.TaskNodes.Where(t => t.IsShown))
        {
            // Only linkable outputs whose type connects to the wanted type are offered, across all
            // shown tasks, generated ones included.
            foreach (var field in task.Definition.Outputs.Where(p =>
                p.IsLinkable && p.Type.ConnectsTo(wanted)))
            {
                entries.Add(new PaletteEntry(TaskPresentation.Name(task.Task) + " · " + field.Name,
                    () => Link(task.Key.Value, field.Name, input.Node.Value, input.Pin))
                { Detail = task.Task.TypeName + " #" + task.Task.Id,
                  Icon = TaskPresentation.Icon(task.Task) });
            }
        }

        var vocabulary = _host.Vocabulary;
        var booleanPin = wanted.Kind == ScriptTypeKind.Bool;
        foreach (var call in vocabulary.CallableFrom(ScriptContexts.Mission))
        {
            // A boolean pin accepts any Pure native whatever it returns. Other pins need a
            // declared return type that connects.
            var fits = booleanPin
                ? call.Effect == NativeEffect.Pure
                : call.Returns is { } returned && returned.ConnectsTo(wanted);
            if (!fits)
            {
                continue;
            }

            // Placeholder arguments fill only the required parameters. For (Int, Text) the entry
            // inserts Name(0, ""), and unlisted kinds fall back to the type's own ToString.
            var arguments = string.Join(", ",
                call.Parameters.Take(call.MinimumArity).Select(p => p.Type.Kind switch
                {
                    ScriptTypeKind.Bool => "on",
                    ScriptTypeKind.Int => "0",
                    ScriptTypeKind.Real => "0.0",
                    ScriptTypeKind.Text => "\"\"",
                    ScriptTypeKind.Vector3 => "(0.0, 0.0, 0.0)",
                    ScriptTypeKind.TaskRef => "#new",
                    _ => p.Type.ToString(),
                }));
            entries.Add(new PaletteEntry(call.Name, () => Insert(graph, input, owner, call.Name + "(" + arguments + ")"))
            { Detail = call.Doc ?? "Native", Icon = KitIcon.OpenFile });
        }

        foreach (var family in vocabulary.Families.Values)
        {
            foreach (var (name, value) in family.Values)
            {
                var type = ScriptType.EnumOf(family.Name);
                // Enum constants are offered when their enum type connects, or whenever the pin is
                // Int, Real or Text.
                var accepts = type.ConnectsTo(wanted) || wanted.Kind is
                    ScriptTypeKind.Int or ScriptTypeKind.Real or ScriptTypeKind.Text;
                if (!accepts)
                {
                    continue;
                }

                entries.Add(new PaletteEntry(name, () => Insert(graph, input, owner, name))
                { Detail = string.Create(CultureInfo.InvariantCulture, $"{family.Name} = {value}") });
            }
        }

        return entries;
    }

    private List<PaletteEntry> InputsAccepting(MissionGraph graph, GraphPinRef output)
    {
        var given = OutputType(graph, output);
        var entries = new List<PaletteEntry>();
        // Unlike SourcesFor, this list leaves out generated tasks, so wires can only be drawn into
        // authored ones.
        foreach (var task in graph.TaskNodes.Where(t => t.IsShown && !t.IsGenerated))
        {
            foreach (var pin in task.Definition.Inputs.Where(p =>
                p.IsLinkable && given.ConnectsTo(p.Type)))
            {
                entries.Add(new PaletteEntry(TaskPresentation.Name(task.Task) + " · " + pin.Name,
                    () => Link(output.Node.Value, output.Pin, task.Key.Value, pin.Name))
                { Detail = task.Task.TypeName, Icon = TaskPresentation.Icon(task.Task) });
            }
        }
        return entries;
    }
}
