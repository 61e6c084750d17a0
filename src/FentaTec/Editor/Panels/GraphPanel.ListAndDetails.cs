/*
 * Lays out and paints the graph panel: a searchable scope list on the left, a toolbar and canvas
 * on the right, and a hint bar along the bottom. Each arrange pass calls Refresh, which rebuilds
 * the list when the workspace hands over a new scope list and rebuilds the canvas source when
 * _stale is set. It then calls RebuildDetails, which sends the single selected node's details to
 * the workspace. Selection flows both ways between canvas and workspace, and _syncingSelection
 * stops each direction from echoing back. A pending frame request waits until the canvas has both
 * a size and nodes.
 */
using System.Globalization;
using FentaTec.Core.Collections;
using FentaTec.Core.Diagnostics;
using FentaTec.Editor.Core.Graphs;
using FentaTec.Editor.Core.Missions;
using FentaTec.Host.Editor;
using FentaTec.Scripting.Vocabulary;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.Editor.Panels;

/// <summary>
/// The mission, logic and method graphs, looked at in one place.
/// </summary>
internal sealed partial class GraphPanel : EditorElement
{
    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        // Refresh runs before placement so the list and canvas are laid out with this pass's
        // sources.
        Refresh();
        _find.Place(context, new UiRect(contentRect.X + Theme.Px(6f), contentRect.Y + Theme.Px(5f), ListWidth - Theme.Px(12f), Theme.ControlHeight));
        _list.Place(context, UiRect.FromEdges(contentRect.X, contentRect.Y + Bar, contentRect.X + ListWidth, contentRect.Bottom - Theme.RowHeight));

        float x = contentRect.X + ListWidth + 1f;
        float gap = Theme.Px(6f);
        float cursor = x + gap;
        float y = contentRect.Y + Theme.Px(5f);
        // Back and forward are enabled only while their history stacks hold entries.
        _backButton.IsEnabled = _back.Count > 0;
        _forwardButton.IsEnabled = _forward.Count > 0;
        foreach (Button control in new[] { _backButton, _forwardButton, _frameAll, _comment, _collapse, _allPins })
        {
            // A button with no text gets a square slot one control height wide; otherwise its
            // width is the text width plus padding, 44 px for _frameAll and 24 px for the rest,
            // both scaled. A 40 px label on an ordinary button takes 64 px at scale 1.
            float width = control.Text.Length == 0 ? Theme.ControlHeight : Theme.Font.MeasureWidth(control.Text, Theme.TextSize) + Theme.Px(control == _frameAll ? 44f : 24f);
            control.Place(context, new UiRect(cursor, y, width, Theme.ControlHeight));
            cursor += width + Theme.Px(4f);
        }
        float right = contentRect.Right;
        _canvas.Place(context, UiRect.FromEdges(x, contentRect.Y + Bar, right, contentRect.Bottom - Theme.RowHeight));
        // This runs after Refresh because the details key reads _source and the canvas selection
        // as they now stand.
        RebuildDetails();

