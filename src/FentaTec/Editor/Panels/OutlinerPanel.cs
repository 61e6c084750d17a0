using FentaTec.Editor.Core.Missions;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Actions;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Panels;

/// A filterable hierarchy of the mission's objects.
internal sealed class OutlinerPanel : EditorElement
{
    private readonly TextField _search;
    private readonly TreeView<MissionTask> _tree;
    private readonly MissionWorkspace _workspace;
    public OutlinerPanel(EditorTheme theme, MissionWorkspace workspace, Func<MissionTask, bool> isHidden, Action<MissionTask> toggleHidden):
        base(theme)
    {
        _workspace = workspace;
        _search = new TextField(theme) { Placeholder = "Search objects", SelectAllOnFocus = false };
        // The lambda reads _tree when the text changes, not when it is created. The tree is
        // assigned on the next statement, before any text can be typed.
        _search.TextChanged += text => _tree.Filter = text;
        _tree = new TreeView<MissionTask>(theme, new TreeSource<MissionTask>
        {
            Roots = () => _workspace.Document?.RootTasks ?? Array.Empty<MissionTask>(),
            Children = task => task.Children,
            Parent = task => task.Parent,
            Label = TaskPresentation.Name,
            Icon = TaskPresentation.Icon,
            IconTint = task => EditorIcons.KindColour(TaskPresentation.Icon(task)),
            Detail = task => task.Label.Length == 0 ? null : task.TypeName,
            Dimmed = isHidden,
            RowButton = (task, hovered) =>
                isHidden(task) ? "visibility_off" : hovered ? "visibility" : null,
            RowButtonClicked = toggleHidden
        }, workspace.Selection);
        _tree.DropRequested += Drop;
        _tree.DeleteRequested += Delete;
        _tree.ItemActivated += task => Activated?.Invoke(task);
        _tree.ContextRequested += OpenMenu;
        // Any change to the workspace makes the tree rebuild its rows from the source delegates.
        workspace.Changed += _tree.Invalidate;
        AddChild(_search);
        AddChild(_tree);
    }

    /// Raised when the tree reports a task as activated rather than merely selected.
    public event Action<MissionTask>? Activated;

    /// The starter items offered under the empty-space menu's <c>Create</c> submenu and a row's
    /// <c>Create Child</c> submenu.
    ///
    /// The argument is the right clicked task — the empty-space menu passes <c>null</c>.
    public Func<MissionTask?, IEnumerable<MenuItem>>? CreateMenu { get; set; }

    /// Starts renaming <paramref name="task"/> inline, reporting the committed name to
    /// <paramref name="commit"/>.
    public void BeginRename(MissionTask task, Action<string> commit) =>
        _tree.BeginRename(task, task.Label, commit);

    /// Brings <paramref name="task"/> on screen and selects it.
    public void Reveal(MissionTask task) => _tree.Reveal(task);

    /// Removes <paramref name="tasks"/>' subtrees as one undo step. Descendants of another entry
    /// are skipped, as the subtree goes with it.
    public void Delete(IReadOnlyList<MissionTask> tasks)
    {
        var document = _workspace.Document;
        if (document is null || tasks.Count == 0)
        {
            return;
        }
        // Entries no longer in the document are dropped first, so a stale selection never produces
        // a remove command.
        var going = tasks.Where(document.Contains).ToArray();
        // Keeps only the outermost entries. Removing a parent already takes its subtree, so a
        // separate command for a descendant would act on a task that is gone.
        var roots = going.Where(task => !going.Any(other => other != task && IsAncestor(other, task))).ToArray();
        // If nothing is left to remove, no history transaction is opened, which keeps an empty
        // undo step out of the history.
        if (roots.Length == 0)
        {
            return;
        }
        // Every remove command runs inside this transaction, so one undo restores the whole
        // selection. The transaction ends when the method returns.
        using var _ = _workspace.History.BeginTransaction(roots.Length == 1
            ? $"Delete {TaskPresentation.Name(roots[0])}"
            : $"Delete {roots.Length} objects");
        foreach (var task in roots)
        {
            _workspace.Execute(new RemoveTaskCommand(document, task));
        }
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        var pad = Theme.Px(6);
        var search = new UiRect(contentRect.X + pad, contentRect.Y + pad, contentRect.Width - pad * 2, Theme.ControlHeight);
        _search.Place(context, search);
        // The tree fills the width edge to edge below the search field, while the search field is
        // inset by the padding on both sides.
        var tree = UiRect.FromEdges(contentRect.X, search.Bottom + pad, contentRect.Right, contentRect.Bottom);
        _tree.Place(context, tree);
    }

    protected override void OnDraw(UiPainter painter)
        => painter.FillRect(Bounds, Theme.Panel, UiBlend.Copy);

