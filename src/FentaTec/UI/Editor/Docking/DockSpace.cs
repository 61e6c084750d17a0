using System.Runtime.CompilerServices;
using FentaTec.Core.Graphics;
using FentaTec.Input;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Editor.Docking;

// The docking workspace: a tree of splits and tab groups that lays its panels out edge-to-edge.
//
// Every panel - game view, hierarchy, inspector, console - is its own root-owned element, and this
// node *places* it; moving a panel only reparents it into another group, so the binding inside (and
// the game view's GPU resources) carries across the move.
//
// Dragging a tab picks a dock point: over a tab *strip* it slots into that strip, over the *centre*
// of a panel it stacks into that panel, and over an edge it splits. The same point is shown back to
// the user as a translucent panel on the drop overlay layer, which paints above every panel.
public sealed class DockSpace : EditorElement
{
    private readonly Dictionary<string, DockPanel> _panels = new(StringComparer.Ordinal);

    private DockNode? _root;
    private (DockSplit Split, int Index, float Along, float Before, float After)? _divider;
    private (DockTabs Group, DockPanel Panel, UiVec2 Press)? _tabPress;
    private bool _draggingTab;
    private DockDrop? _drop;

    public DockSpace(EditorTheme theme) : base(theme) { }

    // Fires whenever the layout changes (drags, show, close) so the host can workspace.Save().
    public event Action? LayoutChanged;

    public event Action<DockPanel>? PanelClosed;

    public IReadOnlyDictionary<string, DockPanel> Panels => _panels;

    public DockNode? RootNode
    {
        get => _root;
        set
        {
            // Every tree assigned here goes through Prune, and the top node's Parent is cleared.
            // This is why Close and Dock reassign the root to themselves after editing groups.
            _root = DockLayoutText.Prune(value);
            if (_root is not null)
            {
                _root.Parent = null;
            }
        }
    }

    public override EditorCursor Cursor
    {
        get
        {
            if (_draggingTab)
            {
                return EditorCursor.Move;
            }

            var over = _divider is not null
                ? (_divider.Value.Split, _divider.Value.Index)
                : DividerAt(Root?.PointerPosition ?? default);
            if (over is null)
            {
                return EditorCursor.Arrow;
            }

            return over.Value.Split.Orientation == Orientation.Vertical
                ? EditorCursor.ResizeVertical
                : EditorCursor.ResizeHorizontal;
        }
    }

    public DockDrop? PendingDrop => _drop;

    // ---- panels ----

    public void Register(DockPanel panel)
    {
        ArgumentNullException.ThrowIfNull(panel);
        // Ids must be unique: a second panel with the same Id makes Add throw.
        _panels.Add(panel.Id, panel);
        // The panel becomes a child right away so it stays alive while not docked. It remains
        // hidden until a group shows it.
        panel.Content.Visibility = Visibility.Hidden; // not docked yet
        AddChild(panel.Content);
    }

    // ---- persistence (workspace.layout) ----

    public string SaveLayout() => _root is null ? string.Empty : DockLayoutText.Write(_root);

    public bool LoadLayout(string text)
    {
        // A null text is read as empty. A failed read leaves the current layout untouched.
        var root = DockLayoutText.Read(text ?? string.Empty, _panels);
        if (root is null)
        {
            return false;
        }

        RootNode = root;
        return true;
    }

    // ---- panel API the host drives ----

    public DockTabs? GroupOf(string id) => Groups(_root).FirstOrDefault(g => g.Panels.Exists(p => p.Id == id));

    public bool IsOpen(string id) => GroupOf(id) is not null;

    public void Show(string id, string? beside = null)
    {
        // Throws if the id was never registered.
        var panel = _panels[id];
        // A panel that is already open is only brought to the front. In this case the layout
        // doesn't change, so no event is raised.
        if (GroupOf(id) is { } existing)
        {
            existing.Active = existing.Panels.IndexOf(panel);
            return;
        }

        // Open in the same group as something already there (the largest group, by default) - an
        // editor stacks related tools rather than sprinkling windows.
        DockTabs group = (beside is not null ? GroupOf(beside) : null) ?? Groups(_root).MaxBy(g => g.Bounds.Width * g.Bounds.Height) ?? new DockTabs();
        // With no layout at all, the new group becomes the whole tree.
        _root ??= group;
        group.Panels.Add(panel);
        group.Active = group.Panels.Count - 1;
        LayoutChanged?.Invoke();
    }

