using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using FentaTec.Editor.Core.Graphs;
using FentaTec.Editor.Core.Graphs.Exec;
using FentaTec.Editor.Core.Missions;
using FentaTec.Host.Editor;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Layout;
using Exec = FentaTec.Editor.Core.Graphs.Exec.ExecNodeKind;

namespace FentaTec.Editor.Panels;

/// <summary>
/// The mission's logic graphs, browsed, wired and worked in the UI editor. One
/// canvas hosts one event's chain at a time: the list picks among
/// <see cref="MissionWorkspace.GraphScopes"/>, and clicking an event's own node opens
/// its chain while clicking a step's "Next" step opens the step that follows, so the
/// chains are walked, not swapped, and the graphs' places are traversed in game flow
/// (a sequential chain that region-triggers its own next step opens it as its event,
/// in gameplay order). The layer above the step tasks is an event's bare chain in the
/// event's native language, the layer below an event's expression tree as data-flow
/// nodes over a shared constant pool; an event is added from the palette, its kind
/// chosen in a field. The canvas proper (the nodes, the wires, their drawing and the
/// camera) is the reusable
/// <see cref="NodeCanvas"/>; what lives here is what the engine says it means: exec
/// chains among actions and from an event's trigger, a guard's inlet off an
/// expression task's condition, a task's task inputs, driving an expression's
/// condition level by wiring an expression's output into it, and where a level
/// literal lives. Nodes re-lay themselves when an expression draws differently (when
/// a value or a branch appears or goes) and after an automatic layout, whose positions
/// are written to the layout file on disk; every edit compiles the whole graph and
/// answers it with the same issues list, so an edit made wrong is shown as
/// what will not run, and what does not draw says so instead of vanishing.
/// </summary>
internal sealed partial class GraphPanel : EditorElement
{
    private MacroLibrary? _macroLibrary;

    /// <summary>
    /// The device segment of a location that stays on the machine rather than on any
    /// drive: the opened mission project is read from it and a saved macro lands in it.
    /// </summary>
    private const string LocalDevice = "LOCAL:";

    private string? _aiListedFor;
    private AiScript? _aiOpen;
    private EventScope? _aiScope;
    private EventCanvasSource? _ai;
    private const string AiScriptHashKey = "script";
    private readonly IEditorHost _host;
    private readonly MissionWorkspace _workspace;
    private readonly Func<IReadOnlyList<MissionIssue>> _issues;
    private readonly Action<string, bool> _notify;
    private readonly NodeCanvas _canvas;
    private readonly TreeView<GraphRow> _list;
    private readonly TextField _find;
    private readonly Button _allPins;
    private readonly Button _frameAll;
    private readonly Button _backButton;
    private readonly Button _forwardButton;
    private readonly Button _comment;
    private readonly Button _collapse;
    private MissionCanvasSource? _source;
    private IReadOnlyList<GraphScope>? _listedScopes;
    private string? _scopeKey;
    private bool _syncingSelection;
    private bool _frameWanted;
    private string? _detailsFor;
    private const int HistoryDepth = 50;
    private GraphPlace? _here;
    private bool _navigating;

    /// <summary>
    /// Created on first use and then kept, so the library is built once per panel from the
    /// workspace's project.
    /// </summary>
    private MacroLibrary Macros => _macroLibrary ??= new MacroLibrary(_workspace.Project);

    private ExecLayer Actions => _workspace.Logic.Layout.Actions;

    /// <summary>
    /// What can be placed on an action-layer canvas at a point: each spec action kind,
    /// and each macro the workspace and its sources define, every one with the empty
    /// arguments a node is placed with.
    /// </summary>
    private IEnumerable<PaletteEntry> ActionEntries(UiVec2 at)
    {
        // Spec kinds come first, then macros; the palette lists entries in the order they are
        // yielded.
        foreach (var kind in Addable)
        {
            yield return new PaletteEntry(MissionCanvasSource.TitleOf(kind), () => AddAction(
                new ExecNode(NewActionId(), kind), at)) { Detail = "Action" };
        }
        // Sorted by name with ordinal comparison so the palette order stays the same from one open
        // to the next, whatever order the library returns.
        foreach (var macro in Macros.Load().Values.OrderBy(m => m.Name, StringComparer.Ordinal))
        {
            yield return new PaletteEntry(macro.Name, () => AddAction(
                new ExecNode(NewActionId(), Exec.Macro)
                {
                    Macro = macro.Name,
                    Arguments = macro.Parameters.ToDictionary(p => p, _ => string.Empty, StringComparer.Ordinal),
                }, at)) { Detail = "Macro" };
        }
    }