        if (_frameWanted)
        {
            if (_canvas.Bounds.Width > 0f)
            {
                // Wait for the canvas to have a size to fit into, and for the source to have nodes
                // to fit.
                if (_canvas.Source is { Nodes.Count: > 0 } source)
                {
                    // The flag is cleared before framing so a request frames once, not on every
                    // pass.
                    _frameWanted = false;
                    _canvas.Frame(null);
                    if (_canvas.Zoom < 0.9f * Theme.Scale)
                    {
                        // A wide canvas hasn't room to be readable from the middle outward (frame's
                        // centre); it has from the *left*.
                        float minX = source.Nodes.Min(n => n.Position.X), minY = source.Nodes.Min(n => n.Position.Y);
                        // Canvas size converted to unscaled graph units. Nodes are kept if they
                        // lie within that span of the top-left node, less 220 by 120. For a
                        // 1200×600 canvas at scale 1 with minimum 0,0, that means nodes with X <
                        // 980 and Y < 480.
                        float spanX = _canvas.Bounds.Width / Theme.Scale, spanY = _canvas.Bounds.Height / Theme.Scale;
                        _canvas.Frame(new List<string>(source.Nodes.Where(n => n.Position.X < minX + spanX - 220f && n.Position.Y < minY + spanY - 120f).Select(n => n.Id)));
                    }
                }
            }
        }
    }

    protected override void OnDraw(UiPainter painter)
    {
        // Background first, then a 1 px divider at the list's right edge.
        painter.FillRect(Bounds, Theme.Panel);
        painter.FillRect(new UiRect(Bounds.X + ListWidth, Bounds.Y, 1f, Bounds.Height), Theme.Border);

        UiRect bar = UiRect.FromEdges(Bounds.X, Bounds.Bottom - Theme.RowHeight, Bounds.Right, Bounds.Bottom);
        painter.FillRect(bar, Theme.Chrome);
        EditorDraw.Label(painter, Theme, Explain(), bar with { X = bar.X + Theme.Px(8f), Width = bar.Width - Theme.Px(16f) }, Theme.TextMuted);

        // Where AI has put you — the error says "in event-chain 'x'", which is useless until the
        // script can be opened on that graph, and that's this.
        if (_ai is not null)
        {
            // The breadcrumb starts right of _allPins, the last toolbar button. An open AI
            // script's breadcrumb wins over the mission scope's.
            float breadcrumbX = _allPins.Bounds.Right + Theme.Px(16f);
            EditorDraw.Label(painter, Theme, AiBreadcrumb(), new UiRect(breadcrumbX, _allPins.Bounds.Y, Bounds.Right - breadcrumbX - Theme.Px(8f), Theme.ControlHeight), Theme.Text);
        }
        else if (_source?.Scope is { } scope)
        {
            float breadcrumbX = _allPins.Bounds.Right + Theme.Px(16f);
            EditorDraw.Label(painter, Theme, Breadcrumb(scope), new UiRect(breadcrumbX, _allPins.Bounds.Y, Bounds.Right - breadcrumbX - Theme.Px(8f), Theme.ControlHeight), Theme.Text);
        }

        if (_workspace.Document is null)
        {
            // Placeholder shown on the canvas side while no mission is open.
            EditorDraw.Label(painter, Theme, "Open a mission to see its logic.", new UiRect(Bounds.X + ListWidth + Theme.Px(16f), Bounds.Y + Bar + Theme.Px(16f), Bounds.Width, Theme.RowHeight), Theme.TextDisabled);
        }
    }

    /// <summary>
    /// Brings the list and the canvas up to the mission as it now stands: the list is built again
    /// when the scopes or the search changed, and the canvas when anything it draws did — the open
    /// AI script's scope, or the open mission scope (the first one when none is open yet).
    /// </summary>
    private void Refresh()
    {
        IReadOnlyList<GraphScope> scopes = _workspace.Logic.Scopes;
        // Compared by reference, so the list is rebuilt only when Scopes returns a different list
        // object. A new list also forces the canvas to rebuild.
        if (!ReferenceEquals(scopes, _listedScopes))
        {
            _listedScopes = scopes;
            BuildList(scopes);
            AppendAiRows();
            _stale = true;
        }

        if (!_stale)
        {
            return;
        }

        _stale = false;
        // When an AI script is open and RefreshAi reports it handled the canvas, the mission
        // source is left as it was.
        if (_aiOpen is not null && RefreshAi())
        {
            return;
        }

        _ai = null;
        // With no graph or no scopes the canvas gets an empty source and _source becomes null,
        // which the breadcrumb and details code treat as nothing open.
        if (Graph is not { } graph || scopes.Count == 0)
        {
            _source = null;
            _canvas.Source = new EmptySource();
            return;
        }

        // The first scope opens by itself, so a mission shows its logic without a pick.
        if (_scopeKey is null || scopes.All(s => s.Key != _scopeKey))
        {
            Open(scopes[0].Key);
            // Cleared again after Open, since the source is built just below in this same pass.
            _stale = false;
        }

        GraphScope scope = scopes.First(s => s.Key == _scopeKey);
        // The worst finding on each task is the one its node shows.
        Dictionary<MissionTask, MissionIssue> problems = _issues()
            .GroupBy(issue => issue.Task)
            .ToDictionary(group => group.Key, group => group.MaxBy(issue => issue.Severity)!);
        // References are titled by their home scope. The source also receives the first scope's
        // key, the all-pins toggle, and each task's worst issue; MaxBy keeps the first of equal
        // severities.
        _source = new MissionCanvasSource(graph, _workspace.Logic.Layout, scope,
            key => GraphScopes.HomeScope(scopes, key)?.Title, scopes[0].Key, _host.Vocabulary,
            _host.MissionText, _allPins.IsChecked, Theme, problems);
        _canvas.Source = _source;
    }

    /// <summary>The canvas's find key: the search over the list takes the typing.</summary>
    private void OpenFind() => Root?.SetFocus(_find);

    /// <summary>
    /// Rows are reused by key so a surviving scope keeps the same row object across rebuilds.
    /// </summary>
    private void BuildList(IReadOnlyList<GraphScope> scopes)
    {
        Dictionary<string, GraphRow> kept = new(StringComparer.Ordinal);
        _roots.Clear();

        foreach (GraphScope scope in scopes.Where(s => _query.Length == 0 || Matches(s)))
        {
            // A parent links only when no search is active and the parent's row was already added
            // earlier in the order. A scope listed before its parent becomes a root, and search
            // results are a flat list.
            GraphRow row = _rows.TryGetValue(scope.Key, out GraphRow? old) ? old : new GraphRow(scope.Key);
            row.Scope = scope;
            row.Title = scope.Title;
            row.Parent = _query.Length == 0 && scope.Parent is { } parent && kept.TryGetValue(parent, out GraphRow? up) ? up : null;
            row.Children.Clear();

            (row.Parent?.Children ?? _roots).Add(row);
            kept[scope.Key] = row;
        }

        // Forget the rows that went — a script reloads, and "the selected one vanished" has to
        // mean something. The keepers above are the ones that stayed; everything else is gone.
        _rows.Clear();
        // Only rows that passed the filter survive. Rows hidden by a search are dropped, and
        // clearing the search creates them anew.
        foreach ((string key, GraphRow row) in kept) { _rows[key] = row; }

        _list.Invalidate();
    }

    /// <summary>
    /// Case-insensitive match on the scope title, or on any member or referenced node: a task's
    /// type name or title, or an expression's text. An empty query skips this call in BuildList.
    /// </summary>
    private bool Matches(GraphScope scope) =>
        scope.Title.Contains(_query, StringComparison.OrdinalIgnoreCase) ||
        Graph is { } graph &&
        scope.Members.Concat(scope.References).Any(key => graph.Nodes.GetValueOrDefault(key) switch
        {
            TaskGraphNode task => task.Task.TypeName.Contains(_query, StringComparison.OrdinalIgnoreCase) ||
                                  GraphScopes.Title(task).Contains(_query, StringComparison.OrdinalIgnoreCase),
            ExpressionGraphNode expression => expression.Text.Contains(_query, StringComparison.OrdinalIgnoreCase),
            _ => false,
        });

    /// <summary>The graph a node is defined in, from where you are reading it.</summary>
    private string Breadcrumb(GraphScope scope)
    {
        List<string> path = [];
        // Walks up the parent chain, inserting each title at the front so the root comes first. A
        // scope with no row yields an empty string; during a search rows have no parent, so only
        // the scope's own title shows.
        for (GraphRow? row = _rows.GetValueOrDefault(scope.Key); row is not null; row = row.Parent) { path.Insert(0, row.Title); }
        return string.Join("  ›  ", path);
    }

    private void OpenHomeOf(string id)
    {
        // Acts only on ids that are references in the open scope. It then opens the referenced
        // node's home scope and selects and reveals its row.
        if (_source?.Scope.References.Contains(new GraphNodeKey(id)) != true) { return; }
        GraphScope? home = GraphScopes.HomeScope(_workspace.Logic.Scopes, new GraphNodeKey(id));
        if (home is null) { return; }

        Open(home.Key);
        _listSelection.Set(_rows.GetValueOrDefault(home.Key));
        _list.Reveal(_rows[home.Key]);
    }

    private string Explain()
    {
        // The general hint appears unless exactly one node is selected on a non-empty canvas.
        if (_canvas.Selected.Count != 1 || _canvas.Source.Nodes.Count == 0)
        {
            return "Pick a graph on the left. Drag from a pin to wire it; drop on empty canvas to search. Double-click a reference to open its graph.";
        }
        string id = _canvas.Selected.First();
        CanvasNode? node = _canvas.Source.Nodes.FirstOrDefault(n => n.Id == id);
        if (node is null) { return string.Empty; }
        // Priority is problem, then tooltip, then subtitle, then the bare title: a node titled
        // "Wait" with subtitle "Timer" and no tooltip shows "Wait (Timer)".
        return node.Problem ?? (node.Tooltip is { } tip ? $"{node.Title}: {tip}" : node.Subtitle is { } kind ? $"{node.Title} ({kind})" : node.Title);
    }

    /// <summary>Moves the graph to follow the workspace's selection, from anywhere.</summary>
    private void FollowWorkspaceSelection()
    {
        if (_syncingSelection || Graph is not { } graph) { return; }
        // Workspace tasks with no node in the graph are dropped.
        GraphNodeKey[] picked = _workspace.Selection.Items.Select(t => graph.TryGetNode(t, out TaskGraphNode? node) ? (GraphNodeKey?)node.Key : null).OfType<GraphNodeKey>().ToArray();

        // A single picked task outside the open scope opens its home scope. Refresh runs at once
        // so the canvas holds that node before Select.
        if (picked.Length == 1 && _source?.Scope.Members.Contains(picked[0]) != true)
        {
            GraphScope? scope = GraphScopes.HomeScope(_workspace.Logic.Scopes, picked[0]);
            if (scope is not null)
            {
                Open(scope.Key);
                Refresh();
            }
        }

        // Held while selecting so LeadWorkspaceSelection, if the canvas change reaches it, returns
        // early instead of writing back.
        _syncingSelection = true;
        _canvas.Select(picked.Select(k => k.Value));
        _syncingSelection = false;
    }

    /// <summary>Moves the workspace selection to follow the graph.</summary>
    private void LeadWorkspaceSelection()
    {
        if (_syncingSelection || Graph is not { } graph) { return; }
        _syncingSelection = true;
        // Only task nodes carry a workspace item; selected expression nodes drop out here.
        _workspace.Selection.Set(_canvas.Selected
            .Select(id => graph.Nodes.GetValueOrDefault(new GraphNodeKey(id)))
            .OfType<TaskGraphNode>()
            .Select(n => n.Task)
            .ToList());
        _syncingSelection = false;
    }

    /// <summary>The selected node's own settings, in the Inspector.</summary>
    private void RebuildDetails()
    {
        string? selected = _canvas.Selected.Count == 1 ? _canvas.Selected.First() : null;
        // The key joins the selected id with the hash codes of _ai and _source, so a rebuilt
        // source or AI view refreshes the details even when the same id stays selected.
        string key = $"{selected}|{_ai?.GetHashCode()}|{_source?.GetHashCode()}";
        if (key == _detailsFor) { return; }
        _detailsFor = key;

        // Nothing selected, or several, clears the details.
        if (selected is null) { _workspace.ShowDetails(null); return; }

        GraphNodeKey node = new(selected);

        // An AI script's own node; the mission's graphs are described below.
        if (_ai is not null && _aiOpen is { } script && _aiScope is { } scope && script.Graph.Nodes.ContainsKey(node))
        {
            _workspace.ShowDetails(new NodeDetails(key, grid => AiDetails(grid, script, scope, node)));
            return;
        }

        // A selected id not found in the mission graph also clears the details.
        if (Graph is not { } graph || graph.Nodes.GetValueOrDefault(node) is not { } found) { _workspace.ShowDetails(null); return; }
        _workspace.ShowDetails(new NodeDetails(key, grid => MissionDetails(grid, graph, found)));
    }

    /// <summary>
    /// Lists the node's non-exec inputs. A linked input with no value names its source node, or "a
    /// value" when that node is missing; the rest get a value editor.
    /// </summary>
    private void AiDetails(PropertyGrid grid, AiScript script, EventScope scope, GraphNodeKey key)
    {
        EventNodeView view = EventGraphView.Describe(script.Graph, scope, key);
        grid.Section(view.Title);
        grid.Text("Is", () => view.Subtitle);
        grid.Text("Does", () => view.Doc, tooltip: view.Doc);

        // Its own values, where the pin isn't wired: the same seam a mission's expression has.
        List<EventPinView> values = view.Inputs.Where(p => !p.IsExec).ToList();
        if (values.Count == 0) { return; }
        grid.Section("Inputs");
        foreach (EventPinView pin in values)
        {
            GraphPinRef input = new(key, pin.Id);
            if (pin.Value is null && script.Graph.Links.Any(l => l.To == input))
            {
                GraphNodeKey from = script.Graph.Links.First(l => l.To == input).From.Node;
                string source = script.Graph.Nodes.ContainsKey(from) ? EventGraphView.Describe(script.Graph, scope, from).Title : "a value";
                grid.Text(pin.Label, () => $"Wired from {source}", tooltip: "Unwire it (Alt-click the pin) to give it a value here.");
                continue;
            }

            // The getter describes the node again on each read, so the editor shows the value as
            // last stored.
            ScriptType type = PinType(script.Graph, input);
            ValueEditor(grid, pin.Label, type,
                () => EventGraphView.Describe(script.Graph, scope, key).Inputs.FirstOrDefault(p => p.Id == pin.Id)?.Value ?? string.Empty,
                text => SetAiValue(script, input, text));
        }
    }

    private void MissionDetails(PropertyGrid grid, MissionGraph graph, GraphNode node)
    {
        switch (node)
        {
            case TaskGraphNode task:
                grid.Section(GraphScopes.Title(task));
                // A negative task Id means no number is shown, only the type name.
                grid.Text("Is", () => task.Task.Id >= 0 ? $"{task.Task.TypeName} #{task.Task.Id}" : task.Task.TypeName);
                grid.Text("Settings", () => "In the Inspector, which follows the selection");
                break;

            // Expression details need an open source, since inline values live on its scope.
            case ExpressionGraphNode expression when _source is { } source:
                ExpressionNodeLabel label = ExpressionNodeText.Describe(expression, _host.Vocabulary);
                grid.Section(label.Title);
                grid.Text("Is", () => label.Subtitle);
                grid.Text("Does", () => label.Doc, tooltip: label.Doc);
                if (expression.Inputs.Count == 0) { break; }

                grid.Section("Inputs");
                for (int i = 0; i < expression.Inputs.Count; i++)
                {
                    GraphPinRef input = new(expression.Key, i.ToString(CultureInfo.InvariantCulture));
                    string pin = label.Inputs.ElementAtOrDefault(i) ?? input.Pin;
                    // An input is editable when it has an inline value or no incoming link. The
                    // getter reads through _source when called, not the source captured here. Pin
                    // labels fall back to the input's index.
                    if (source.Scope.Inline.TryGetValue(input, out _) || graph.SourceOf(input) is null)
                    {
                        ValueEditor(grid, pin, expression.Inputs[i].Type,
                            () => _source?.Scope.Inline.TryGetValue(input, out (GraphNodeKey, string) inline) == true ? inline.Item2 : string.Empty,
                            text => Insert(graph, input, expression.Owner, text));
                        continue;
                    }
                    // Linked inputs show only "Wired"; unwiring them makes them editable here.
                    grid.Text(pin, () => "Wired", tooltip: "Unwire it (Alt-click the pin) to give it a value here.");
                }
                break;
        }
    }
}
