using GarnoVik.UI.Animation;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;

namespace GarnoVik.UI.Kit.Widgets;

/// <summary>
/// A vertical stack whose children can be grabbed out of it and carried to
/// another slot. It owns the order, the slot geometry and the carrying; it
/// draws nothing itself. A caller puts rows and <see cref="ReorderHandle"/>s
/// in and hears <see cref="Moved"/> when a row changes place.
/// </summary>
public sealed class ReorderList : UiElement {
    /// <summary>Extra space between rows, CSS pixels at scale 1.</summary>
    public float Spacing { get; set; }

    public IReadOnlyList<UiElement> Items => _order;

    /// <summary>The row being carried, null when nothing is.</summary>
    public UiElement? Carried => _carried;

    /// <summary>True while a row is carried from the keyboard rather than the pointer.</summary>
    public bool IsCarriedByKeys => _carried is not null && !_byPointer;

    public void Add(UiElement item) {
        ArgumentNullException.ThrowIfNull(item);
        _order.Add(item);
        AddChild(item);
    }

    public void Clear() {
        _carried = null;
        _order.Clear();
        _shown.Clear();
        _lift.Clear();
        ClearChildren();
    }

    /// <summary>
    /// The slot an item currently occupies, from nothing but measured
    /// heights: the first slot whose upper half contains it. Slots are stacked
    /// from zero with a fixed space between them, which is what the list
    /// arranges them as — so no geometry is needed to ask.
    /// </summary>
    public static int SlotFor(float centre, IReadOnlyList<float> heights, float spacing) {
        ArgumentNullException.ThrowIfNull(heights);
        var at = 0f;
        var slot = 0;
        foreach (var height in heights) {
            // A row is passed once the centre goes beyond its midpoint. With heights 40 and 40 and
            // spacing 10, centre 19 gives slot 0, 21 gives slot 1 and 71 gives slot 2.
            if (centre <= at + height * 0.5f) break;
            at += height + spacing;
            slot++;
        }
        return slot;
    }

    public event Action<int, int>? Moved;

    /// <summary>
    /// Starts carrying the row that <paramref name="item"/> belongs to,
    /// from the press that landed at <paramref name="point"/>. False when
    /// another row is already carried, the list has not been arranged yet, or
    /// this is not one of its rows.
    /// </summary>
    public bool BeginDrag(UiElement item, UiVec2 point) {
        var row = ItemOf(item);
        // A pointer drag needs arranged geometry, because the grab offset is read from the row's
        // Bounds.
        if (row is null || _carried is not null || !_arranged) return false;
        _carried = row;
        _from = _order.IndexOf(row);
        _byPointer = true;
        _pointerY = point.Y;
        // The grab offset keeps the row held at the same point under the pointer instead of
        // jumping to its top.
        _grab = point.Y - row.Bounds.Y;
        // Carried rows are drawn last so no neighbour hides them.
        RemoveChild(row);
        AddChild(row);
        return true;
    }

    /// <summary>Follows the pointer; the order changes as slots are crossed.</summary>
    public void DragTo(UiVec2 point) {
        if (_carried is null || !_byPointer) return;
        _pointerY = point.Y;
        Reslot();
    }

    /// <summary>Drops the carried row. Cancelled puts it back where it was.</summary>
    public void Drop(bool cancel) {
        var carried = _carried;
        if (carried is null) return;
        if (cancel) {
            _order.Remove(carried);
            // The index is clamped in case the list shrank while the row was carried.
            _order.Insert(Math.Clamp(_from, 0, _order.Count), carried);
        }
        var now = _order.IndexOf(carried);
        _carried = null;
        // Moved reports only a drop that changed the row's place; a cancel or a drop back in its
        // own slot raises nothing.
        if (!cancel && now != _from) Moved?.Invoke(_from, now);
    }

    /// <summary>Picks the row up for keyboard moves.</summary>
    public bool BeginKeyboardMove(UiElement item) {
        var row = ItemOf(item);
        // Keyboard carrying does not need an arranged list, since it moves by whole slots only.
        if (row is null || _carried is not null) return false;
        _carried = row;
        _from = _order.IndexOf(row);
        _byPointer = false;
        RemoveChild(row);
        AddChild(row);
        return true;
    }

    /// <summary>One slot down (+1) or up (-1) for a keyboard-carried row; false at either end.</summary>
    public bool Step(int step) {
        var carried = _carried;
        if (carried is null || _byPointer) return false;
        var at = _order.IndexOf(carried);
        // Clamping means a step past either end leaves the order unchanged and returns false.
        var to = Math.Clamp(at + step, 0, _order.Count - 1);
        if (to == at) return false;
        _order.RemoveAt(at);
        _order.Insert(to, carried);
        return true;
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) {
        var gap = context.Px(Spacing);
        var height = 0f;
        var width = 0f;
        var shown = 0;
        foreach (var item in _order) {
            if (item.Visibility == Visibility.Collapsed) continue;
            item.Measure(context, new UiVec2(available.X, float.PositiveInfinity));
            // Spacing goes only between visible rows, never before the first.
            height += item.DesiredSize.Y + (shown > 0 ? gap : 0);
            width = MathF.Max(width, item.DesiredSize.X);
            shown++;
        }
        return new UiVec2(width, height);
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect) {
        _content = contentRect;
        _spacing = context.Px(Spacing);
        _arranged = true;
        // The first arrange places new rows straight at their slots so they do not slide in from
        // zero.
        Place(snapNew: true);
    }