    protected override void OnUpdate(float elapsedSeconds)
    {
        // The empty-state message is refreshed every frame: a load error takes priority, then the
        // no-mission state, then a no-match message while a search is active.
        _tree.EmptyText = _workspace.Document is null
            ? _workspace.LoadError is { } error ? $"Could not read the mission: {error}" : "No mission open"
            : _search.Text.Length > 0 ? "No objects match" : "This mission has no objects";
    }

    /// Whether <paramref name="ancestor"/> is a strict ancestor of <paramref name="task"/>.
    private static bool IsAncestor(MissionTask ancestor, MissionTask task)
    {
        // Starts from the parent, so a task is never counted as its own ancestor.
        for (var parent = task.Parent; parent is not null; parent = parent.Parent)
        {
            if (parent == ancestor)
            {
                return true;
            }
        }
        return false;
    }

    /// Moves <paramref name="tasks"/> to a drop position — onto the target, before it, or after
    /// it — as one undo step.
    private void Drop(IReadOnlyList<MissionTask> tasks, MissionTask target, TreeDropPosition position)
    {
        var document = _workspace.Document;
        if (document is null)
        {
            return;
        }
        // All the moves in one drop share a transaction, so a multi-object move is undone in one
        // step.
        using (_workspace.History.BeginTransaction(tasks.Count == 1
            ? $"Move {TaskPresentation.Name(tasks[0])}"
            : $"Move {tasks.Count} objects"))
        {
            var offset = 0;
            foreach (var task in tasks)
            {
                // Dropping onto a task appends each moved task at the parent's current child
                // count. Because the count is read again per task, the tasks stay in the order
                // they were moved.
                var location = position == TreeDropPosition.Inside
                    ? new TaskLocation(target, target.Children.Count)
                    : AtSibling(document, task, target, position == TreeDropPosition.After, offset++);
                _workspace.Execute(new MoveTaskCommand(document, task, location));
            }
        }
        // Dropping onto a task expands it so the moved children are visible. Before and after
        // drops leave the target's expanded state as it was.
        _tree.SetExpanded(target, position == TreeDropPosition.Inside || _tree.IsExpanded(target));
    }

    /// The location a task lands at when dropped before or after a sibling — several multi‑
    /// selected tasks step down one index apiece so they stay together, in their moved order.
    private static TaskLocation AtSibling(
        MissionDocument document, MissionTask moving, MissionTask target, bool after, int offset)
    {
        var location = document.Locate(target);
        // Dropping after the target lands one slot past it. Each further task in the
        // multi-selection lands one more slot down, so a selection of three dropped after index 4
        // targets 5, 6 and 7.
        var index = location.Index + (after ? 1 + offset : 0);
        var current = document.Locate(moving);
        // A task taken from above the target in the same parent frees its slot before it is
        // reinserted, so every later index shifts up by one. For example, moving index 2 to just
        // after index 5 asks for 6 but lands at 5.
        if (current.Parent == location.Parent && current.Index < location.Index)
        {
            index--;
        }
        return location with { Index = index };
    }

    /// Opens the outliner's context menu — with a task row's own items, or an empty area's
    /// when right clicked beneath the tree's last row.
    private void OpenMenu(MissionTask? task, UiVec2 at)
    {
        // The menu needs the root element for its actions and popup layer, so nothing opens while
        // the panel is detached.
        if (Root is not { } root)
        {
            return;
        }
        var actions = root.Actions;
        if (task is null)
        {
            MenuPopup.OpenAt(root, at, new[]
            {
                MenuItem.Submenu("Create", CreateMenu?.Invoke(null) ?? Array.Empty<MenuItem>()),
                MenuItem.Separator,
                MenuItem.For(actions["edit.paste"]),
                MenuItem.For(actions["edit.show-all"])
            });
            return;
        }
        MenuPopup.OpenAt(root, at, new[]
        {
            MenuItem.For(actions["edit.cut"]),
            MenuItem.For(actions["edit.copy"]),
            MenuItem.For(actions["edit.paste"]),
            MenuItem.For(actions["edit.paste-child"]),
            MenuItem.Separator,
            MenuItem.For(actions["edit.rename"]),
            MenuItem.For(actions["edit.duplicate"]),
            MenuItem.For(actions["edit.delete"]),
            MenuItem.Separator,
            MenuItem.For(actions["edit.hide"]),
            MenuItem.For(actions["edit.isolate"]),
            MenuItem.For(actions["view.frame"]),
            MenuItem.Separator,
            MenuItem.Submenu("Create Child", CreateMenu?.Invoke(task) ?? Array.Empty<MenuItem>()),
            MenuItem.Command("Expand All", () => SetSubtreeExpanded(task, true)),
            MenuItem.Command("Collapse All", () => SetSubtreeExpanded(task, false))
        });
    }

    /// Expands or collapses <paramref name="task"/> and every task beneath it.
    private void SetSubtreeExpanded(MissionTask task, bool expanded)
    {
        foreach (var descendant in task.SelfAndSubtree())
        {
            _tree.SetExpanded(descendant, expanded);
        }
    }
}