    public void Close(string id)
    {
        var group = GroupOf(id);
        if (group is null)
        {
            return;
        }

        var panel = _panels[id];
        group.Panels.Remove(panel);
        // If the group is left with no panels, assigning the root again removes that group from
        // the tree.
        RootNode = _root; // prune the now-empty group
        PanelClosed?.Invoke(panel);
        LayoutChanged?.Invoke();
    }

    public void Dock(DockPanel panel, DockDrop drop)
    {
        ArgumentNullException.ThrowIfNull(panel);

        var from = GroupOf(panel.Id);
        if (drop.Side is not { } side)
        {
            // Moving a tab further along its own strip removes it *before* it lands, and the slot
            // is computed before that removal - so the slot points one tab too far right.
            int index = drop.TabIndex;
            // This only runs when the tab stays in the same group, so from is non-null here. A tab
            // at 0 dropped at slot 3 lands at 2 once it has been removed.
            if (ReferenceEquals(from, drop.Target) && from.Panels.IndexOf(panel) < index)
            {
                index--;
            }

            from?.Panels.Remove(panel);
            // The clamp keeps the insert in range after the removal has shortened the list.
            drop.Target.Panels.Insert(Math.Clamp(index, 0, drop.Target.Panels.Count), panel);
            drop.Target.Active = drop.Target.Panels.IndexOf(panel);
        }
        else
        {
            // Splitting beside the tab it came from when that is all it has would do nothing.
            if (ReferenceEquals(from, drop.Target) && from.Panels.Count == 1)
            {
                return;
            }

            from?.Panels.Remove(panel);
            var group = new DockTabs();
            group.Panels.Add(panel);
            SplitBeside(drop.Target, group, side);
        }

        RootNode = _root;
        LayoutChanged?.Invoke();
    }

    // ---- layout ----

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        // Detached panels stay children (so the root keeps them alive) but are not in the tree.
        foreach (var panel in _panels.Values)
        {
            // Everything starts out hidden, and only the active panel of each group is made
            // visible again below.
            panel.Content.Visibility = Visibility.Hidden;
        }

