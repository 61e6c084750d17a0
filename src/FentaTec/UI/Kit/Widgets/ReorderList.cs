using FentaTec.Core.Graphics;
using FentaTec.UI.Animation;
using FentaTec.UI.Drawing;
using FentaTec.UI.Focus;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit.Widgets;

/// <summary>A vertical list whose items exchange places by being _picked up_.</summary>
/// <remarks>
/// <para>The held item comes out of the flow, remembers the place it was lifted, and travels with
/// the cursor; everything else settles towards the row it would occupy, and the raise fades over
/// the same short settle. Every item is just a widget to measure.</para>
/// <para>Keyboard moving does not travel. The held item stays planted in its row and steps one slot
/// at a time. The pointer drags it instead, with the nearest scrolling ancestor following at the
/// edges.</para>
/// </remarks>
public sealed class ReorderList : UiElement {
    /// <summary>How far from an edge the held item auto-scrolls, and how fast.</summary>
    private const float EdgeScroll = 56f, EdgeScrollSpeed = 900f;
    /// <summary>How long a settle takes.</summary>
    public float SettleSeconds { get; set; } = 0.14f;
    /// <summary>
    /// Design pixels between rows; converted through the layout context at measure and arrange, so
    /// the cached copy follows the scale.
    /// </summary>
    public float Spacing { get; set; }

    /// <summary>Raised when a drop moved an item, with the slot it was lifted from and the slot it landed in.</summary>
    public event System.Action<int, int>? Moved;

    /// <summary>
    /// Set by the last arrange; pointer targets and auto-scroll read it between layouts.
    /// </summary>
    private UiRect _content;
    private float _spacing;
    /// <summary>
    /// Pointer drags are refused until the first arrange, since the grab offset needs real bounds.
    /// </summary>
    private bool _arranged;
    private UiElement? _carried;
    private int _from;
    /// <summary>
    /// Distance from the item's top to the pointer at pick-up, so the item does not jump to put its
    /// top under the cursor.
    /// </summary>
    private float _grab;
    private float _pointerY;
    private bool _byPointer;

    private readonly System.Collections.Generic.List<UiElement> _order = new();
    /// <summary>
    /// Drawn offset of each item from the content top; it eases towards the target each update.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<UiElement, float> _shown = new();
    /// <summary>
    /// Raise level from 0 to 1 per item, passed to items that implement IReorderItem.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<UiElement, float> _lift = new();
    public System.Collections.Generic.IReadOnlyList<UiElement> Items => _order;
    /// <summary>The held item, or null.</summary>
    public UiElement? Carried => _carried;
    /// <summary>True while the held item was lifted by the keyboard, which rests rather than travels.</summary>
    public bool IsCarriedByKeys => _carried is not null && !_byPointer;

    public void Add(UiElement item) {
        System.ArgumentNullException.ThrowIfNull(item);
        _order.Add(item);
        AddChild(item);
    }

    public void Clear() {
        // The held item is forgotten without raising Moved; cached offsets go too, so re-added
        // items snap in on the next arrange.
        _carried = null; _order.Clear(); _shown.Clear(); _lift.Clear();
        ClearChildren();
    }

    /// <summary>Which slot a centre would be dropped into, given the box heights of the rest.</summary>
    public static int SlotFor(float centre, System.Collections.Generic.IReadOnlyList<float> heights, float spacing) {
        System.ArgumentNullException.ThrowIfNull(heights);
        // Walks the rows in order; the slot is the count of rows whose midpoint lies above the
        // centre. Example: heights 40 and 40, spacing 10, centre 50 gives slot 1, since 50 > 20
        // but 50 <= 70.
        var edge = 0f; var slot = 0;
        foreach (var height in heights) {
            // A centre exactly on a midpoint stays above that row. Empty heights always give slot
            // 0.
            if (centre <= edge + height * 0.5f) break;
            edge += height + spacing; slot++;
        }
        return slot;
    }

