using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FentaTec.Editor.Core.Commands;
using FentaTec.Editor.Core.Graphs;
using FentaTec.Editor.Core.Missions;
using FentaTec.Host.Editor;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Vocabulary;
using FentaTec.UI;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Panels;

internal sealed partial class GraphPanel : EditorElement
{
    /// <summary>The editor for the value behind the pin at <paramref name="pinId"/>: a switch for yes/no
    /// (it has exactly two values, so a dropdown would hide the choice), a dropdown over the named ones
    /// for anything typed to a family, a number field for a number, a text box for the rest.
    /// Shared by both graphs.</summary>
    void ValueEditor(PropertyGrid grid, string label, ScriptType type, Func<string> current, Action<string> set)
    {
        var text = current();
        if (type.Kind == ScriptTypeKind.Bool || text is "TRUE" or "FALSE")
        {
            // Whether the stored value uses names: TRUE, FALSE or an empty value is written back
            // as TRUE/FALSE, while a value stored as digits stays 1/0.
            var names = text is "TRUE" or "FALSE" or "";
            grid.Bool(label, () => current() is "TRUE" or "1", value => set(names ? value ? "TRUE" : "FALSE" : value ? "1" : "0"));
            return;
        }
        if (type.Family is { } fam && _host.Vocabulary.Families.TryGetValue(fam, out var members))
        {
            // Each option pairs the member's key with its value, formatted invariantly so the
            // stored text never depends on the user's locale.
            var options = members.Values.Select(c => new ComboItem(c.Key, c.Value.ToString(CultureInfo.InvariantCulture))).ToArray();
            grid.Combo(label, current, set, () => options);
        }
        else
        if (type.Kind is ScriptTypeKind.Int or ScriptTypeKind.Real || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        {
            // A value is treated as whole when its type is Integer, or when its current text is
            // non-empty and has no '.'. So "3" stays whole, "2.5" keeps decimals, and an empty
            // Decimal value is not whole.
            var whole = type.Kind == ScriptTypeKind.Int || (text.Length > 0 && !text.Contains('.', StringComparison.Ordinal));
            // Only the final value is written back; intermediate values are never set. Math.Round
            // rounds halves to even, so a whole 2.5 becomes "2". A decimal 2.34567 becomes
            // "2.346".
            grid.Number(label, () => double.TryParse(current(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0, (value, final) => { if (final) set(whole ? Math.Round(value).ToString(CultureInfo.InvariantCulture) : value.ToString("0.###", CultureInfo.InvariantCulture)); }).Decimals = whole ? 0 : 3;
        }
        else
        {
            grid.Text(label, current, set);
        }
    }

    /// <summary>A value-editing grip was clicked, with the pin's id: a toggle flips, an AI script's
    /// value opens its editor, and a mission's value opens a palette to type it in.</summary>
    void ValueClicked(string nodeId, string pinId)
    {
        // An action card's value is edited on the action itself.
        if (_ai == null && ActionValue(nodeId, pinId)) return;
        // The clicked pin must still be an input of a node on the canvas; otherwise the click does
        // nothing.
        if (_canvas.Source.Nodes.FirstOrDefault(n => n.Id == nodeId)?.Inputs.FirstOrDefault(p => p.Id == pinId) is not { } pin) return;
        // A yes/no value has no editor of its own — a click flips it.
        var toggled = pin.Value is "TRUE" or "FALSE" ? pin.IsOn ? "FALSE" : "TRUE" : pin.IsOn ? "0" : "1";
        if (_ai is not null && _aiOpen is { } script)
        {
            var input = new GraphPinRef(new GraphNodeKey(nodeId), pinId);
            if (pin.IsToggle) SetAiValue(script, input, toggled);
            else AiEditValue(nodeId, NodeCanvas.PinAt(_canvas.Source.Nodes.First(n => n.Id == nodeId), pinId, false));
            return;
        }
        var graph = Graph; if (graph is null) return;
        var real = GraphScope.Resolve(nodeId, pinId);
        if (OwnerOf(graph, real) is not { } owner) return;   // not a condition/action input: nothing to value
        if (pin.IsToggle) { Insert(graph, real, owner, toggled); return; }
        var root = Root; if (root is null) return;
        var palette = CommandPalette.Open(root, new PaletteEntry[]
        {
            // The two names a yes/no value has.
            new("TRUE", () => Insert(graph, real, owner, "TRUE")),
            new("FALSE", () => Insert(graph, real, owner, "FALSE")),
        }, $"Value for {pin.Label}: a number, \"text\" or a name");
        // Integers, floats and true/false are offered as a number and inserted as typed. Anything
        // else is offered as text.
        palette.Typed = text => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out _) || float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _) || bool.TryParse(text, out _)
            ? new("Number", () => Insert(graph, real, owner, text)) { Detail = text }
            : new("Text", () => Insert(graph, real, owner, text)) { Detail = "\"" + text + "\"" };
        // The palette opens with the pin's current value already filled in, or empty when there is
        // none.
        palette.Query = pin.Value ?? "";
    }

    /// <summary>Sets a value in an AI script's graph as one undoable edit, or says why the text
    /// is not a value.</summary>
    void SetAiValue(AiScript script, GraphPinRef input, string text)
    {
        if (EventGraphEdits.SetValue(script.Graph, input, text, () => AiChanged(script)) is { } edit) _workspace.Execute(edit);
        else _notify($"'{text}' is not a value: a number, \"text\" or a name.", true);
    }

    /// <summary>Moves the given cards by <paramref name="delta"/> as one undoable command; a mission's
    /// cards are keyed in the layout by their scope.</summary>
    void Move(IReadOnlyCollection<string> ids, UiVec2 delta)
    {
        var layout = OpenLayout;
        var moves = new Dictionary<GraphNodeKey, (GraphPoint From, GraphPoint To)>();
        foreach (var id in ids)
        {
            // A mission's layout is keyed by its scope, so the same node id in different scopes
            // has separate positions. An AI script's layout uses the bare id.
            var key = _ai is null && _source is { } source ? source.Scope.LayoutKey(new GraphNodeKey(id)) : new GraphNodeKey(id);
            // A card with no stored position moves from the default point.
            var from = layout.Positions.GetValueOrDefault(key);
            moves[key] = (from, new GraphPoint(from.X + delta.X, from.Y + delta.Y));
        }
        _workspace.Execute(new MoveNodesCommand(layout, moves));
    }

    /// <summary>
    /// The layout of the open AI script, or else the mission logic's layout.
    /// </summary>
    GraphLayout OpenLayout => _aiOpen?.Layout ?? _workspace.Logic.Layout;

    string? OpenScopeKey => _ai is null ? _source?.Scope.Key : _aiScope?.Key;

    /// <summary>Drag a comment or a scope and what is wholly inside it travels with it.</summary>
    void MoveFrame(string id, UiVec2 delta)
    {
        var layout = OpenLayout;
        var source = _canvas.Source;
        if (source.Frames.FirstOrDefault(f => f.Id == id) is not { } frame) return;
        // Only cards wholly inside the frame's bounds travel with it; a card that overlaps the
        // edge stays put.
        var inside = source.Nodes.Where(n => Encloses(frame.Bounds, NodeCanvas.SizeOf(n))).Select(n => n.Id).ToArray();
        if (inside.Length > 0) Move(inside, delta);
        // Only a comment frame has a layout entry to shift. A scope frame moves only through the
        // cards inside it.
        if (frame.IsComment && layout.Comments.Find(c => c.Id == id) is { } comment)
            _workspace.Execute(new SetCommentCommand(layout, comment, comment with { Bounds = comment.Bounds with { X = comment.Bounds.X + delta.X, Y = comment.Bounds.Y + delta.Y } }));
    }

    /// <summary>A comment around the selected cards, in the open scope.</summary>
    void CommentSelection()
    {
        // Needs both an open scope and at least one selected card. Min and Max below would throw
        // on an empty set.
        if (OpenScopeKey is not { } scope || _canvas.Selected.Count == 0) { _notify("Select the nodes to comment first.", false); return; }
        var cards = _canvas.Source.Nodes.Where(n => _canvas.Selected.Contains(n.Id)).Select(NodeCanvas.SizeOf).ToArray();
        // Margins are 30 on the left, right and bottom and 50 on top. For one card at X 100, Y
        // 200, Right 300, Bottom 260, this gives X 70, Y 150, width 260 and height 140.
        double left = cards.Min(b => b.X) - 30, top = cards.Min(b => b.Y) - 50;
        var bounds = new GraphRect(left, top, cards.Max(b => b.Right) + 30 - left, cards.Max(b => b.Bottom) + 30 - top);
        // Format "N" gives a 32-digit hex id with no hyphens.
        var comment = new GraphComment(Guid.NewGuid().ToString("N"), "Comment", bounds, 0x4A6FA5u) { Scope = scope };
        _workspace.Execute(new SetCommentCommand(OpenLayout, null, comment));
    }

    void Link(string fromNode, string fromPin, string toNode, string toPin)
    {
        if (_ai is not null && AiLink(fromNode, fromPin, toNode, toPin)) return;
        if (_ai is null && ActionLink(fromNode, fromPin, toNode, toPin)) return;
        var graph = Graph; if (graph is null || _workspace.Document is not { } document) return;
        var output = new GraphPinRef(new GraphNodeKey(fromNode), fromPin);
        var input = GraphScope.Resolve(toNode, toPin);   // addresses carry their scope
        var wants = InputType(graph, input);
        var offers = OutputType(graph, output);
        if (!offers.ConnectsTo(wants)) { _notify($"A {offers} cannot go into a pin that wants a {wants}.", true); return; }
        // A task with a negative id cannot be referred to, so it cannot be wired from.
        if (graph.Nodes[output.Node] is TaskGraphNode { Task.Id: < 0 })
        {
            _notify($"{((TaskGraphNode)graph.Nodes[output.Node]).Task} has no id, so nothing can refer to it; give it one in the Inspector first.", true);
            return;
        }

        // A task-typed input on a task stores the referenced task's numeric id directly, instead
        // of a rewritten expression.
        if (wants.Kind == ScriptTypeKind.TaskRef && graph.Nodes[input.Node] is TaskGraphNode destination)
        {
            var id = ((TaskGraphNode)graph.Nodes[output.Node]).Task.Id;
            _workspace.Execute(SetParameterCommand.Numbers(document, destination.Task, toPin, id));
            return;
        }

        // This check comes after the task case, so a task's self pin can still feed a task-typed
        // input.
        if (fromPin == "self")
        {
            _notify("A task itself is not a value: wire one of its fields instead.", true);
            return;
        }

        Rewrite(graph, input, output, "Wire");
    }

    void Unlink(string nodeId, string pinId)
    {
        if (_ai is not null && AiUnlink(nodeId, pinId)) return;
        if (_ai is null && ActionUnlink(nodeId, pinId)) return;
        var graph = Graph; if (graph is null || _workspace.Document is not { } document) return;
        var owner = GraphScope.Resolve(nodeId, pinId).Node;
        var pin = GraphScope.Resolve(nodeId, pinId);   // the scope's qualified address
        // A wired task reference on a task is reset to no task (-1) rather than rewriting an
        // expression; any other wired input is rewritten without its wire.
        if (graph.Links.Any(l => l.To == pin))
        {
            if (graph.Nodes[owner] is TaskGraphNode { Task: var task } && InputType(graph, pin) is { Kind: ScriptTypeKind.TaskRef })
            {
                _workspace.Execute(SetParameterCommand.Numbers(document, task, pinId, -1));
                return;
            }
            Rewrite(graph, pin, null, "Unwire");
            return;
        }
        // The pin is not a wired input, so it is treated as an output, and every input it feeds is
        // unwired.
        UnplugAll(graph, graph.Links.Where(l => l.From == pin).Select(l => l.To).ToArray(), "Unwire");
    }

    void Delete(IReadOnlyCollection<string> ids)
    {
        if (_ai is not null && AiDelete(ids)) return;
        // ActionDelete returns the ids it did not handle; only those go on below.
        if (_ai is null) ids = ActionDelete(ids);   // what the action handled is left out of the rest
        // For a mission, if the action handled every id, nothing is left to do.
        if (_ai is null && ids.Count == 0) return;
        var graph = Graph; if (graph is null || _workspace.Document is not { } document) return;
        var commands = new List<IEditorCommand>();
        var unwire = new List<GraphPinRef>();
        foreach (var id in ids)
        {
            switch (graph.Nodes.GetValueOrDefault(new GraphNodeKey(id)))
            {
                case TaskGraphNode task:
                    commands.Add(new RemoveTaskCommand(document, task.Task));
                    break;
                // An expression node owns nothing: removing it means unwiring every pin it feeds,
                // or those consumers would keep reading a node that is gone.
                case ExpressionGraphNode:
                    // Links from this node are collected and unplugged in one pass after the loop.
                    unwire.AddRange(graph.Links.Where(l => l.From.Node == new GraphNodeKey(id)).Select(l => l.To));
                    break;
            }
        }
        // The unwiring is written before any task is removed, as a separate command.
        if (unwire.Count > 0) UnplugAll(graph, unwire, "Delete");
        if (commands.Count > 0)
            _workspace.Execute(new CompositeCommand(commands.Count == 1 ? "Delete task" : "Delete tasks", commands));
    }

    /// <summary>Repoints one input, or unwires it, and writes the script that reads it as one undo.
    /// <paramref name="input"/> is the source's full, scope-qualified address.</summary>
    void Rewrite(MissionGraph graph, GraphPinRef input, GraphPinRef? source, string name)
    {
        // The pin must belong to a task's setting; otherwise there is no script to write it into.
        if (OwnerOf(graph, input) is not (var owner, var setting))
        {
            _notify("Only a condition, an action or a number pin takes a wire.", true);
            return;
        }
        // The graph is changed first, because Write serialises the script from the graph as it now
        // stands.
        graph.Relink(input, source);
        Write(graph, [(owner, setting)], name);
    }

    /// <summary>Several pins rewritten at once as one command, e.g. when a node they are wired through
    /// is deleted and everything downstream of it has to be written again.</summary>
    void UnplugAll(MissionGraph graph, IEnumerable<GraphPinRef> inputs, string name)
    {
        // A set, so an owner with several unplugged pins is written only once.
        var owners = new HashSet<(GraphNodeKey Key, string Setting)>();
        foreach (var pin in inputs)
        {
            // Pins with no owning setting are skipped and left wired.
            if (OwnerOf(graph, pin) is not { } owner) continue;
            graph.Relink(pin, null);
            owners.Add(owner);
        }
        Write(graph, owners, name);
    }

    /// <summary>Serialises each owning script from the graph and writes it as an undoable command.</summary>
    void Write(MissionGraph graph, IEnumerable<(GraphNodeKey Key, string Setting)> owners, string name)
    {
        if (_workspace.Document is not { } document) return;
        // Each owning setting's expression is rewritten in full and stored as a single string
        // literal parameter.
        var commands = owners.Select(it => (IEditorCommand)new SetParameterCommand(document, ((TaskGraphNode)graph.Nodes[it.Key]).Task, it.Setting, [new QscStringLiteral(ExpressionGraphWriter.Write(graph, it.Key, it.Setting))])).ToArray();
        if (commands.Length > 0)
            _workspace.Execute(commands.Length == 1 ? commands[0] : new CompositeCommand(name, commands));
        else
            // A wire between two expression nodes rewrites no script, so recompile anyway.
            _workspace.Logic.Invalidate();
    }
}