        if (_root is not null)
        {
            ArrangeNode(context, _root, contentRect);
        }
    }

    private void ArrangeNode(LayoutContext context, DockNode node, UiRect rect)
    {
        node.Bounds = rect;
        if (node is DockTabs tabs)
        {
            if (tabs.ActivePanel is { } panel)
            {
                // The panel's area sits below the tab strip, and its height never goes below zero
                // when a group is shorter than one strip.
                var client = new UiRect(rect.X, rect.Y + Theme.TabHeight, rect.Width, MathF.Max(0, rect.Height - Theme.TabHeight));
                panel.Content.Visibility = Visibility.Visible;
                panel.Content.Place(context, client);
            }

            return;
        }

        var split = (DockSplit)node;
        split.Normalize();
        bool vertical = split.Orientation == Orientation.Horizontal;
        // One splitter gap sits between each pair of neighbouring children, so only the space left
        // after the gaps is shared out by the ratios.
        float gaps = Theme.SplitterSize * (split.Children.Count - 1);
        float along = (vertical ? rect.Width : rect.Height) - gaps;
        float at = vertical ? rect.X : rect.Y;
        for (int i = 0; i < split.Children.Count; i++)
        {
            // The last child takes whatever remains up to the far edge instead of its rounded
            // share, so rounding never leaves a gap or overlap at the end. For example, 301 pixels
            // of free space split 0.5/0.5 gives 151 to the first child (150.5 rounded) and 150 to
            // the last.
            float size = i == split.Children.Count - 1 ? (vertical ? rect.Right : rect.Bottom) - at : MathF.Round(along * split.Ratios[i]);
            var childRect = vertical
                ? new UiRect(at, rect.Y, size, rect.Height)
                : new UiRect(rect.X, at, rect.Width, size);
            ArrangeNode(context, split.Children[i], childRect);
            at += size + Theme.SplitterSize;
        }
    }

    private (DockSplit Split, int Index)? DividerAt(UiVec2 point)
    {
        // The grab band reaches 2 scaled pixels past each side of the splitter, so the thin seam
        // is easier to hit.
        float grab = Theme.Px(2);
        foreach (var split in Splits(_root))
        {
            bool vertical = split.Orientation == Orientation.Horizontal;
            for (int i = 0; i < split.Children.Count - 1; i++)
            {
                var child = split.Children[i].Bounds;
                var bar = vertical
                    ? new UiRect(child.Right - grab, child.Y, Theme.SplitterSize + grab * 2, child.Height)
                    : new UiRect(child.X, child.Bottom - grab, child.Width, Theme.SplitterSize + grab * 2);
                if (bar.Contains(point))
                {
                    return (split, i);
                }
            }
        }

        return null;
    }

    // ---- tab dragging ----

    protected internal override bool OnPointerDown(in PointerEvent e)
    {
        // Divider hit-testing comes before tabs, because the grab band reaches a few pixels into
        // the neighbouring panels.
        if (DividerAt(e.Position) is (var split, var index) && e.Button == MouseButton.Left)
        {
            float along = split.Orientation == Orientation.Vertical ? e.Position.Y : e.Position.X;
            // The press position and both starting ratios are kept so each move is measured from
            // the press. Small moves therefore don't pile up rounding error.
            _divider = (split, index, along, split.Ratios[index], split.Ratios[index + 1]);
            return true;
        }

        if (TabAt(e.Position) is not (var group, var panel, var tab))
        {
            return false;
        }

        // The close button only reacts on the active tab or the hovered tab, which matches the
        // tabs that draw it.
        if (e.Button == MouseButton.Middle || (e.Button == MouseButton.Left && panel.CanClose && CloseRect(tab).Contains(e.Position) && IsTabHot((group, panel, tab))))
        {
            // The close button is part of the tab; a middle click closes it too.
            Close(panel.Id);
            // Returning false takes no capture, because the tab is already gone.
            return false;
        }

        if (e.Button != MouseButton.Left)
        {
            return false;
        }

        group.Active = group.Panels.IndexOf(panel);
        _tabPress = (group, panel, e.Position);
        return true;
    }

    protected internal override void OnPointerMove(in PointerEvent e)
    {
        if (_divider is (var split, var index, var press, var before, var after))
        {
            var a = split.Children[index];
            var b = split.Children[index + 1];
            bool vertical = split.Orientation == Orientation.Vertical;
            float span = vertical ? a.Bounds.Height + b.Bounds.Height : a.Bounds.Width + b.Bounds.Width;
            float pixelsPerRatio = span / (before + after);

            // Pointer travel is converted into ratio units using the two neighbours' current
            // combined size. With 400 pixels for ratios 0.25 + 0.25 (1600 pixels per unit), a
            // 40-pixel drag moves 0.025. The Max(1, ...) keeps a zero-size pair from dividing by
            // zero.
            float delta = ((vertical ? e.Position.Y : e.Position.X) - press) / MathF.Max(1, pixelsPerRatio);
            float min = MathF.Min(Theme.Px(80) / MathF.Max(1, pixelsPerRatio), (before + after) * 0.5f); // no panel squashes past usefulness
            // The pair keeps the sum it had when the drag began, so the split's other ratios never
            // change. Each side stays at least 80 scaled pixels (or half the pair when the pair is
            // narrower), measured against the span at the moment of this move.
            float first = Math.Clamp(before + delta, min, before + after - min);
            split.Ratios[index] = first;
            split.Ratios[index + 1] = before + after - first;
        }
        else if (_tabPress is (_, _, var start))
        {
            // The drag only begins after the pointer travels more than 8 scaled pixels (counted as
            // X plus Y). This lets a plain click activate a tab without undocking it.
            if (!_draggingTab && (MathF.Abs(e.Position.X - start.X) + MathF.Abs(e.Position.Y - start.Y)) > Theme.Px(8))
            {
                _draggingTab = true;
            }

            if (_draggingTab)
            {
                _drop = DropAt(e.Position);
            }
        }
    }

    protected internal override void OnPointerUp(in PointerEvent e)
    {
        if (_divider is not null)
        {
            _divider = null;
            LayoutChanged?.Invoke();
        }

        // The drop happens only after a real drag with a target. A tab released over nothing stays
        // where it was.
        if (_draggingTab && _tabPress is (_, var panel, _) && _drop is { } drop)
        {
            Dock(panel, drop);
        }

        // All drag state is cleared in one place, whether the drag ended or capture was lost.
        OnCaptureLost();
    }

    protected internal override void OnCaptureLost()
    {
        _divider = null;
        _tabPress = null;
        _draggingTab = false;
        _drop = null;
    }

    // ---- drawing ----

    protected override void OnDraw(UiPainter painter)
    {
        // The splitters - the seams between panels. (The floating drop panel shows the drop
        // point itself, so there is no static target overlay here.)
        if (_root is null)
        {
            painter.FillRect(Bounds, Theme.Background);
            return;
        }

        foreach (var split in Splits(_root))
        {
            bool vertical = split.Orientation == Orientation.Horizontal;
            for (int i = 0; i < split.Children.Count - 1; i++)
            {
                var child = split.Children[i].Bounds;
                var bar = vertical
                    ? new UiRect(child.Right, child.Y, Theme.SplitterSize, child.Height)
                    : new UiRect(child.X, child.Bottom, child.Width, Theme.SplitterSize);
                painter.FillRect(bar, Theme.Background);
            }
        }

        foreach (var group in Groups(_root))
        {
            DrawGroup(painter, group);
        }
    }

    protected override void OnDrawOverlay(UiPainter painter)
    {
        // While a tab is carried: the drop point as a translucent highlight, and a floating copy of
        // the tab at the pointer, so a panel looks picked up rather than ghosted away.
        if (!_draggingTab || _tabPress is not (_, var panel, _))
        {
            return;
        }

        if (_drop is { } drop)
        {
            var area = drop.Side is { } side ? SideRect(drop.Target.Bounds, side) : drop.Target.Bounds;
            EditorDraw.Fill(painter, Theme, area.Deflate(new(Theme.Px(2))), Theme.Accent.WithAlpha(56), null);
            EditorDraw.Frame(painter, Theme, area.Deflate(new(Theme.Px(2))), Bgra32.Transparent, Theme.Accent);
        }

        var point = Root?.PointerPosition ?? default;
        float width = TabWidth(panel);
        var floater = new UiRect(point.X - width * 0.5f, point.Y - Theme.TabHeight * 0.5f, width, Theme.TabHeight);
        EditorDraw.Shadow(painter, Theme, floater);
        EditorDraw.Frame(painter, Theme, floater, Theme.Popup, Theme.Accent);
        DrawTabLabel(painter, panel, floater, active: true);
    }

    private static IEnumerable<DockTabs> Groups(DockNode? node)
    {
        switch (node)
        {
            case DockTabs tabs: yield return tabs; break;
            case DockSplit split:
                foreach (var child in split.Children.SelectMany(Groups))
                {
                    yield return child;
                }
                break;
        }
    }

    /// <summary>
    /// The split comes before its descendants in this order, so DividerAt checks outer splits
    /// first.
    /// </summary>
    private static IEnumerable<DockSplit> Splits(DockNode? node) => node is DockSplit split
        ? split.Children.SelectMany(Splits).Prepend(split)
        : [];

    private static UiRect SideRect(UiRect area, DockSide side) => side switch
    {
        DockSide.Left => new UiRect(area.X, area.Y, area.Width * 0.5f, area.Height),
        DockSide.Right => new UiRect(area.X + area.Width * 0.5f, area.Y, area.Width * 0.5f, area.Height),
        DockSide.Top => new UiRect(area.X, area.Y, area.Width, area.Height * 0.5f),
        _ => new UiRect(area.X, area.Y + area.Height * 0.5f, area.Width, area.Height * 0.5f),
    };

    // One group: a tab strip along the top, the active panel filling the rest.
    private void DrawGroup(UiPainter painter, DockTabs group)
    {
        var area = group.Bounds;
        var strip = new UiRect(area.X, area.Y, area.Width, Theme.TabHeight);

        // Each panel owns its background - a transparent one (the game view) leaves this unpainted so
        // the level showing through it is not drawn over.
        if (group.ActivePanel is not { IsTransparent: true })
        {
            painter.FillRect(area, Theme.Panel);
        }

        painter.FillRect(strip, Theme.Background);

        // Focus, not hover, shows whether the panel is in use: a panel can be acted on while the
        // pointer is over the window but the keyboard elsewhere.
        bool groupFocused = group.ActivePanel?.Content is { } activeContent && Root?.Focused is { } focus && focus.IsWithin(activeContent);
        float radius = Theme.Radius;
        foreach (var (tabGroup, panel, tabRect) in Tabs(group))
        {
            bool active = ReferenceEquals(panel, group.ActivePanel);
            // Hover highlights are suppressed while a tab is being carried.
            bool hot = tabRect.Contains(Root?.PointerPosition ?? default) && !_draggingTab;

            var tab = new UiRect(tabRect.X, tabRect.Y + Theme.Px(3), tabRect.Width - Theme.Px(2), tabRect.Height - Theme.Px(3));
            if (active)
            {
                EditorDraw.Fill(painter, Theme, tab, Theme.Panel, radius);

                // Square the bottom so the tab reads as joined to the panel below.
                painter.FillRect(new UiRect(tab.X, tab.Bottom - radius, tab.Width, radius), Theme.Panel);

                // The accent strip on the top says which panel owns the keyboard - the visible half
                // of focus, since the icon and label are drawn in the same colour either way.
                if (groupFocused)
                {
                    EditorDraw.Fill(painter, Theme, new UiRect(tab.X + radius, tab.Y, tab.Width - radius * 2, Theme.Px(2)), Theme.Accent, Theme.Px(1));
                }
            }
            else if (hot)
            {
                EditorDraw.Fill(painter, Theme, tab, Theme.Panel.WithAlpha(110), radius);
            }

            DrawTabLabel(painter, panel, tab, active || hot);

            if (panel.CanClose && hot)
            {
                var close = CloseRect(tab);
                if (close.Contains(Root?.PointerPosition ?? default))
                {
                    EditorDraw.Fill(painter, Theme, close, Theme.Pressed, null);
                }

                EditorDraw.Icon(painter, Theme, KitIcon.Close, close, Theme.TextMuted, Theme.Px(13));
            }
        }
    }

    private void DrawTabLabel(UiPainter painter, DockPanel panel, UiRect rect, bool active)
    {
        float x = rect.X + Theme.Px(10);
        if (panel.Icon != KitIcon.None)
        {
            EditorDraw.Icon(painter, Theme, panel.Icon ?? KitIcon.None, new UiRect(x, rect.Y, Theme.IconSize, rect.Height), active ? Theme.Icon : Theme.TextDisabled);
            x += Theme.IconSize + Theme.Px(6);
        }

        // Room is kept on the right for the close button when the panel has one.
        float right = rect.Right - Theme.Px(panel.CanClose ? 24 : 10);
        EditorDraw.Label(painter, Theme, panel.Title, new UiRect(x, rect.Y, right - x, rect.Height), active ? Theme.Text : Theme.TextMuted);
    }

    // ---- tab geometry ----

    // Measured to fit the title; the strip lets a tab be as wide as it needs.
    private float TabWidth(DockPanel panel)
        => Theme.Px(14) + (panel.Icon != KitIcon.None ? Theme.IconSize + Theme.Px(6) : 0)
           + Theme.Font.MeasureWidth(panel.Title, Theme.TextSize)
           + Theme.Px(panel.CanClose ? 32 : 14);

    private IEnumerable<(DockTabs Group, DockPanel Panel, UiRect Rect)> Tabs(DockTabs group)
    {
        float x = group.Bounds.X;
        foreach (var panel in group.Panels)
        {
            // Each tab is capped at the width left in the strip, but never drops below 40 scaled
            // pixels. As a result, tabs past the right edge overflow rather than shrink to
            // nothing.
            float width = MathF.Min(TabWidth(panel), MathF.Max(Theme.Px(40), group.Bounds.Right - x));
            yield return (group, panel, new UiRect(x, group.Bounds.Y, width, Theme.TabHeight));
            x += width;
        }
    }

    private (DockTabs Group, DockPanel Panel, UiRect Rect)? TabAt(UiVec2 point)
    {
        foreach (var group in Groups(_root))
        {
            foreach (var tab in Tabs(group))
            {
                if (tab.Rect.Contains(point))
                {
                    return tab;
                }
            }
        }

        return null;
    }

    private UiRect CloseRect(UiRect tab)
    {
        float size = Theme.Px(18);
        return new UiRect(tab.Right - size - Theme.Px(4), tab.Y + (tab.Height - size) * 0.5f, size, size);
    }

    private bool IsTabHot((DockTabs Group, DockPanel Panel, UiRect Rect) tab) => ReferenceEquals(tab.Group.ActivePanel, tab.Panel) || tab.Rect.Contains(Root?.PointerPosition ?? default);

    // The drop point where the pointer is: over a strip, that strip; over a panel, its centre stacks
    // into it and its edges split beside it.
    private DockDrop? DropAt(UiVec2 point)
    {
        foreach (var group in Groups(_root))
        {
            var area = group.Bounds;
            if (!area.Contains(point))
            {
                continue;
            }

            // Any point within the tab-strip height means a slot in the strip, not a split. The
            // slot index counts the tabs whose centre lies left of the pointer.
            if (point.Y < area.Y + Theme.TabHeight)
            {
                int index = 0;
                foreach (var (_, _, rect) in Tabs(group))
                {
                    if (point.X > rect.Center.X)
                    {
                        index++;
                    }
                }

                return new DockDrop(group, null, index);
            }

            // These are fractions of the group's body, both 0 to 1. The checks below test
            // left/right before top/bottom, so a corner counts as a horizontal side.
            float along = (point.X - area.X) / area.Width;
            float across = (point.Y - area.Y) / area.Height;
            DockSide? side =
                // The edge bands decide the side even near a corner; only the centre means "stack".
                along < 0.25f ? DockSide.Left :
                along > 0.75f ? DockSide.Right :
                across < 0.25f ? DockSide.Top :
                across > 0.75f ? DockSide.Bottom :
                null;
            // The tab index is only used when Side is null, and then the panel stacks at the end
            // of the group.
            return new DockDrop(group, side, group.Panels.Count);
        }

        return null;
    }

    private void SplitBeside(DockTabs target, DockTabs added, DockSide side)
    {
        // Side-by-side columns use a Horizontal split, and stacked rows use a Vertical split. This
        // is the same mapping ArrangeNode uses when it lays out along the width.
        var orientation = side is DockSide.Left or DockSide.Right ? Orientation.Horizontal : Orientation.Vertical;
        bool before = side is DockSide.Left or DockSide.Top;

        // Beside a group in a parallel split means the new group slots in there, keeping the layout
        // flat - splitting a third column rather than nesting another split inside one.
        var parent = target.Parent;
        if (parent is not null && parent.Orientation == orientation)
        {
            int index = parent.Children.IndexOf(target);
            // The target gives up half of its own share to the new group, so the split's total
            // stays the same. For example, 0.6 becomes 0.3 + 0.3.
            float share = parent.Ratios[index] * 0.5f;
            parent.Ratios[index] = share;
            parent.Insert(added, share, before ? index : index + 1);
            return;
        }

        var split = new DockSplit(orientation);
        if (parent is null)
        {
            // The target was the root, so the new split takes the root's place. The target is then
            // re-added beneath it by the Insert calls below.
            _root = split;
        }
        else
        {
            int index = parent.Children.IndexOf(target);
            // The new split takes the target's slot, so the parent's ratio for that slot carries
            // over unchanged.
            parent.Children[index] = split;
            split.Parent = parent;
        }

        // The two Insert calls run in visual order: the group added before the target goes first
        // for Left or Top.
        split.Insert(before ? added : target, 0.5f, -1);
        split.Insert(before ? target : added, 0.5f, -1);
    }
}