    /// <summary>
    /// Places a node (its path seeded with the palette point, as the AI layer's graphs
    /// place theirs) and appends it to the chain as one undoable edit.
    /// </summary>
    private void AddAction(ExecNode node, UiVec2 at)
    {
        var layer = ExecLayerState.Of(Actions);
        // The position is written before the command runs, so the node draws at the palette point
        // as soon as the edit lands.
        _workspace.Logic.Layout.Positions[new GraphNodeKey(MissionCanvasSource.CanvasIdOf(node.Id))] = new(at.X, at.Y);
        // The node is tagged with the open scope so it belongs to the chain shown on this canvas.
        var after = layer with { Nodes = [.. layer.Nodes, node with { Scope = OpenScopeKey }] };
        _workspace.Execute(new SetActionsCommand($"Add {MissionCanvasSource.TitleOf(node.Kind)}",
            _workspace.Logic.Layout, layer, after));
    }

    /// <summary>
    /// A node id the chain does not already use: the first free 'a'+number, stable
    /// across rebuilds of the list (the same scheme
    /// <see cref="AiLayerState.NodeId"/> uses).
    /// </summary>
    private string NewActionId()
    {
        var used = Actions.Nodes.Select(n => n.Id).ToHashSet();
        // Starting at the count plus one usually finds a free id at once; the loop steps past ids
        // still taken, e.g. with a1, a2 and a3 used it yields a4, and with a1, a3 and a4 used it
        // tries a4, then a5.
        var n = used.Count + 1;
        while (used.Contains(string.Create(CultureInfo.InvariantCulture, $"a{n}")))
        {
            n++;
        }
        return string.Create(CultureInfo.InvariantCulture, $"a{n}");
    }

    /// <summary>
    /// Wires out of an action node as one undoable edit: a condition node's output
    /// drives a task's condition level, and an action's exec output runs another
    /// action (a wire already there is not added twice). A wire that cannot be made
    /// says so instead of failing quietly.
    /// </summary>
    private bool ActionLink(string fromNode, string fromPin, string toNode, string toPin)
    {
        var from = MissionCanvasSource.ActionIdOf(fromNode);
        if (from is null)
        {
            // When neither end is an action the link is reported as not handled so another handler
            // can take it; when only the far end is an action it is reported as handled without
            // any edit.
            return MissionCanvasSource.ActionIdOf(toNode) is not null;
        }
        var layer = ExecLayerState.Of(Actions);
        if (fromPin == "drives")
        {
            // A condition node feeding a task's condition level.
            var drive = layer.Nodes.First(n => n.Id == from);
            var nodes = layer.Nodes.Select(n => n.Id == from
                ? drive with { Target = new GraphNodeKey(toNode), TargetPin = toPin }
                : n).ToArray();
            _workspace.Execute(new SetActionsCommand("Make a condition hold", _workspace.Logic.Layout, layer,
                layer with { Nodes = nodes }));
            return true;
        }
        var to = MissionCanvasSource.ActionIdOf(toNode);
        // A wire into a pin other than "in", into something that is not an action, or back into
        // its own node is refused; true is still returned, so the canvas does not try the link
        // elsewhere.
        if (to is null || toPin != "in" || to == from)
        {
            _notify("An action's exec output runs another action: wire it to that action's exec input.", true);
            return true;
        }
        var wire = new ExecWire(from, fromPin, to);
        // Equal wires are skipped, so repeating a connection adds neither a duplicate wire nor an
        // empty undo step.
        if (!layer.Wires.Contains(wire))
        {
            _workspace.Execute(new SetActionsCommand("Wire actions", _workspace.Logic.Layout, layer,
                layer with { Wires = [.. layer.Wires, wire] }));
        }
        return true;
    }

