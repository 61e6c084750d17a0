using System.Globalization;
using FentaTec.Editor.Core.Graphs;
using FentaTec.Core.Graphics;
using FentaTec.Editor.Core.Missions;
using FentaTec.Host.Editor;
using FentaTec.Core.Collections;
using FentaTec.UI;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Panels;

/// <summary>The mission's logic as a node graph: a tree of graphs on the left, the selected graph's nodes on the right.</summary>
internal sealed partial class GraphPanel : EditorElement
{
    /// <summary>Every open AI script by its path in the package.</summary>
    private readonly Dictionary<string, AiScript> _aiScripts = new(StringComparer.OrdinalIgnoreCase);
    private string _query = string.Empty;
    private readonly List<GraphRow> _roots = [];
    private readonly Dictionary<string, GraphRow> _rows = new(StringComparer.Ordinal);
    private readonly Selection<GraphRow> _listSelection = new();
    private readonly List<GraphPlace> _back = [];
    private readonly Stack<GraphPlace> _forward = new();
    /// <summary>The nodes last copied, and where each sat, so the paste can put the shape back.</summary>
    private readonly Dictionary<int, GraphPoint> _copiedAt = new();
    private bool _stale = true;

    public GraphPanel(EditorTheme theme, IEditorHost host, MissionWorkspace workspace, Func<IReadOnlyList<MissionIssue>> issues, Action<string, bool> notify)
        : base(theme)
    {
        _host = host;
        _workspace = workspace;
        _issues = issues;
        _notify = notify;
        _canvas = new NodeCanvas(theme, new EmptySource());
        _list = new TreeView<GraphRow>(theme, new TreeSource<GraphRow>
        {
            Roots = () => _roots,
            Children = row => row.Children,
            HasChildren = row => row.Children.Count > 0,
            Parent = row => row.Parent,
            Label = row => row.Title,
            Icon = row => row.AiScope != null ? KitIcon.Bolt
                : row.AiPath != null ? KitIcon.Script
                : row.Key == "ai" ? KitIcon.Folder
                : row.Scope is { IsGated: true } ? KitIcon.Lock
                : KitIcon.Graph,
            Tint = row => (row.AiScope != null ? row.AiScope == _aiScope : _aiScope == null && row.Scope?.Key == _scopeKey)
                ? theme.Accent
                : null,
        }, _listSelection)
        {
            AllowDrag = false,
        };

        _find = new TextField(theme) { Placeholder = "Find graphs: StatusMessage, AreaActivate…", SelectAllOnFocus = false };
        _find.TextChanged += text =>
        {
            _query = text.Trim();
            // A new query clears the cached scope listing so the tree is rebuilt against it.
            _listedScopes = null;
            _stale = true;
        };

        _allPins = new Button(theme, "Show All Pins", KitIcon.None)
        {
            IsToggle = true,
            Style = ButtonStyle.Flat,
            Tooltip = "Draw every output, not only the ones something reads, to wire a new one",
        };
        _allPins.Clicked += () =>
        {
            // The button toggles its own checked state, then marks the graph stale so the pins are
            // drawn again.
            _allPins.IsChecked = !_allPins.IsChecked;
            _stale = true;
        };
        _frameAll = new Button(theme, "Frame All", KitIcon.Expand) { Style = ButtonStyle.Flat, Tooltip = "Fit the whole graph in view (Home)" };
        _backButton = new Button(theme, string.Empty, KitIcon.ArrowLeft) { Style = ButtonStyle.Flat, Tooltip = "Back to the graph before (Alt+Left, mouse back)" };
        _forwardButton = new Button(theme, string.Empty, KitIcon.ArrowRight) { Style = ButtonStyle.Flat, Tooltip = "Forward again (Alt+Right, mouse forward)" };
        _backButton.Clicked += GoBack;
        _forwardButton.Clicked += GoForward;
        _comment = new Button(theme, "Comment", KitIcon.None) { Style = ButtonStyle.Flat, Tooltip = "Put a comment round the selected nodes" };
        _collapse = new Button(theme, "Collapse to Macro", KitIcon.None)
        {
            Style = ButtonStyle.Flat,
            Tooltip = "Make the selected action nodes a project macro, one node in their place (double-click it to expand)",
        };
        _collapse.Clicked += CollapseToMacro;
        _frameAll.Clicked += () => _canvas.Frame(null);
        _comment.Clicked += CommentSelection;

        foreach (var child in new UiElement[] { _find, _list, _canvas, _backButton, _forwardButton, _allPins, _frameAll, _comment, _collapse })
        {
            AddChild(child);
        }

        _listSelection.Changed += () =>
        {
            // An AI script row opens the script and skips the mission scope handling below.
            if (_listSelection.Primary is { AiPath: { } path, AiScope: { } script })
            {
                OpenAi(path, script);
                return;
            }

            if (_listSelection.Primary?.Scope is { } scope)
            {
                // Leaving an AI script before opening a scope lets the canvas show the mission
                // graph again.
                CloseAi();
                _stale = true;
                Open(scope.Key);
            }
        };

        workspace.Changed += () => _stale = true;
        workspace.Saving += SaveAiScripts;
        workspace.BeforeSave += CompileActions;
        workspace.Logic.Changed += () => _stale = true;
        workspace.Selection.Changed += FollowWorkspaceSelection;

        _canvas.SelectionChanged += LeadWorkspaceSelection;
        _canvas.MoveRequested += Move;
        _canvas.FrameMoveRequested += MoveFrame;
        _canvas.LinkRequested += Link;
        _canvas.UnlinkRequested += Unlink;
        _canvas.LinkDroppedOnEmpty += OpenSearchFromPin;
        _canvas.DeleteRequested += Delete;
        _canvas.CommentRequested += CommentSelection;
        _canvas.ValueClicked += ValueClicked;
        _canvas.FindRequested += OpenFind;
        _canvas.CopyRequested += Copy;
        _canvas.PasteRequested += Paste;
        _canvas.DuplicateRequested += Duplicate;
        _canvas.BackRequested += GoBack;
        _canvas.ForwardRequested += GoForward;
        _canvas.FrameResizeRequested += ResizeFrame;
        _canvas.FrameContextRequested += OpenFrameMenu;
        _canvas.RerouteAddRequested += AddReroute;
        _canvas.RerouteMoveRequested += MoveReroute;
        _canvas.RerouteRemoveRequested += RemoveReroute;
        _canvas.DoubleClicked += (node, at) =>
        {
            if (node == null)
            {
                OpenAddTask(at);
                return;
            }

            // In an AI script, double-clicking a node edits its value; macro expansion and jumping
            // to a node's home apply only to mission graphs.
            if (_ai != null)
            {
                AiEditValue(node, at);
                return;
            }

            if (!ExpandMacro(node))
            {
                OpenHomeOf(node);
            }
        };
        // A context request on the canvas opens the add-task search at the click, the same as a
        // double-click on empty space.
        _canvas.ContextRequested += (_, at) => OpenAddTask(at);
    }