    protected override void OnUpdate(float elapsedSeconds) {
        if (!_arranged) return;
        if (_carried is not null && _byPointer) {
            AutoScroll(elapsedSeconds);
            Reslot();
        }
        // Slots breathe toward their measured place; the carried row rides the
        // pointer outright.
        var settle = 1f - MathF.Exp(-elapsedSeconds / MathF.Max(0.001f, SettleSeconds / 3f));
        var moved = false;
        foreach (var item in _order) {
            var toward = Target(item);
            if (!_shown.TryGetValue(item, out var at)) at = toward;
            var next = item == _carried && _byPointer ? toward : at + (toward - at) * settle;
            // Snapping within a quarter pixel lets the motion end so that moved can turn false.
            if (MathF.Abs(next - toward) < 0.25f) next = toward;
            moved |= next != at;
            _shown[item] = next;
            var lifted = (item == _carried ? 1f : 0f);
            var previous = _lift.GetValueOrDefault(item);
            var lift = previous + (lifted - previous) * settle;
            lift = MathF.Abs(lift - lifted) < 0.01f ? lifted : lift;
            if (lift != previous) {
                _lift[item] = lift;
                (item as IReorderItem)?.SetLift(lift);
            }
        }
        // Only a changed slot asks the rows to arrange again.
        if (moved) Place(snapNew: false);
    }

    /// <summary>
    /// Arranges every visible row at its shown place; with
    /// <paramref name="snapNew"/> a row that has no shown place yet starts at
    /// its slot.
    /// </summary>
    private void Place(bool snapNew) {
        foreach (var item in _order) {
            if (item.Visibility == Visibility.Collapsed) continue;
            var toward = Target(item);
            if (snapNew && !_shown.ContainsKey(item)) _shown[item] = toward;
            var y = _shown.GetValueOrDefault(item, toward);
            item.Arrange(new UiRect(_content.X, _content.Y + y, _content.Width, item.DesiredSize.Y));
        }
    }

    private float Target(UiElement item) {
        if (item == _carried && _byPointer)
            return Math.Clamp(_pointerY - _grab - _content.Y, 0, MathF.Max(0, Total() - item.DesiredSize.Y));
        var at = 0f;
        foreach (var child in _order) {
            if (child.Visibility == Visibility.Collapsed) continue;
            if (child == item) return at;
            at += child.DesiredSize.Y + _spacing;
        }
        return at;
    }

    private float Total() {
        var height = 0f;
        var shown = 0;
        foreach (var item in _order) {
            if (item.Visibility == Visibility.Collapsed) continue;
            height += item.DesiredSize.Y + (shown++ > 0 ? _spacing : 0);
        }
        return height;
    }

    private void Reslot() {
        if (_carried is not { } carried) return;
        var centre = Target(carried) + carried.DesiredSize.Y * 0.5f;
        // Slots are computed among the other rows only, so the carried row's own height is not
        // counted twice.
        var others = _order.Where(item => item != carried && item.Visibility != Visibility.Collapsed).ToList();
        var heights = new List<float>();
        heights.AddRange(others.Select(item => item.DesiredSize.Y));
        var slot = SlotFor(centre, heights, _spacing);
        var rest = _order.Where(item => item != carried).ToList();
        var index = slot < others.Count ? rest.IndexOf(others[slot]) : rest.Count;
        // Any place between the slot's two shown neighbours is that slot, so the carried row
        // stays put beside collapsed rows.
        var at = _order.IndexOf(carried);
        if (at < (slot > 0 ? rest.IndexOf(others[slot - 1]) + 1 : 0) || at > index) {
            _order.Remove(carried);
            _order.Insert(index, carried);
        }
    }

    private const float EdgeScroll = 56, EdgeScrollSpeed = 900;

    /// <summary>
    /// Scrolls the page its rows live on while a pointer-carried row is held
    /// against its top or bottom edge, so a load order longer than the window
    /// can still be reached.
    /// </summary>
    private void AutoScroll(float elapsedSeconds) {
        var scroll = FindAncestor<ScrollView>();
        if (scroll is null) return;
        var band = Context?.Px(EdgeScroll) ?? EdgeScroll;
        var view = scroll.Bounds;
        var direction = 0f;
        // The push grows linearly across the edge band: halfway into the band scrolls at half
        // speed.
        if (_pointerY < view.Y + band) direction = -Math.Clamp((view.Y + band - _pointerY) / band, 0, 1);
        else if (_pointerY > view.Bottom - band) direction = Math.Clamp((_pointerY - (view.Bottom - band)) / band, 0, 1);
        if (direction != 0) scroll.ScrollBy(direction * (Context?.Px(EdgeScrollSpeed) ?? EdgeScrollSpeed) * elapsedSeconds);
    }

    /// <summary>
    /// The direct child of this list that contains <paramref name="element"/>,
    /// null when none does.
    /// </summary>
    private UiElement? ItemOf(UiElement element) {
        for (var at = element; at is not null; at = at.Parent) {
            // Walks up until the step just below this list, so a press on any nested part of a row
            // resolves to that row.
            if (at.Parent == this) return at;
        }
        return null;
    }

    /// <summary>How long a slot takes to arrive after another is vacated.</summary>
    public float SettleSeconds { get; set; } = 0.14f;

    private readonly List<UiElement> _order = [];
    private readonly Dictionary<UiElement, float> _shown = new();
    private readonly Dictionary<UiElement, float> _lift = new();
    private UiRect _content;
    private float _spacing;
    private bool _arranged;
    private UiElement? _carried;
    private int _from;
    private float _grab;
    private float _pointerY;
    private bool _byPointer;
}