    /// <summary>Take the item in hand from the pointer; the point is in layout space.</summary>
    public bool BeginDrag(UiElement item, UiVec2 point) {
        var found = ItemOf(item);
        // Only one item is held at a time; a second press while something is carried is refused.
        if (found is null || _carried is not null || !_arranged) return false;
        _carried = found; _from = _order.IndexOf(found); _byPointer = true;
        _pointerY = point.Y; _grab = point.Y - found.Bounds.Y;
        RemoveChild(found); AddChild(found);   // Re-added last, so it draws over the rest.
        return true;
    }

    public void DragTo(UiVec2 point) {
        if (_carried is null || !_byPointer) return;
        _pointerY = point.Y;
        Reslot();
    }

    /// <summary>Put it down, or put it back where it was lifted.</summary>
    public void Drop(bool cancel) {
        var item = _carried; if (item is null) return;
        // Cancel restores the lift slot, clamped in case items were removed meanwhile; no event is
        // raised.
        if (cancel) { _order.Remove(item); _order.Insert(System.Math.Clamp(_from, 0, _order.Count), item); }
        var to = _order.IndexOf(item);
        _carried = null;
        // Moved fires only for a real change, so dropping in place stays silent.
        if (!cancel && to != _from) Moved?.Invoke(_from, to);
    }

    /// <summary>Pick up by the keyboard. The item rests where it is.</summary>
    public bool BeginKeyboardMove(UiElement item) {
        var found = ItemOf(item);
        if (found is null || _carried is not null) return false;
        _carried = found; _from = _order.IndexOf(found); _byPointer = false;
        // Re-added last so the raised row draws over its neighbours, as with the pointer.
        RemoveChild(found); AddChild(found);
        return true;
    }

    /// <summary>Move the held item one slot where possible, without letting it go.</summary>
    public bool Step(int step) {
        var item = _carried;
        if (item is null || _byPointer) return false;
        var from = _order.IndexOf(item);
        // Clamped at both ends; against a wall nothing changes and false is returned, so no sound
        // plays.
        var to = System.Math.Clamp(from + step, 0, _order.Count - 1);
        if (to == from) return false;
        _order.RemoveAt(from); _order.Insert(to, item);
        return true;
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) {
        var gap = context.Px(Spacing);
        var height = 0f; var width = 0f; var n = 0;
        foreach (var item in _order) {
            // Collapsed items take neither height nor spacing; the gap goes only between counted
            // rows.
            if (item.Visibility == Visibility.Collapsed) continue;
            item.Measure(context, new UiVec2(available.X, float.PositiveInfinity));
            height += item.DesiredSize.Y + (n++ > 0 ? gap : 0f);
            width = System.MathF.Max(width, item.DesiredSize.X);
        }
        return new UiVec2(width, height);
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect) {
        _content = contentRect; _spacing = context.Px(Spacing); _arranged = true;
        // Items seen for the first time appear straight at their target instead of sliding in from
        // the top.
        Place(snapNew: true);
    }

    protected override void OnUpdate(float elapsedSeconds) {
        if (!_arranged) return;
        // Scroll first so the reslot sees the latest pointer position against the moved content.
        if (_carried is not null && _byPointer) { AutoScroll(elapsedSeconds); Reslot(); }

        // Frame-rate independent exponential ease with time constant SettleSeconds / 3, so about
        // 95% of the way is covered in SettleSeconds. The floor guards against dividing by zero.
        var rate = 1f - System.MathF.Exp(-elapsedSeconds / System.MathF.Max(0.001f, SettleSeconds / 3f));
        var moving = false;
        foreach (var item in _order) {
            var target = Target(item);
            var shown = _shown.GetValueOrDefault(item, target);
            // The held item is _told_ where it is, never chasing it - that is the whole point of it.
            var next = ReferenceEquals(item, _carried) && _byPointer ? target : shown + (target - shown) * rate;
            // Snaps the last quarter pixel so the ease ends and relayout stops.
            if (System.MathF.Abs(next - target) < 0.25f) next = target;
            moving |= next != shown;
            _shown[item] = next;

            var raise = ReferenceEquals(item, _carried) ? 1f : 0f;
            var risen = _lift.GetValueOrDefault(item);
            var level = risen + (raise - risen) * rate;
            if (System.MathF.Abs(level - raise) < 0.01f) level = raise;
            // SetLift is called only on change, which keeps idle frames quiet.
            if (level != risen) { _lift[item] = level; (item as IReorderItem)?.SetLift(level); }
        }
        // Relayout only while something is still sliding.
        if (moving) Place(false);
    }

