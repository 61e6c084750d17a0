using FentaTec.Core.Collections;
using FentaTec.Core.Graphics;
using FentaTec.Input;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;
using System.Runtime.InteropServices;

namespace FentaTec.UI.Editor.Widgets;

/// <summary>A scrolling tree of any shape.</summary>
/// <remarks>
/// The build pass walks the source and produces a flat, depth-tagged row list of everything that expansion and filter leave
/// showing. The list is rebuilt only after it has been invalidated; a scroll or a hover does neither.
/// </remarks>
public sealed class TreeView<T> : EditorElement where T : class
{
    private readonly TreeSource<T> _source;
    private readonly HashSet<T> _expanded = new(ReferenceEqualityComparer.Instance);
    private readonly List<(T Item, int Depth, bool HasChildren)> _rows = [];
    private readonly ScrollModel _scroll = new();

    private (T Item, RenameField Field)? _rename;
    private T? _anchor;
    private (T Item, UiVec2 At)? _pressed;
    private bool _dragging;
    private (T Item, TreeDropPosition Position)? _drop;
    private string _filter = string.Empty;
    private bool _dirty = true;

    public TreeView(EditorTheme theme, TreeSource<T> source, Selection<T> selection)
        : base(theme)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(selection);
        _source = source;
        Selection = selection;
    }

    /// <summary>A message to draw, in the disabled text color, when the tree has nothing to show. Empty disables it.</summary>
    public string? EmptyText { get; set; }

    /// <summary>Opens the rename field on an item's name, committing through <paramref name="commit"/>.</summary>
    public void BeginRename(T item, string name, Action<string> commit)
    {
        ArgumentNullException.ThrowIfNull(commit);
        // Only one rename is open at a time. A previous field is removed before the reveal
        // rebuilds the rows.
        EndRename();
        Reveal(item);

        var field = new RenameField(Theme) { Text = name, SelectAllOnFocus = true };
        field.Ended += () =>
        {
            EndRename();
            Focus();
        };
        field.Committed += text =>
        {
            var trimmed = text.Trim();
            // An empty name, or a name that is unchanged after trimming, is discarded without
            // calling commit.
            if (trimmed is { Length: > 0 } && trimmed != name)
            {
                commit(trimmed);
            }
        };

        _rename = (item, field);
        AddChild(field);
        field.Focus();
    }

    private void EndRename()
    {
        if (_rename is { } r)
        {
            _rename = null;
            RemoveChild(r.Field);
        }
    }

    /// <summary>Fired when an item is opened — double-clicked or Enter'd.</summary>
    public event Action<T>? ItemActivated;

    /// <summary>
    /// Fired for a right-click. <paramref name="item"/> is <see langword="null"/> when the click landed on empty space, which is
    /// the menu a host shows for making something new.
    /// </summary>
    public event Action<T?, UiVec2>? ContextRequested;

    /// <summary>Fired when a drag ends over the tree. The whole selection is passed; the host owns the tree and decides what that means.</summary>
    public event Action<IReadOnlyList<T>, T, TreeDropPosition>? DropRequested;

    /// <summary>Fired for <em>Delete</em>, which this control does not decide what to do with.</summary>
    public event Action<IReadOnlyList<T>>? DeleteRequested;

    /// <summary>Whether items may be dragged.</summary>
    public bool AllowDrag { get; set; } = true;

    /// <summary>The text a label must contain, ignoring case, for its row to be shown along with its ancestors. Plain text, no patterns.</summary>
    public string Filter
    {
        get => _filter;
        set
        {
            _filter = value ?? string.Empty;
            Invalidate();
        }
    }

    /// <summary>The selected items.</summary>
    public Selection<T> Selection { get; }

    /// <summary>The number of rows currently shown, after expansion and filter.</summary>
    public int RowCount
    {
        get
        {
            Rebuild();
            return _rows.Count;
        }
    }

    public override bool Focusable => true;

    private float Row => Theme.RowHeight;

    /// <summary>Forces the visible rows to be rebuilt when they are next needed.</summary>
    public void Invalidate() => _dirty = true;

    /// <summary>Whether <paramref name="item"/> is expanded.</summary>
    public bool IsExpanded(T item) => _expanded.Contains(item);

    /// <summary>Expands or collapses <paramref name="item"/> without touching its descendants.</summary>
    public void SetExpanded(T item, bool expanded)
    {
        // Invalidation happens only when the set actually changed, so a redundant call doesn't
        // force a rebuild.
        if (expanded ? _expanded.Add(item) : _expanded.Remove(item))
        {
            Invalidate();
        }
    }

    /// <summary>Scrolls the tree until <paramref name="item"/> is on screen, expanding its ancestors first.</summary>
    public void Reveal(T item)
    {
        for (var parent = _source.Parent(item); parent is not null; parent = _source.Parent(parent))
        {
            _expanded.Add(parent);
        }

        // Reveal always rebuilds, even when no ancestor was newly expanded, so the index below
        // reflects the current source.
        _dirty = true;
        Rebuild();

        var index = IndexOf(item);
        if (index >= 0)
        {
            _scroll.Reveal(index * Row, Row);
        }
    }

    /// <summary>The row under <paramref name="point"/>, or <c>-1</c> for none.</summary>
    public int RowAt(UiVec2 point)
    {
        Rebuild();
        if (!Bounds.Contains(point))
        {
            return -1;
        }

        // The scroll offset is added before dividing, so with an offset of 50 and 20 px rows, a
        // point 15 px below the top is in row 3.
        var index = (int)((point.Y - Bounds.Y + _scroll.Offset) / Row);
        return (index >= 0 && index < _rows.Count) ? index : -1;
    }

    /// <summary>The screen rectangle of row <paramref name="index"/>.</summary>
    public UiRect RowRect(int index) => new UiRect(
        Bounds.X,
        Bounds.Y + (index * Row) - _scroll.Offset,
        Bounds.Width,
        Row);

    /// <summary>The item behind row <paramref name="index"/>.</summary>
    public T ItemAt(int index)
    {
        Rebuild();
        return _rows[index].Item;
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
        new UiVec2(
            float.IsFinite(available.X) ? available.X : Theme.Px(240),
            float.IsFinite(available.Y) ? available.Y : Theme.Px(300));

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        Rebuild();
        _scroll.Measure(_rows.Count * Row, contentRect.Height);

        if (_rename is { } rename)
        {
            // This compares with ==, which for a class constraint is reference equality, the same
            // rule the expansion set and IndexOf use.
            var index = _rows.FindIndex(r => r.Item == rename.Item);

            // Gone, or the user clicked away without going through <see cref="Ended"/>: either way, don't leave the
            // field lingering over a view that has moved on without it.
            if (index < 0 || (Root is not null && !rename.Field.IsFocused))
            {
                EndRename();
                // Nothing is placed after the field is removed.
                return;
            }

            var row = RowRect(index);
            var left = LabelLeft(index);

            rename.Field.Place(
                context,
                new UiRect(left - Theme.Px(4), row.Y + 1, Math.Max(Theme.Px(80), row.Right - left - Theme.Px(8)), row.Height - 2));
        }
    }

    private UiRect RowButtonRect(int index)
    {
        var row = RowRect(index);
        var size = Theme.Px(20);
        return new UiRect(row.Right - size - Theme.Px(10), row.Y + ((row.Height - size) * 0.5f), size, size);
    }

    private float LabelLeft(int index)
    {
        var (item, depth, _) = _rows[index];
        var arrow = ArrowRect(index, depth);
        var left = arrow.Right;
        // The label shifts by the icon width only when the source supplies a real icon, matching
        // the layout in DrawRow.
        return (_source.Icon?.Invoke(item) is null or KitIcon.None)
            ? left
            : left + Theme.IconSize + Theme.Px(6);
    }

    protected internal override bool OnPointerDown(in PointerEvent e)
    {
        if (e.Button == MouseButton.Left && _scroll.TryGrab(Theme, Bounds, e.Position))
        {
            return true;
        }

        var index = RowAt(e.Position);
        if (index < 0)
        {
            if (e.Button is MouseButton.Left && !e.Control && !e.Shift)
            {
                Selection.Clear();
            }

            if (e.Button is MouseButton.Right)
            {
                ContextRequested?.Invoke(null, e.Position);
            }

            // A left press on empty space is claimed, while other buttons pass through.
            return e.Button is MouseButton.Left;
        }

        var (item, depth, hasChildren) = _rows[index];
        if (e.Button is MouseButton.Right)
        {
            // A right-click on an unselected row selects just that row. Inside an existing
            // selection the selection is kept, so the menu acts on all of it.
            if (!Selection.Contains(item))
            {
                Selection.Set(item);
            }

            ContextRequested?.Invoke(item, e.Position);
            // Returning false takes no capture, so no drag can follow a right-click.
            return false;
        }

        if (e.Button is not MouseButton.Left)
        {
            return false;
        }

        // A row button is its own little control; it must not also start a drag or rename.
        if (_source.RowButtonClicked is { } buttonClicked && _source.RowButton?.Invoke(item, true) is not null &&
            RowButtonRect(index).Contains(e.Position))
        {
            buttonClicked(item);
            return true;
        }

        if (hasChildren && ArrowRect(index, depth).Contains(e.Position))
        {
            SetExpanded(item, !IsExpanded(item));
            return true;
        }

        if (e.ClickCount == 2)
        {
            ItemActivated?.Invoke(item);
            return true;
        }

        // A drag starting on a row already in the selection must not collapse it.
        if (!Selection.Contains(item) || e.Control || e.Shift)
        {
            Select(index, e.Control, e.Shift);
        }

        _pressed = (item, e.Position);
        return true;
    }

    protected internal override void OnPointerMove(in PointerEvent e)
    {
        if (_scroll.FollowGrab(Theme, Bounds, e.Position))
        {
            return;
        }

        // A drag needs a press on a row. An empty space press or a row button press leaves
        // _pressed unset, so it never drags.
        if (!IsCapturing || _pressed is not var (_, startedAt) || !AllowDrag)
        {
            return;
        }

        // The distance is measured Manhattan-style: moving 4 px across and 3 px down adds up to 7
        // and passes a threshold of 6 (unscaled), while moving 4 px straight down does not.
        if (!_dragging && MathF.Abs(e.Position.Y - startedAt.Y) + MathF.Abs(e.Position.X - startedAt.X) > Theme.Px(6f))
        {
            _dragging = true;
        }

        if (_dragging)
        {
            _drop = DropAt(e.Position);
            AutoScroll(e.Position.Y);
        }
    }

    protected internal override void OnPointerUp(in PointerEvent e)
    {
        if (_scroll.ReleaseGrab())
        {
            return;
        }

        if (_dragging && _drop is var (target, position))
        {
            // The drop is reported only after a drag passed the threshold and ended over a valid
            // target. A press without movement falls through to the click handling below.
            DropRequested?.Invoke([.. Selection.Items], target, position);
        }
        else if (_pressed is var (clicked, _) && !_dragging && !e.Control && !e.Shift && Selection.Count > 1)
        {
            // A click inside a multi-selection reduces it to that item, which could not happen at press time without
            // swallowing the drag.
            var index = IndexOf(clicked);
            if (index >= 0)
            {
                Select(index, control: false, shift: false);
            }
        }

        // Every release clears the press, the drag and the drop, whether or not anything was
        // reported.
        EndDrag();
    }

    protected internal override void OnCaptureLost()
    {
        _scroll.ReleaseGrab();
        // If capture is lost mid-drag, the state is cleared and no drop is reported.
        EndDrag();
    }

    protected internal override bool OnWheel(UiVec2 position, float notches, KeyModifiers modifiers) =>
        _scroll.Wheel(notches, Row * 3);

    protected internal override bool OnKeyDown(in KeyEvent e)
    {
        Rebuild();
        var current = Selection.Primary is T p ? IndexOf(p) : -1;
        // A page is the number of whole visible rows minus one, so one row of context stays on
        // screen. It is never less than 1. For example, 200 px of height with 20 px rows gives a
        // page of 9.
        var page = Math.Max(1, (int)(Bounds.Height / Row) - 1);

        switch (e.Key)
        {
            case KeyCode.Down:
                // With no primary row shown, both Down and Up start at the first row.
                Move(current < 0 ? 0 : current + 1, e.Shift);
                return true;

            case KeyCode.Up:
                Move(current < 0 ? 0 : current - 1, e.Shift);
                return true;

            case KeyCode.PageDown:
                Move(current + page, e.Shift);
                return true;

            case KeyCode.PageUp:
                Move(current - page, e.Shift);
                return true;

            case KeyCode.Home:
                Move(0, e.Shift);
                return true;

            case KeyCode.End:
                Move(_rows.Count - 1, e.Shift);
                return true;

            case KeyCode.Right:
                if (current < 0)
                {
                    return false;
                }

                // Right expands a collapsed parent. On a leaf or an already expanded row it steps
                // to the next row, which for an expanded parent is its first child.
                if (_rows[current].HasChildren && !IsExpanded(_rows[current].Item))
                {
                    SetExpanded(_rows[current].Item, true);
                }
                else
                {
                    Move(current + 1, false);
                }

                return true;

            case KeyCode.Left:
                if (current < 0)
                {
                    return false;
                }

                // Left collapses an expanded row. Otherwise it jumps to the parent, and a root
                // without a parent is left as it is.
                if (IsExpanded(_rows[current].Item))
                {
                    SetExpanded(_rows[current].Item, false);
                }
                else if (_source.Parent(_rows[current].Item) is { } parent)
                {
                    Move(IndexOf(parent), false);
                }

                return true;

            case KeyCode.Enter:
                if (Selection.Primary is not { } primary)
                {
                    return false;
                }

                ItemActivated?.Invoke(primary);
                return true;

            case KeyCode.Delete:
                if (Selection.Count <= 0)
                {
                    return false;
                }

                DeleteRequested?.Invoke([.. Selection.Items]);
                return true;

            case KeyCode.A when e.Control:
                Selection.Set(_rows.Select(r => r.Item));
                return true;
        }

        return false;
    }

    protected override void OnDraw(UiPainter painter)
    {
        Rebuild();
        painter.FillRect(Bounds, Theme.Panel);

        if (_rows.Count == 0 && EmptyText is { Length: > 0 })
        {
            var width = MathF.Min(Bounds.Width - Theme.Px(16), Theme.Font.MeasureWidth(EmptyText, Theme.TextSize));
            EditorDraw.Label(
                painter,
                Theme,
                EmptyText,
                new UiRect(Bounds.Center.X - (width * 0.5f), Bounds.Y + Theme.Px(20), width + 1, Theme.RowHeight),
                Theme.TextDisabled);
            return;
        }

        painter.PushClip(Bounds);

        // Only the rows that intersect the viewport are drawn. The last index is clamped, since
        // the bottom edge can fall past the final row.
        var first = Math.Max(0, (int)(_scroll.Offset / Row));
        var last = Math.Min(_rows.Count - 1, (int)((_scroll.Offset + Bounds.Height) / Row));

        // No hover highlight while a drag is under way.
        var pointer = IsPointerOver && _dragging is false ? RowAt(Root?.PointerPosition ?? default) : -1;
        var active = IsFocusWithin;

        for (var index = first; index <= last; index++)
        {
            DrawRow(painter, index, index == pointer, active);
        }

        if (_drop is var (target, position))
        {
            var index = IndexOf(target);
            if (index >= 0)
            {
                var row = RowRect(index);
                var indent = row.X + Theme.Px(8) + (_rows[index].Depth * Theme.Indent);

                if (position == TreeDropPosition.Inside)
                {
                    EditorDraw.Frame(painter, Theme, row.Deflate(new Thickness(Theme.Px(2), 0)), Bgra32.Transparent, Theme.Accent);
                }
                else
                {
                    var line = position == TreeDropPosition.Before ? row.Y : row.Bottom - Theme.Px(2);
                    painter.FillRect(new UiRect(indent, line, row.Right - indent, Theme.Px(2)), Theme.Accent);
                }
            }
        }

        painter.PopClip();
        _scroll.DrawVertical(painter, Theme, Bounds, IsPointerOver ? Root?.PointerPosition : null);
    }

    private UiRect ArrowRect(int index, int depth)
    {
        var row = RowRect(index);
        var indent = row.X + Theme.Px(4) + (depth * Theme.Indent);
        return new UiRect(indent, row.Y, Theme.Indent, row.Height);
    }

    private void DrawRow(UiPainter painter, int index, bool hovered, bool active)
    {
        var (item, depth, hasChildren) = _rows[index];
        var row = RowRect(index);
        var selected = Selection.Contains(item);

        if (selected)
        {
            // The highlight only reads as alive while the view has the focus; a quiet grey says "still selected" without
            // pretending the user is looking at it.
            painter.FillRect(row, active ? Theme.Selection : Theme.SelectionInactive);
            if (ReferenceEquals(item, Selection.Primary) && active)
            {
                painter.FillRect(new UiRect(row.X, row.Y, Theme.Px(2), row.Height), Theme.Accent);
            }
        }
        else if (hovered)
        {
            painter.FillRect(row, Theme.Hover);
        }

        var arrow = ArrowRect(index, depth);
        if (hasChildren)
        {
            painter.DrawChevron(
                arrow.Center,
                Theme.Px(3.5f),
                IsExpanded(item) ? UiDirection.Down : UiDirection.Right,
                Theme.Hairline * 1.5f,
                Theme.TextMuted);
        }

        var x = arrow.Right;
        var dimmed = _source.Dimmed?.Invoke(item) ?? false;

        if (_source.Icon?.Invoke(item) is { } icon and not KitIcon.None)
        {
            var tint = _source.IconTint?.Invoke(item);
            // In the active selection the accent overrides both the source tint and dimming.
            if (selected && active)
            {
                tint = Theme.Accent;
            }
            else if (dimmed)
            {
                tint = (tint ?? Theme.Icon).WithAlpha(110);
            }

            EditorDraw.Icon(painter, Theme, icon, new UiRect(x, row.Y, Theme.IconSize, row.Height), tint);
            x += Theme.IconSize + Theme.Px(6);
        }

        var right = row.Right - Theme.Px(12);

        if (_source.RowButton?.Invoke(item, hovered) is { } button)
        {
            var rect = RowButtonRect(index);
            var overButton = hovered && rect.Contains(Root?.PointerPosition ?? default);
            EditorDraw.Icon(painter, Theme, button, rect, overButton ? Theme.Text : Theme.TextMuted, Theme.Px(15));
            right = rect.X - Theme.Px(4);
        }

        if (_source.Detail?.Invoke(item) is { Length: > 0 } detail)
        {
            // The detail text takes at most 45% of the space left after the icon and button,
            // leaving most of the room for the label.
            var maxDetail = MathF.Min(Theme.SmallFont.MeasureWidth(detail, Theme.SmallTextSize), (right - x) * 0.45f);
            var text = EditorDraw.Fit(Theme.SmallFont, detail, Theme.SmallTextSize, maxDetail);
            var y = MathF.Round(row.Y + ((row.Height - Theme.SmallFont.LineHeight(Theme.SmallTextSize)) * 0.5f));
            painter.DrawText(Theme.SmallFont, text, new UiVec2(right - maxDetail, y), Theme.SmallTextSize, Theme.TextDisabled);
            right -= maxDetail + Theme.Px(8);
        }

        var color = _source.Tint?.Invoke(item) ?? Theme.Text;
        if (dimmed)
        {
            // Dimming halves the label's own alpha, so for example 255 becomes 127.
            color = color.WithAlpha((byte)(color.A / 2));
        }

        EditorDraw.Label(painter, Theme, _source.Label(item), new UiRect(x, row.Y, right - x, row.Height), color);
    }

    // --- The build pass -----------------------------------------------------------------------------------

    private void Rebuild()
    {
        if (!_dirty)
        {
            return;
        }

        _dirty = false;
        _rows.Clear();

        var filtering = _filter.Length > 0;
        foreach (var root in _source.Roots())
        {
            Add(root, 0, filtering);
        }
    }

    /// <summary>
    /// Adds one row and, when needed, its descendants, returning whether the row stayed. Unfiltered
    /// rows always stay; filtered rows stay only if the label or some descendant matches. Example
    /// with filter "lamp": a root "Props" whose grandchild is "Lamp" keeps all three rows, while a
    /// sibling "Walls" with no matching descendant is added and then taken back out.
    /// </summary>
    private bool Add(T item, int depth, bool filtering)
    {
        if (!filtering)
        {
            var expanded = IsExpanded(item);

            // The children are fetched only when they are shown or when the source has no cheaper way to tell whether there are any.
            var children = expanded || _source.HasChildren is null ? _source.Children(item) : null;
            // When children were not fetched, HasChildren is not null here, because the fetch is
            // skipped only when it is present.
            _rows.Add((item, depth, children is null ? _source.HasChildren!(item) : children.Count > 0));

            if (expanded)
            {
                foreach (var child in children!)
                {
                    Add(child, depth + 1, filtering: false);
                }
            }

            return true;
        }

        // Filtering needs the subtree under every item before it can know whether to show the item, so it is walked
        // regardless of expansion; the expansion set is what comes back once the filter is cleared.
        var items = _source.Children(item);
        // This index is recorded before the row is added so that it can be removed again if
        // neither it nor any descendant matches.
        var above = _rows.Count;
        var matched = _source.Label(item).Contains(_filter, StringComparison.OrdinalIgnoreCase);
        _rows.Add((item, depth, items.Count > 0));

        var descendantMatched = false;
        foreach (var child in items)
        {
            descendantMatched |= Add(child, depth + 1, filtering: true);
        }

        if (matched || descendantMatched)
        {
            return true;
        }

        // Every descendant added after this row has already removed itself when it didn't match,
        // so the row is still at index above and nothing is left behind it.
        _rows.RemoveAt(above);
        return false;
    }

    // --- Selection and navigation -------------------------------------------------------------------------

    private int IndexOf(T item) => _rows.FindIndex(r => ReferenceEquals(r.Item, item));

    /// <summary>Selects a row, with <em>Ctrl</em> to toggle and <em>Shift</em> to range from the anchor.</summary>
    private void Select(int index, bool control, bool shift)
    {
        var item = _rows[index].Item;

        if (shift && _anchor is not null)
        {
            var from = IndexOf(_anchor);
            // If the anchor has scrolled out of the rows through a collapse or a filter, this
            // falls back to a plain or Ctrl select and moves the anchor.
            if (from >= 0)
            {
                var a = Math.Min(from, index);
                var b = Math.Max(from, index);
                var range = _rows.Skip(a).Take(b - a + 1).Select(r => r.Item);
                // With Ctrl the range is added to the existing selection. Without Ctrl the range
                // replaces it, and the clicked item is appended last, presumably so it ends up as
                // the primary one. The anchor is left unchanged, so repeated Shift clicks keep
                // pivoting on it.
                Selection.Set(control ? Selection.Items.Concat(range) : range.Where(r => !ReferenceEquals(r, item)).Append(item));
                return;
            }
        }

        if (control)
        {
            Selection.Toggle(item);
        }
        else
        {
            Selection.Set(item);
        }

        _anchor = item;
    }

    private void Move(int index, bool extend)
    {
        if (_rows.Count == 0)
        {
            return;
        }

        // Clamping lets PageUp, PageDown and Up or Down at the ends, along with a missing parent
        // index of -1, land on the nearest valid row instead of throwing.
        index = Math.Clamp(index, 0, _rows.Count - 1);
        Select(index, control: false, extend);
        _scroll.Reveal(index * Row, Row);
    }

    private (T Item, TreeDropPosition Position)? DropAt(UiVec2 point)
    {
        var index = RowAt(point);
        if (index < 0)
        {
            return null;
        }

        var target = _rows[index].Item;

        // Dropping onto a selected item, or into one of its own descendants, would be a cycle.
        for (var up = target; up is not null; up = _source.Parent(up))
        {
            if (Selection.Contains(up))
            {
                return null;
            }
        }

        var row = RowRect(index);
        // The row is split by fraction: the top quarter means Before, the bottom quarter means
        // After, and the middle half means Inside. For a 20 px row, y offsets below 5 give Before,
        // above 15 give After, and anything between gives Inside.
        var fraction = (point.Y - row.Y) / row.Height;
        var position = fraction < 0.25f ? TreeDropPosition.Before
            : fraction > 0.75f ? TreeDropPosition.After
            : TreeDropPosition.Inside;
        return (target, position);
    }

    private void AutoScroll(float y)
    {
        var band = Row;
        if (y < Bounds.Y + band)
        {
            // While dragging near an edge, the view scrolls half a row for each pointer move.
            // Without movement it doesn't scroll.
            _scroll.Offset -= Row * 0.5f;
        }
        else if (y > Bounds.Bottom - band)
        {
            _scroll.Offset += Row * 0.5f;
        }
    }

    private void EndDrag()
    {
        _pressed = null;
        _dragging = false;
        _drop = null;
    }

    /// <summary>The single-line field that replaces an item's label while it is being renamed.</summary>
    private sealed class RenameField : TextField
    {
        public RenameField(EditorTheme theme)
            : base(theme)
        {
        }

        public event Action? Ended;

        protected internal override bool OnKeyDown(in KeyEvent e)
        {
            switch (e.Key)
            {
                case KeyCode.Enter:
                // NumpadEnter commits as well. Escape reverts the text and still ends the field.
                case KeyCode.NumpadEnter:
                    Commit();
                    Ended?.Invoke();
                    return true;

                case KeyCode.Escape:
                    Revert();
                    Ended?.Invoke();
                    return true;
            }

            return base.OnKeyDown(in e);
        }
    }
}