    private float Bar => Theme.ControlHeight + Theme.Px(10);

    private float ListWidth => Theme.Px(230);

    private MissionGraph Graph => _workspace.Logic.Graph;

    /// <summary>Selects and frames the first node of the open graph whose title holds <paramref name="title"/>.</summary>
    public bool SelectNamed(string title)
    {
        // The open graph is refreshed first so the search sees current nodes.
        Refresh();
        var node = _canvas.Source.Nodes.FirstOrDefault(n => n.Title.Contains(title, StringComparison.OrdinalIgnoreCase));
        if (node == null)
        {
            return false;
        }

        _canvas.Select([node.Id]);
        _canvas.Frame([node.Id]);
        // Selecting through the canvas here does not go through its selection event, so the
        // workspace selection is updated by hand.
        LeadWorkspaceSelection();
        return true;
    }

    /// <summary>Opens the graph titled <paramref name="name"/>, else the first whose title holds it, else an AI script
    /// of that name.</summary>
    public bool OpenNamed(string name)
    {
        var scopes = _workspace.Logic.Scopes;
        // An exact title match, ignoring case, wins over the first title that merely contains the
        // name.
        var scope = scopes.FirstOrDefault(s => s.Title.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? scopes.FirstOrDefault(s => s.Title.Contains(name, StringComparison.OrdinalIgnoreCase));
        if (scope == null)
        {
            return OpenAiNamed(name);
        }

        CloseAi();
        _stale = true;
        Open(scope.Key);
        // Without a row for the key, the list selection is set to null.
        _listSelection.Set(_rows.GetValueOrDefault(scope.Key));
        return true;
    }

    public void Open(string key)
    {
        // Reopening the graph already shown returns early, so it adds no history entry and keeps
        // the current framing.
        if (key == _scopeKey)
        {
            return;
        }

        // The place is recorded in history before the scope key changes.
        Arrive(new GraphPlace(key, null, null));
        _scopeKey = key;
        _stale = true;
        _frameWanted = true;
        _list.Invalidate();
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

    /// <summary>Puts the selected tasks on the clipboard as text, and remembers where each copied node sat so a paste
    /// can keep the shape. A task nested under another selected one goes with its parent rather than on its own. An AI
    /// script's nodes are not copied.</summary>
    private void Copy(IReadOnlyCollection<string> ids)
    {
        if (_ai != null)
        {
            _notify("Copy and paste work on mission graphs; an AI script's nodes are edited in place.", false);
            return;
        }

        var document = _workspace.Document;
        var copied = Copied(ids);
        if (document == null || copied is not { Length: > 0 })
        {
            return;
        }

        // Positions from an earlier copy are dropped so a later paste never places nodes by a
        // stale shape.
        _copiedAt.Clear();
        foreach (var task in copied.SelectMany(task => task.SelfAndSubtree()).Where(task => task.Id >= 0))
        {
            // Tasks with no stored layout position are left out here and are staggered from the
            // click on paste.
            if (_workspace.Logic.Layout.Positions.TryGetValue(KeyOf(task.Id), out var point))
            {
                _copiedAt[task.Id] = point;
            }
        }

        // The text goes to the clipboard after the positions are recorded; a paste matches them
        // through the old ids that ReadTasksAsNew reports.
        _host.ClipboardText = document.WriteTasks(copied);
        _notify(copied.Length == 1 ? $"Copied {copied[0]}." : $"Copied {copied.Length} tasks.", false);
    }

    /// <summary>Plants the clipboard's tasks with their top-left corner at <paramref name="at"/>, as ids unused in this
    /// mission, each its own node; pasting the same text twice plants two tasks and never a link between them. A
    /// subtree pastes whole, a child under the pasted copy of its parent, and a node copied with its position keeps its
    /// place relative to the others.</summary>
    private void Paste(UiVec2 at)
    {
        if (_ai != null || _workspace.Document is not { } document)
        {
            return;
        }

        MissionTask[] tasks;
        PastedTasks pasted;
        IReadOnlyDictionary<int, int> from;
        try
        {
            // A clipboard with no text is read as an empty string, which yields no tasks and the
            // "does not hold tasks" message.
            pasted = document.ReadTasksAsNew(_host.ClipboardText ?? string.Empty, out from);
            if (pasted.Tasks.Count == 0)
            {
                _notify(pasted.Skipped.Count > 0
                    ? $"This mission has no {string.Join(", ", pasted.Skipped.Distinct())} to paste."
                    : "The clipboard does not hold tasks.", true);
                return;
            }

            tasks = pasted.Tasks.ToArray();
        }
        catch (FentaTec.Scripting.Qsc.QscParseException)
        {
            _notify("The clipboard does not hold tasks.", true);
            return;
        }

        // Where each lands: the copied place shifted so the copied shape's top-left corner reaches the click; nodes
        // pasted without a copied place stagger in order from the click so they do not land on top of each other.
        var copieds = from o in @from.Values where _copiedAt.ContainsKey(o) select _copiedAt[o];
        // When no pasted task has a copied place, both minima fall back to zero, so only the
        // staggered placement applies.
        var minX = copieds.Any() ? copieds.Min(p => p.X) : 0;
        var minY = copieds.Any() ? copieds.Min(p => p.Y) : 0;
        var unplaced = 0;
        // Only ids of zero or more get a position, matching the filter used when copying, since
        // layout keys are built from the task id.
        foreach (var task in tasks.SelectMany(task => task.SelfAndSubtree()).Where(task => task.Id >= 0))
        {
            // Example: copied nodes at (100, 50) and (160, 90), pasted at (300, 200), land at
            // (300, 200) and (360, 240); the top-left corner of the shape meets the click.
            var point = from.TryGetValue(task.Id, out var was) && _copiedAt.TryGetValue(was, out var shape)
                ? new GraphPoint(at.X + shape.X - minX, at.Y + shape.Y - minY)
                : new GraphPoint(at.X + 40 * unplaced, at.Y + 40 * unplaced++);
            _workspace.Logic.Layout.Positions[KeyOf(task.Id)] = point;
        }

        // At the end of the open graph's container task, else of the document's first task; one history entry for the
        // batch.
        var node = _source?.Scope.Container is { } key && Graph?.Nodes.GetValueOrDefault(key) is TaskGraphNode shown
            ? shown.Task
            : document.RootTasks.FirstOrDefault();
        // Insertion goes after the container's last child; with no container task the index is the
        // document's statement count.
        var location = new TaskLocation(node, node?.Children.Count ?? document.Statements.Count);
        // Wrapping the inserts in one transaction makes a single undo remove the whole paste.
        using (_workspace.History.BeginTransaction(tasks.Length == 1 ? $"Paste {tasks[0]}" : $"Paste {tasks.Length} tasks"))
        {
            foreach (var task in tasks)
            {
                _workspace.Execute(new InsertTaskCommand(document, task, location));
                // Each task goes one index past the last so the pasted tasks keep their clipboard
                // order.
                location = location with { Index = location.Index + 1 };
            }
        }

        _workspace.Selection.Set(tasks);
        if (pasted.Skipped.Count > 0)
        {
            _notify($"Pasted {tasks.Length}; left out what this mission does not declare ({string.Join(", ", pasted.Skipped.Distinct())}).", false);
        }
    }

    /// <summary>Copies then pastes, so a selection duplicates a little below and to the right of where it is.</summary>
    private void Duplicate(IReadOnlyCollection<string> ids)
    {
        if (_ai != null || Copied(ids) is not { Length: > 0 })
        {
            return;
        }

        Copy(ids);
        // Copy can put tasks on the clipboard yet record no positions; without any, the offset
        // below has no anchor, so nothing is pasted.
        if (_copiedAt.Count == 0)
        {
            return;
        }

        // The paste point is the copied shape's top-left plus 40 on each axis, so the duplicate's
        // shape is shifted 40 right and 40 down.
        const float offset = 40;
        Paste(new UiVec2(
            (float)_copiedAt.Values.Min(p => p.X) + offset,
            (float)_copiedAt.Values.Min(p => p.Y) + offset));
    }

    /// <summary>The tasks <paramref name="ids"/> name, stripped of those nested in another of them, so a subtree is
    /// copied once.</summary>
    private MissionTask[] Copied(IReadOnlyCollection<string> ids)
    {
        if (Graph is not { } graph)
        {
            // Null rather than an empty array when no graph is loaded; callers test with a Length
            // pattern, which fails on null.
            return null;
        }

        var tasks = ids
            .Select(id => graph.Nodes.GetValueOrDefault(new GraphNodeKey(id)))
            .OfType<TaskGraphNode>()
            .Select(node => node.Task)
            .ToList();
        // A task is kept only if no other selected task is among its ancestors, because copying
        // the ancestor carries its whole subtree.
        return tasks.Where(task => !tasks.Any(other => !ReferenceEquals(other, task) && Within(task, other))).ToArray();
    }

    /// <summary>True if <paramref name="task"/> sits under <paramref name="ancestor"/> in the tree.</summary>
    private static bool Within(MissionTask task, MissionTask ancestor)
    {
        for (var at = task.Parent; at != null; at = at.Parent)
        {
            if (ReferenceEquals(at, ancestor))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Task nodes are keyed "t" plus the id in invariant culture, so the same id always makes the
    /// same key whatever the locale.
    /// </summary>
    private static GraphNodeKey KeyOf(int id) => new(string.Create(CultureInfo.InvariantCulture, $"t{id}"));
}