    private void Place(bool snapNew) {
        foreach (var item in _order) {
            if (item.Visibility == Visibility.Collapsed) continue;
            var target = Target(item);
            if (snapNew && !_shown.ContainsKey(item)) _shown[item] = target;
            var y = _shown.GetValueOrDefault(item, target);
            item.Arrange(new UiRect(_content.X, _content.Y + y,
                _content.Width, item.DesiredSize.Y));
        }
    }

    private float Target(UiElement item) {
        if (ReferenceEquals(item, _carried) && _byPointer) {
            var total = Total();
            // Follows the pointer minus the grab offset, clamped so the held item cannot leave the
            // list's extent.
            return System.Math.Clamp(_pointerY - _grab - _content.Y, 0f,
                System.MathF.Max(0f, total - item.DesiredSize.Y));
        }
        var cursor = 0f;
        foreach (var other in _order) {
            if (other.Visibility == Visibility.Collapsed) continue;
            if (ReferenceEquals(other, item)) break;
            cursor += other.DesiredSize.Y + _spacing;
        }
        return cursor;
    }

    private float Total() {
        float total = 0f; var n = 0;
        foreach (var item in _order) {
            if (item.Visibility == Visibility.Collapsed) continue;
            total += item.DesiredSize.Y + (n++ > 0 ? _spacing : 0f);
        }
        return total;
    }

    private void Reslot() {
        var item = _carried; if (item is null) return;
        var centre = Target(item) + item.DesiredSize.Y * 0.5f;
        // The slot is found among the other rows only, which gives the held item's own index after
        // reinsertion.
        var others = new System.Collections.Generic.List<UiElement>(_order);
        others.Remove(item);
        var heights = new System.Collections.Generic.List<float>();
        var rows = new System.Collections.Generic.List<int>();
        for (var i = 0; i < others.Count; i++) {
            // Collapsed rows take no room in the layout, so they are left out of the slot search.
            if (others[i].Visibility == Visibility.Collapsed) continue;
            heights.Add(others[i].DesiredSize.Y); rows.Add(i);
        }
        var slot = SlotFor(centre, heights, _spacing);
        var index = slot < rows.Count ? rows[slot] : others.Count;
        // Any place between the slot's two shown neighbours is that slot, so the held item stays
        // put beside collapsed rows. Reordering here only changes targets; the other rows then
        // slide via the settle in OnUpdate.
        var at = _order.IndexOf(item);
        if (at < (slot > 0 ? rows[slot - 1] + 1 : 0) || at > index) { _order.Remove(item); _order.Insert(index, item); }
    }

    /// <summary>
    /// Scrolls the nearest scrolling ancestor when the held item is carried into its top or bottom
    /// edge, faster the deeper into the edge it goes.
    /// </summary>
    private void AutoScroll(float elapsedSeconds) {
        if (FindAncestor<ScrollView>() is not { } host) return;
        // Without a context the design values are used unscaled.
        var margin = Context?.Px(EdgeScroll) ?? EdgeScroll;
        var bounds = host.Bounds; var rate = 0f;
        // Depth into the edge band is mapped to 0..1, then multiplied by the speed, so at most
        // EdgeScrollSpeed pixels per second. A negative rate scrolls up.
        if (_pointerY < bounds.Y + margin) rate = -System.Math.Clamp((bounds.Y + margin - _pointerY) / margin, 0f, 1f);
        else if (_pointerY > bounds.Bottom - margin) rate = System.Math.Clamp((_pointerY - (bounds.Bottom - margin)) / margin, 0f, 1f);
        if (rate != 0f) host.ScrollBy(rate * (Context?.Px(EdgeScrollSpeed) ?? EdgeScrollSpeed) * elapsedSeconds);
    }

    /// <summary>The direct child the given element sits in, or null when it is not inside this list.</summary>
    private UiElement? ItemOf(UiElement element) {
        // Climbs from a nested element, such as a handle inside a row, to the row that is a direct
        // child.
        for (var current = element; current is not null; current = current.Parent)
            if (ReferenceEquals(current.Parent, this)) return current;
        return null;
    }
}