    /// <summary>
    /// Removes action links (a connection flipped end for end) as one undoable edit:
    /// on a node the link leaves the link's chain edge; on a condition's output it
    /// clears the expression node's drive and lets the spec's raw condition stand.
    /// </summary>
    private bool ActionUnlink(string nodeId, string pinId)
    {
        var layer = ExecLayerState.Of(Actions);
        if (MissionCanvasSource.ActionIdOf(nodeId) is { } id)
        {
            // On an action node the link is the chain edge: drop just that connection.
            var kept = layer.Wires.Where(w => w.From != id || w.Pin != pinId).ToArray();
            // A node keeps no edges of its own (a branch's true and false sides are wires on its
            // pins too), so dropping the wire is the whole edit.
            _workspace.Execute(new SetActionsCommand("Unwire action", _workspace.Logic.Layout, layer,
                layer with { Wires = kept }));
            return true;
        }
        // Otherwise the pin is a condition input on a task, and any node driving it is let go.
        if (layer.Nodes.Any(n => n.Target == new GraphNodeKey(nodeId) && n.TargetPin == pinId))
        {
            var nodes = layer.Nodes.Select(n => n.Target == new GraphNodeKey(nodeId) && n.TargetPin == pinId
                ? n with { Target = null, TargetPin = null }
                : n).ToArray();
            _workspace.Execute(new SetActionsCommand("Unwire action", _workspace.Logic.Layout, layer,
                layer with { Nodes = nodes }));
        }
        // A cleared drive still returns false, so the canvas goes on to handle the unlink itself.
        return false;
    }

    /// <summary>
    /// Deletes action nodes and every action link either end of which they carried, as
    /// one undoable edit;
    /// what is not an action (events place mission events, not graph nodes) is handed
    /// back as not handled.
    /// </summary>
    private IReadOnlyCollection<string> ActionDelete(IReadOnlyCollection<string> ids)
    {
        var gone = ids.Select(MissionCanvasSource.ActionIdOf).OfType<string>().ToHashSet();
        if (gone.Count > 0)
        {
            var layer = ExecLayerState.Of(Actions);
            _workspace.Execute(new SetActionsCommand(gone.Count == 1 ? "Delete action" : "Delete actions",
                _workspace.Logic.Layout, layer,
                layer with
                {
                    Nodes = layer.Nodes.Where(n => !gone.Contains(n.Id)).ToArray(),
                    Wires = layer.Wires.Where(w => !gone.Contains(w.From) && !gone.Contains(w.To)).ToArray(),
                }));
        }
        // Ids that are not actions go back to the caller; an action that was deleted is not among
        // them.
        return ids.Where(i => MissionCanvasSource.ActionIdOf(i) is null).ToArray();
    }

    /// <summary>
    /// The action node's text values: a condition, a call, a delay's seconds, or a
    /// macro argument, opened with the action's own current value.
    /// </summary>
    private bool ActionValue(string nodeId, string pinId)
    {
        if (MissionCanvasSource.ActionIdOf(nodeId) is not { } id
            || Root is not { } root
            || Actions.Nodes.Find(n => n.Id == id) is not { } node)
        {
            return false;
        }
        string current;
        Func<string, ExecNode?> set;
        if (pinId == "condition")
        {
            current = node.Condition;
            set = text => node with { Condition = text };
        }
        else if (pinId == "call")
        {
            current = node.Call;
            set = text => node with { Call = text };
        }
        else if (pinId == "seconds")
        {
            current = node.Seconds.ToString(CultureInfo.InvariantCulture);
            set = text =>
                double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && seconds >= 0
                    ? node with { Seconds = seconds } : null;
        }
        else if (pinId.StartsWith("arg:", StringComparison.Ordinal))
        {
            var parameter = pinId["arg:".Length..];
            current = node.Arguments.GetValueOrDefault(parameter, string.Empty);
            // The arguments are copied into a new ordinal dictionary, so the earlier state kept
            // for undo keeps its own values.
            set = text => node with { Arguments = new Dictionary<string, string>(node.Arguments, StringComparer.Ordinal) { [parameter] = text } };
        }
        else
        {
            return false;
        }
        var palette = CommandPalette.Open(root, [], pinId == "seconds" ? "Seconds to wait" : "Level-expression text, as a task's condition reads");
        palette.Typed = text =>
        {
            // While set returns null the palette shows no entry to pick.
            if (set(text.Trim()) is not { } changed)
            {
                return null;
            }
            return new PaletteEntry($"Set to {text.Trim()}", () =>
            {
                // The layer is read again when the entry is picked, so edits made while the
                // palette was open are kept; only this node is replaced, with the value built from
                // it when the text was typed.
                var layer = ExecLayerState.Of(Actions);
                _workspace.Execute(new SetActionsCommand("Edit action", _workspace.Logic.Layout, layer,
                    layer with { Nodes = layer.Nodes.Select(n => n.Id == id ? changed : n).ToArray() }));
            });
        };
        // The palette opens showing the current value so it can be changed rather than typed
        // again.
        palette.Query = current;
        return true;
    }

    /// <summary>
    /// Collapses the selected run of a chain into one macro node and saves the macro
    /// with the project; expanding puts the macro's chain back where it was.
    /// </summary>
    private void CollapseToMacro()
    {
        if (Root is not { } root)
        {
            return;
        }
        // Only action ids are kept; events in the selection are dropped.
        var ids = _canvas.Selected.Select(MissionCanvasSource.ActionIdOf).OfType<string>().ToArray();
        if (ids.Length == 0)
        {
            _notify("Select the action nodes to collapse first (an event stays out: it starts its own chain).", false);
            return;
        }
        // A name that trims to empty offers no entry, so a macro never gets a blank name.
        CommandPalette.Open(root, [], "The macro's name").Typed = text => text.Trim().Length == 0
            ? null : new PaletteEntry($"Collapse into macro {text.Trim()}", () => Collapse(ids, text.Trim()));
    }

    /// <summary>
    /// One edit: the chain loses the run, gains the macro node where the run was, the
    /// macro is saved with the project, and its recorded positions move where it
    /// stands.
    /// </summary>
    private void Collapse(string[] ids, string name)
    {
        // The id is taken before the collapse so the macro node gets an id the chain does not
        // already use.
        var id = NewActionId();
        // Collapse gives nothing when no selected id can go into a macro, and then neither the
        // macro nor the chain changes.
        if (ExecMacroEdits.Collapse(Actions, ids, name, id) is not (var macro, var after))
        {
            _notify("Nothing selected can go in a macro: an event starts its own chain.", true);
            return;
        }
        // The macro is saved before the chain changes, so a failed save leaves the graph as it
        // was.
        try
        {
            Macros.Save(macro);
        }
        catch (IOException error)
        {
            _notify($"The macro could not be saved: {error.Message}", true);
            return;
        }
        // The macro node lands where the top-left of the steps it now holds stood.
        var layout = _workspace.Logic.Layout;
        // Of the positions, the one with the smallest X plus Y is used; a step without a recorded
        // position counts as the origin.
        var where = ids.Select(i => layout.Positions.GetValueOrDefault(new GraphNodeKey(MissionCanvasSource.CanvasIdOf(i))))
            .MinBy(p => p.X + p.Y);
        layout.Positions[new GraphNodeKey(MissionCanvasSource.CanvasIdOf(id))] = where;
        _workspace.Execute(new SetActionsCommand($"Collapse to macro {name}", layout,
            ExecLayerState.Of(Actions), after));
        _notify($"Collapsed into macro {name}, saved with the project; it is in the palette for every mission graph.", false);
    }

    /// <summary>
    /// Replaces a macro node with the chain its macro holds (the collapse run through
    /// backwards), laid out where the macro node stood.
    /// </summary>
    private bool ExpandMacro(string nodeId)
    {
        if (MissionCanvasSource.ActionIdOf(nodeId) is not { } id
            || Actions.Nodes.Find(n => n.Id == id) is not { Kind: Exec.Macro } node)
        {
            return false;
        }
        // A macro missing from the library and a failed expand give the same notice; true is still
        // returned so no other handler acts on the node.
        if (!Macros.Load().TryGetValue(node.Macro, out var macro) || ExecMacroEdits.Expand(Actions, id, macro) is not (var after, var instance))
        {
            _notify($"The macro {node.Macro} is not in this project.", true);
            return true;
        }
        var layout = _workspace.Logic.Layout;
        var at = layout.Positions.GetValueOrDefault(new GraphNodeKey(nodeId));
        // The expanded steps are placed in a row 260 units apart from the macro node's spot, e.g.
        // from (100, 40) the steps go to (100, 40), (360, 40) and (620, 40).
        for (var i = 0; i < instance.Count; i++)
        {
            layout.Positions[new GraphNodeKey(MissionCanvasSource.CanvasIdOf(instance[i]))] = new(at.X + i * 260, at.Y);
        }
        _workspace.Execute(new SetActionsCommand($"Expand macro {node.Macro}", layout,
            ExecLayerState.Of(Actions), after));
        return true;
    }
}
