using FentaTec.Input;
using FentaTec.UI.Layout;

namespace FentaTec.Presentation.Hud.Remastered.Touch;

/// <summary>A control or readout box as the editor sees it, in one rectangle.</summary>
/// <param name="Round">Compare discs rather than boxes when these overlap.</param>
public readonly record struct TouchEditorItem(TouchLayoutItem Item, UiRect Box, bool Round, bool Hidden, bool Overlapped, bool Unshown);

/// <summary>One command strip button: what it does and where it sits.</summary>
public readonly record struct TouchEditorControl(TouchEditorWidget Widget, UiRect Box, bool Enabled, bool Lit, float Value, TouchControlId Kind)
{
    /// <summary>The modal prompt, which captures touch while open.</summary>
    public bool IsPrompt => Widget >= TouchEditorWidget.PromptSave;
}

/// <summary>
/// <para>Arranges touch controls in a slot.</para>
/// <para>It owns a working copy of all three slots.  Playing never touches it; saving writes all
/// three strings through the one callback, and leaving offers to save an unsaved arrangement.</para>
/// </summary>
public sealed partial class TouchLayoutEditor
{
    public const int Slots = 3;
    private const float GridUnits = 5f;
    private const float GuideUnits = 10f;
    private const float DragSlopUnits = 8f;
    private const int UndoDepth = 64;

    private readonly TouchLayout[] _working = [new(), new(), new()];
    private readonly string[] _saved = [string.Empty, string.Empty, string.Empty];
    private readonly List<TouchLayout> _undo = [];
    private readonly List<TouchEditorItem> _items = [];
    private readonly List<TouchEditorControl> _bar = [];
    private int _savedSlot;
    private Drag? _drag;
    private Pinch? _pinch;
    private (int Finger, TouchEditorWidget Widget)? _slider;

    private readonly record struct Pinch(int Finger, UiVec2 At, float StartSpread, float StartScale);

    private readonly record struct Drag(int Finger, TouchLayoutItem Item, UiRect StartBox, UiRect Box, HudPlacement StartReadout, bool Moved, bool Pinched)
    {
        /// <summary>Where the finger came down, and so where its item was on the screen.</summary>
        public UiVec2 At { get; init; } = StartBox.Center;

        /// <summary>This gesture has already spent its one undo, which is per finger per edit.</summary>
        public bool Undoable { get; init; }
    }

    /// <summary>Asked once, with all of the strings, when an arrangement is saved; the host stores them and persists.</summary>
    public event Action<IReadOnlyList<string>, int>? Saved;

    /// <summary>Fired after it has closed, so the host can open the panel that was exited from.</summary>
    public event Action? Closed;

    /// <summary>Whether it is showing and taking touch.</summary>
    public bool IsOpen { get; private set; }

    /// <summary>The slot being edited, 0 to 2.</summary>
    public int Slot { get; private set; }

    /// <summary>The arrangement being edited, now.</summary>
    public TouchLayout Working => _working[Slot];

    /// <summary>The selected control or readout box, or nothing.</summary>
    public TouchLayoutItem? Selected { get; private set; }

    /// <summary>Where the command strip currently sits, top or bottom (its own flip moves it).</summary>
    public bool BarAtBottom { get; private set; }

    /// <summary>Whether the leave prompt is up.</summary>
    public bool Prompting { get; private set; }

    /// <summary>Whether the add palette is open.</summary>
    public bool Adding { get; private set; }

    /// <summary>The add palette's box, in pixels, or empty when closed.</summary>
    public UiRect PaletteBox { get; private set; }

    /// <summary>Everything the player can move.</summary>
    public IReadOnlyList<TouchEditorItem> Items => _items;

    /// <summary>The command strip, its selection row, the palette and the prompt buttons, in pixels.</summary>
    public IReadOnlyList<TouchEditorControl> Bar => _bar;

    /// <summary>The command strip's box, in pixels.</summary>
    public UiRect BarBox { get; private set; }

    /// <summary>The selection row's box, in pixels, or empty when nothing is selected.</summary>
    public UiRect SelectionBox { get; private set; }

    /// <summary>The leave prompt's box, in pixels, or empty when it is closed.</summary>
    public UiRect PromptBox { get; private set; }

    /// <summary>The guide line the selection is currently snapped to, in pixels, where it makes one.</summary>
    public float? GuideX { get; private set; }

    /// <summary>As <see cref="GuideX"/>, horizontal.</summary>
    public float? GuideY { get; private set; }

    /// <summary>Whether the slot or any arrangement differs from the last save.</summary>
    public bool Dirty
    {
        get
        {
            if (Slot != _savedSlot)
                return true;

            // The slot counts as unsaved on its own, so switching slots and back without edits is
            // clean again.
            for (int i = 0; i < Slots; i++)
            {
                // Compared as encoded strings, so two arrangements that encode alike count as
                // equal even if built differently.
                if (TouchLayoutCodec.Encode(_working[i]) != _saved[i])
                    return true;
            }

            return false;
        }
    }

    /// <summary>Whether a finger is carrying an item across the screen now, past the slop and not pinching.</summary>
    public bool Dragging => _drag is { Moved: true, Pinched: false } && _pinch is null;

    /// <summary>Whether Undo has anything to restore.</summary>
    public bool CanUndo => _undo.Count > 0;

    /// <summary>Loads the three saved arrangements and starts editing the slot at that key (0 to 2).</summary>
    public void Open(IReadOnlyList<string> saved, int slot)
    {
        ArgumentNullException.ThrowIfNull(saved);

        for (int i = 0; i < Slots; i++)
        {
            // Slots past the end of the saved list decode from null, so a short list still yields
            // three arrangements.
            _working[i] = TouchLayoutCodec.Decode(i < saved.Count ? saved[i] : null);
            // Re-encoded rather than copied from the input, so Dirty compares like with like and
            // an input that decodes and encodes differently does not open as unsaved.
            _saved[i] = TouchLayoutCodec.Encode(_working[i]);
        }

        // An out-of-range slot is clamped, so 5 opens the third slot and -1 the first.
        Slot = Math.Clamp(slot, 0, Slots - 1);
        _savedSlot = Slot;
        _undo.Clear();
        _drag = null;
        _pinch = null;
        _slider = null;
        Selected = null;
        Prompting = false;
        Adding = false;
        GuideY = GuideX = null;
        IsOpen = true;
    }

    /// <summary>Arranges, reads the touches this frame, arranges again so the paint follows.</summary>
    public void Update(TouchState touch, LayoutContext context, TouchControls controls, HudLayoutOverrides? readouts)
    {
        ArgumentNullException.ThrowIfNull(touch);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(controls);

        if (!IsOpen)
            return;

        // Arranged before reading touches, so hit tests use this frame's boxes rather than last
        // frame's.
        Arrange(context, controls, readouts);

        foreach (TouchPoint point in touch.Points)
        {
            if (point.Began)
                Down(point, context);

            // A press can close the editor through the prompt or Exit, after which no further
            // touch may act on it.
            if (!IsOpen)
                return;

            // Move runs for the finger that just began too, so a slider press and its first drag
            // land in the same frame.
            Move(point, context);

            if (point.Ended)
                Up(point);
        }

        // Arranged again so anything the touches changed is painted this frame rather than one
        // frame late.
        Arrange(context, controls, readouts);
    }

    /// <summary>Writes the working copies to the host and makes them what is saved.</summary>
    public void Save()
    {
        for (int i = 0; i < Slots; i++)
            _saved[i] = TouchLayoutCodec.Encode(_working[i]);

        _savedSlot = Slot;
        // The saved strings are handed over directly, so the host sees the same array the editor
        // keeps for its Dirty check.
        Saved?.Invoke(_saved, Slot);
    }

    /// <summary>Leaves, which asks first when there is anything unsaved.</summary>
    public void RequestExit()
    {
        if (!IsOpen)
            return;

        // A second request while the prompt is already up does nothing, so only the prompt's
        // buttons can leave.
        if (Dirty && !Prompting)
            Prompting = true;
        else if (!Dirty)
            Close();
    }

    /// <summary>Leaves without asking, which reverts everything unsaved.</summary>
    public void Close()
    {
        if (!IsOpen)
            return;

        IsOpen = false;
        Prompting = false;
        _drag = null;
        _pinch = null;
        _slider = null;
        // Closed is raised last, after every gesture is dropped, so a host reopening the editor
        // from the event starts from a settled state.
        Closed?.Invoke();
    }

    /// <summary>Restores the slot to how it was before the last recorded change.</summary>
    public void Undo()
    {
        if (_undo.Count == 0)
            return;

        // Undo history belongs to the current slot; switching slots clears it, so this always
        // restores into the slot it came from.
        _working[Slot] = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
    }

    private void Arrange(LayoutContext context, TouchControls controls, HudLayoutOverrides? readouts)
    {
        // An extra that was removed or undone away can leave a stale index, so the selection is
        // dropped before anything reads it.
        if (Selected is { IsExtra: true, Extra: var index } && index >= Working.Extras.Count)
            Selected = null;

        controls.Editing = true;
        controls.Arrangement = Working;
        // The controls are arranged from the working copy before items are built, since the items
        // read the positions it computes.
        controls.Arrange(context);

        if (readouts is not null)
        {
            readouts.Layout = Working;
            readouts.Editing = true;
        }

        BuildItems(controls, readouts);
        BuildBar(context);
    }

    private void BuildItems(TouchControls controls, HudLayoutOverrides? readouts)
    {
        _items.Clear();

        float reach = controls.StickReachPixels;
        // The stick is listed first, and its box is the square around its reach, so a reach of 60
        // pixels gives a 120 pixel box.
        _items.Add(new TouchEditorItem(TouchLayoutItem.Of(TouchControlId.Stick),
            new UiRect(controls.StickRest.X - reach, controls.StickRest.Y - reach, reach * 2f, reach * 2f),
            Round: true, Hidden: !controls.StickShown, Overlapped: false, Unshown: false));

        foreach (TouchButtonSpot spot in controls.Layout)
        {
            // A card is drawn and dragged as the rectangle it occupies rather than as a circle.
            UiRect box = spot.Card ? spot.Box : new UiRect(spot.Centre.X - spot.Radius, spot.Centre.Y - spot.Radius, spot.Radius * 2f, spot.Radius * 2f);
            _items.Add(new TouchEditorItem(TouchLayoutItem.Of(spot.Id, spot.Extra), box, Round: !spot.Card, Hidden: spot.Hidden, Overlapped: false, Unshown: false));
        }

        // Marked in pairs, so a crowded layout shows every lap rather than flickering between them,
        // and only what is up is compared: a hidden control can obscure nothing.
        for (int first = 0; first < _items.Count; first++)
        {
            for (int second = first + 1; second < _items.Count; second++)
            {
                if (_items[first] is not { Hidden: false } || _items[second] is not { Hidden: false } || !Laps(_items[first], _items[second]))
                    continue;

                _items[first] = _items[first] with { Overlapped = true };
                _items[second] = _items[second] with { Overlapped = true };
            }
        }

        if (readouts is null)
            return;

        foreach (HudElement element in TouchLayout.Readouts)
        {
            TouchLayoutItem item = TouchLayoutItem.Of(element);
            // While a readout is being dragged and no pinch is under way, the drag's own box is
            // used, so the item follows the finger before the readouts are laid out again.
            UiRect? box = _drag is { Moved: true, Pinched: false } drag && !_pinch.HasValue && drag.Item == item ? drag.Box : (readouts.Boxes.TryGetValue(element, out UiRect found) ? found : null);
            // A readout with no box or an empty box this frame is left out, so it cannot be
            // grabbed or overlapped.
            if (box is { IsEmpty: false } shown)
                _items.Add(new TouchEditorItem(item, shown, Round: false, Hidden: !Working.Resolve(element).Visible, Overlapped: false, Unshown: readouts.Unshown.Contains(element)));
        }
    }

    private static bool Laps(in TouchEditorItem a, in TouchEditorItem b)
    {
        if (a.Round && b.Round)
        {
            // Rounds are compared as discs a little smaller than their boxes.
            float picture = (a.Box.Width + b.Box.Width) * 0.5f * 0.92f;
            return UiVec2.Distance(a.Box.Center, b.Box.Center) < picture;
        }

        return !a.Box.Intersect(b.Box).IsEmpty;
    }

    private void BuildBar(LayoutContext context)
    {
        _bar.Clear();

        float u = context.Px(1f);
        float button = 84f * u;
        float gap = GuideUnits * u;
        float padding = 14f * u;
        UiRect safe = context.SafeRect;

        (TouchEditorWidget, float)[] top =
        [
            (TouchEditorWidget.Slot1, 84f), (TouchEditorWidget.Slot2, 84f), (TouchEditorWidget.Slot3, 84f),
            (TouchEditorWidget.Add, 130f), (TouchEditorWidget.Undo, 84f), (TouchEditorWidget.ResetAll, 170f),
            (TouchEditorWidget.StickMode, 230f), (TouchEditorWidget.Flip, 84f), (TouchEditorWidget.Save, 150f), (TouchEditorWidget.Exit, 130f)
        ];
        (TouchEditorWidget, float)[] selection =
        [
            (TouchEditorWidget.Size, 330f), (TouchEditorWidget.Opacity, 330f),
            (TouchEditorWidget.Show, 84f), (TouchEditorWidget.ResetItem, 150f)
        ];

        float topWidth = WidthOf(top, u, gap);
        // The selection row keeps 250 units and a gap at its left for the selected item's label,
        // which the row itself does not place.
        float selectionWidth = WidthOf(selection, u, gap) + 250f * u + gap;
        // The strip is as wide as the wider row plus padding, but never wider than the safe area.
        float width = MathF.Min(MathF.Max(topWidth, selectionWidth) + padding * 2f, safe.Width);
        float height = button + padding * 2f;
        float left = safe.X + (safe.Width - width) * 0.5f;
        float inset = 12f * u;
        float y = BarAtBottom ? safe.Bottom - inset - height : safe.Y + inset;
        BarBox = new UiRect(left, y, width, height);

        float x = left + (width - topWidth) * 0.5f;
        foreach ((TouchEditorWidget widget, float units) in top)
        {
            var box = new UiRect(x, y + padding, units * u, button);
            _bar.Add(widget switch
            {
                TouchEditorWidget.Slot1 or TouchEditorWidget.Slot2 or TouchEditorWidget.Slot3 => new TouchEditorControl(widget, box, true, Slot == widget - TouchEditorWidget.Slot1, 0f, TouchControlId.Stick),
                TouchEditorWidget.Add => new TouchEditorControl(widget, box, Working.Extras.Count < 24, Adding, 0f, TouchControlId.Stick),
                TouchEditorWidget.Undo => new TouchEditorControl(widget, box, CanUndo, false, 0f, TouchControlId.Stick),
                TouchEditorWidget.ResetAll => new TouchEditorControl(widget, box, !Working.IsDefault, false, 0f, TouchControlId.Stick),
                TouchEditorWidget.StickMode => new TouchEditorControl(widget, box, true, Working.StickMode == TouchStickMode.Fixed, 0f, TouchControlId.Stick),
                TouchEditorWidget.Save => new TouchEditorControl(widget, box, Dirty, Dirty, 0f, TouchControlId.Stick),
                _ => new TouchEditorControl(widget, box, true, false, 0f, TouchControlId.Stick),
            });
            x += units * u + gap;
        }

        SelectionBox = default;
        if (Selected is { } item)
        {
            // The selection row sits on the side of the strip away from its edge, so it stays on
            // screen whichever way the strip is flipped.
            float rowY = BarAtBottom ? y - gap - height : y + height + gap;
            SelectionBox = new UiRect(left, rowY, width, height);
            (float scale, float opacity, bool visible, bool hideable, bool customised) = Describe(item);
            x = left + (width - selectionWidth) * 0.5f + 250f * u + gap;
            foreach ((TouchEditorWidget widget, float units) in selection)
            {
                var box = new UiRect(x, rowY + padding, units * u, button);
                _bar.Add(widget switch
                {
                    TouchEditorWidget.Size => new TouchEditorControl(widget, box, true, false, (scale - 0.5f) / 1.5f, TouchControlId.Stick),
                    TouchEditorWidget.Opacity => new TouchEditorControl(widget, box, true, false, (opacity - 0.1f) / 0.9f, TouchControlId.Stick),
                    TouchEditorWidget.Show => new TouchEditorControl(widget, box, hideable, visible, 0f, TouchControlId.Stick),
                    _ => new TouchEditorControl(widget, box, customised, false, 0f, TouchControlId.Stick),
                });
                x += units * u + gap;
            }
        }

        PaletteBox = default;
        if (Adding)
        {
            float tile = 132f * u;
            float heading = 64f * u;
            // The stick is never offered, so one fewer kind is counted, and the rows are rounded
            // up at seven a row: 15 kinds give 14 tiles and two rows.
            int rows = (TouchLayout.AllControls.Count - 1 + 7 - 1) / 7;
            float paletteWidth = MathF.Min(868f * u + padding * 2f, safe.Width);
            float paletteHeight = heading + rows * tile + padding;
            PaletteBox = new UiRect(safe.X + (safe.Width - paletteWidth) * 0.5f, safe.Y + (safe.Height - paletteHeight) * 0.5f, paletteWidth, paletteHeight);
            float cell = (paletteWidth - padding * 2f) / 7f;
            int offered = 0;
            foreach (TouchControlId kind in TouchLayout.AllControls)
            {
                if (kind == TouchControlId.Stick)
                    continue;

                var box = new UiRect(PaletteBox.X + padding + offered % 7 * cell, PaletteBox.Y + heading + offered / 7 * tile, cell, tile);
                _bar.Add(new TouchEditorControl(TouchEditorWidget.PaletteItem, box, true, false, 0f, kind));
                offered++;
            }
        }

        PromptBox = default;
        if (Prompting)
        {
            float promptWidth = MathF.Min(760f * u, safe.Width);
            float promptHeight = 250f * u;
            PromptBox = new UiRect(safe.X + (safe.Width - promptWidth) * 0.5f, safe.Y + (safe.Height - promptHeight) * 0.5f, promptWidth, promptHeight);
            // Three equal buttons share the prompt's width less the padding and the two gaps
            // between them.
            float promptButton = (promptWidth - padding * 2f - gap * 2f) / 3f;
            float promptY = PromptBox.Bottom - padding - button;
            _bar.Add(new TouchEditorControl(TouchEditorWidget.PromptSave, new UiRect(PromptBox.X + padding, promptY, promptButton, button), true, true, 0f, TouchControlId.Stick));
            _bar.Add(new TouchEditorControl(TouchEditorWidget.PromptDiscard, new UiRect(PromptBox.X + padding + promptButton + gap, promptY, promptButton, button), true, false, 0f, TouchControlId.Stick));
            _bar.Add(new TouchEditorControl(TouchEditorWidget.PromptKeep, new UiRect(PromptBox.X + padding + (promptButton + gap) * 2f, promptY, promptButton, button), true, false, 0f, TouchControlId.Stick));
        }
    }

    private (float Scale, float Opacity, bool Visible, bool Hideable, bool Customised) Describe(TouchLayoutItem item)
    {
        if (item.IsReadout)
        {
            HudPlacement placement = Working.Resolve(item.Readout);
            // A readout is customised only when it has its own entry in the layout's readout
            // table.
            return (placement.Scale, placement.Opacity, placement.Visible, true, Working.Hud.ContainsKey(item.Readout));
        }

        TouchPlacement owned = PlacementOf(item);
        return item.IsExtra
            ? (owned.Scale, owned.Opacity, owned.Visible, true, true)
            : (owned.Scale, owned.Opacity, owned.Visible, TouchLayout.CanHide(item.Control), Working.Controls.ContainsKey(item.Control));
    }

    /// <summary>
    /// An extra whose index is past the end falls back to the built-in control's placement rather
    /// than throwing.
    /// </summary>
    private TouchPlacement PlacementOf(TouchLayoutItem item) => item.IsExtra && item.Extra < Working.Extras.Count ? Working.Extras[item.Extra].Placement : Working.Resolve(item.Control);

    private void Place(TouchLayoutItem item, TouchPlacement placement)
    {
        if (item.IsExtra)
            Working.SetExtra(item.Extra, placement);
        else
            Working.Set(item.Control, placement);
    }

    private void AddButton(TouchControlId kind, LayoutContext context)
    {
        PushUndo();
        Adding = false;

        // A control that is in the layout but hidden is shown rather than added again.
        TouchPlacement current = Working.Resolve(kind);
        // A built-in control that is hidden is simply shown again and selected, and nothing is
        // added.
        if (!current.Visible)
        {
            Working.Set(kind, current with { Visible = true });
            Selected = TouchLayoutItem.Of(kind);
            return;
        }

        // Fanned out, so successive additions do not land on top of one another.
        UiRect safe = context.SafeRect;
        // Each addition moves 70 units right, starting over after five, so a sixth addition lands
        // where the first did.
        float step = context.Px(70f) * (Working.Extras.Count % 5);
        var spot = new UiVec2(safe.Center.X - context.Px(140f) + step, safe.Y + safe.Height * 0.45f);
        int index = Working.Add(kind, TouchLayout.MovedTo(new TouchPlacement(HudEdgeX.Centre, 0f, HudEdgeY.Middle, 0f, 1f, 1f, true), spot, context));
        // A negative index means the layout refused the addition, and nothing is selected.
        Selected = index < 0 ? null : TouchLayoutItem.Of(kind, index);
    }

    private void Down(in TouchPoint point, LayoutContext context)
    {
        float x = point.StartX;
        float y = point.StartY;

        // While the prompt is up only its three buttons take a touch; every other touch is
        // swallowed.
        if (Prompting)
        {
            foreach (TouchEditorControl control in _bar)
            {
                if (control.IsPrompt && control.Box.Contains(x, y))
                {
                    Press(control, point, context);
                    return;
                }
            }

            return;
        }

        foreach (TouchEditorControl control in _bar)
        {
            if (control.Box.Contains(x, y))
            {
                // A disabled button still swallows the touch, so nothing behind it is grabbed.
                if (control.Enabled)
                    Press(control, point, context);

                return;
            }
        }

        // Gaps inside the strip or the selection row do not reach the items beneath.
        if (BarBox.Contains(x, y) || SelectionBox.Contains(x, y))
            return;

        if (Adding)
        {
            // A touch outside the palette only closes it.
            Adding = false;
            return;
        }

        // A second finger on something already down is a pinch, and never starts another grab.
        if (_drag is Drag open && _pinch is null && open.Finger != point.Id)
        {
            PushUndoOnce(ref open);
            _drag = open;
            var spread = new UiVec2(x, y);
            // The starting spread is at least one pixel, so scaling by spread over start never
            // divides by zero.
            _pinch = new Pinch(point.Id, spread, MathF.Max(1f, UiVec2.Distance(spread, open.At)), Describe(open.Item).Scale);
            return;
        }

        // A finger landing while a drag and pinch are both held is ignored, so only two fingers
        // work at once.
        if (_drag is not null)
            return;

        float grab = 6f * context.Px(1f);
        TouchEditorItem? hit = null;
        foreach (TouchEditorItem item in _items)
        {
            UiRect box = item.Box.Inflate(new Thickness(grab));
            // Round items are hit as discs and boxes as rectangles, each widened by six units of
            // grab.
            bool hits = item.Round ? UiVec2.Distance(item.Box.Center, new UiVec2(x, y)) <= item.Box.Width * 0.5f + grab : box.Contains(x, y);
            if (!hits)
                continue;

            // The smaller of overlapping controls is the one taken.
            if (hit is not { } open2 || item.Box.Width * item.Box.Height < open2.Box.Width * open2.Box.Height)
                hit = item;
        }

        // A touch on empty screen clears the selection.
        if (hit is not { } found)
        {
            Selected = null;
            return;
        }

        Selected = found.Item;
        _drag = new Drag(point.Id, found.Item, found.Box, found.Box, found.Item.IsReadout ? Working.Resolve(found.Item.Readout) : default, false, false)
        {
            At = new UiVec2(x, y)
        };
    }

    private void Up(in TouchPoint point)
    {
        if (_slider is { } slider && slider.Finger == point.Id)
            _slider = null;

        if (_pinch is { } pinch)
        {
            // A finger that is part of neither the pinch nor the drag changes nothing.
            if (pinch.Finger != point.Id && _drag?.Finger != point.Id)
                return;

            _pinch = null;

            if (_drag is Drag grabbed)
            {
                _drag = grabbed.Finger == point.Id
                    ? null
                    : grabbed with { Pinched = true };
            }

            return;
        }

        if (_drag is Drag lifted && lifted.Finger == point.Id)
        {
            _drag = null;
            GuideY = GuideX = null;
        }
    }

    private void Move(in TouchPoint point, LayoutContext context)
    {
        // A slider follows the finger that pressed it along its track.
        if (_slider is { } slider && slider.Finger == point.Id)
        {
            Slide(slider.Widget, point.X);
            return;
        }

        if (_drag is not Drag drag)
            return;

        // The second finger of a pinch resizes the held item by how far it has spread from where
        // the holding finger came down; the holding finger itself moves nothing meanwhile.
        if (_pinch is { } pinch)
        {
            if (pinch.Finger == point.Id)
            {
                float spread = UiVec2.Distance(new UiVec2(point.X, point.Y), drag.At);
                float scale = Math.Clamp(pinch.StartScale * spread / pinch.StartSpread, 0.5f, 2f);
                // The same 0.05 steps as the size slider.
                SetScale(drag.Item, MathF.Round(scale * 20f) / 20f);
            }

            return;
        }

        // Once a pinch has ended the item stays where it is until its finger lifts.
        if (drag.Finger != point.Id || drag.Pinched)
            return;

        float dx = point.X - drag.At.X;
        float dy = point.Y - drag.At.Y;
        // Until the finger has travelled past the slop the touch is a tap that selects.
        float slop = DragSlopUnits * context.Px(1f);
        if (!drag.Moved && dx * dx + dy * dy < slop * slop)
            return;

        PushUndoOnce(ref drag);
        UiRect box = Settle(new UiRect(drag.StartBox.X + dx, drag.StartBox.Y + dy, drag.StartBox.Width, drag.StartBox.Height), drag.Item, context);
        _drag = drag with { Box = box, Moved = true };

        if (drag.Item.IsReadout)
        {
            // A readout keeps its nudge in 1080p units off its anchored home.
            float unit = MathF.Max(HudLayoutOverrides.Unit(context.Viewport.Y), 0.0001f);
            Working.Set(drag.Item.Readout, Working.Resolve(drag.Item.Readout) with
            {
                Dx = drag.StartReadout.Dx + (box.X - drag.StartBox.X) / unit,
                Dy = drag.StartReadout.Dy + (box.Y - drag.StartBox.Y) / unit,
            });
        }
        else
        {
            Place(drag.Item, TouchLayout.MovedTo(PlacementOf(drag.Item), box.Center, context));
        }
    }

    private UiRect Settle(UiRect box, TouchLayoutItem item, LayoutContext context)
    {
        UiRect safe = context.SafeRect;
        float reach = GuideUnits * context.Px(1f);
        float? guideX = null;
        float? guideY = null;
        UiVec2 centre = box.Center;

        // Allowance shrinks as candidates are considered, so the nearest guide in each axis wins.
        float bestX = reach;
        float bestY = reach;

        void Try(UiVec2 at)
        {
            float dx = MathF.Abs(centre.X - at.X);
            float dy = MathF.Abs(centre.Y - at.Y);
            if (dx < bestX)
            {
                bestX = dx;
                guideX = at.X;
            }

            if (dy < bestY)
            {
                bestY = dy;
                guideY = at.Y;
            }
        }

        Try(safe.Center);
        foreach (TouchEditorItem other in _items)
        {
            // An item is never snapped to itself or to anything hidden.
            if (other.Item != item && !other.Hidden)
                Try(other.Box.Center);
        }

        float left = (guideX ?? centre.X) - box.Width * 0.5f;
        float top = (guideY ?? centre.Y) - box.Height * 0.5f;

        // A box wider than the safe area is centred in it; otherwise it is clamped to lie inside.
        float settledX = box.Width >= safe.Width ? safe.X + (safe.Width - box.Width) * 0.5f : Math.Clamp(left, safe.X, safe.Right - box.Width);
        float settledY = box.Height >= safe.Height ? safe.Y + (safe.Height - box.Height) * 0.5f : Math.Clamp(top, safe.Y, safe.Bottom - box.Height);

        // A guide is only shown where keeping the box on the screen left the snapped position alone.
        GuideX = guideX is not null && settledX == left ? guideX : null;
        GuideY = guideY is not null && settledY == top ? guideY : null;

        return new UiRect(settledX, settledY, box.Width, box.Height);
    }

    private void Press(TouchEditorControl control, in TouchPoint point, LayoutContext context)
    {
        switch (control.Widget)
        {
            case TouchEditorWidget.Add:
                Adding = !Adding;
                Selected = null;
                return;
            case TouchEditorWidget.PaletteItem:
                AddButton(control.Kind, context);
                return;
            case TouchEditorWidget.Slot1:
            case TouchEditorWidget.Slot2:
            case TouchEditorWidget.Slot3:
                int slot = control.Widget - TouchEditorWidget.Slot1;
                if (slot != Slot)
                {
                    Slot = slot;
                    // Undo history is per slot, so it is discarded on a switch; the other slot's
                    // edits are kept.
                    _undo.Clear();
                    Selected = null;
                }

                return;
            case TouchEditorWidget.Undo:
                Undo();
                return;
            case TouchEditorWidget.ResetAll:
                PushUndo();
                // Reset is undoable, since the whole layout is pushed before it is replaced.
                _working[Slot] = new TouchLayout();
                return;
            case TouchEditorWidget.StickMode:
                PushUndo();
                Working.StickMode = Working.StickMode == TouchStickMode.Fixed ? TouchStickMode.Floating : TouchStickMode.Fixed;
                return;
            case TouchEditorWidget.Flip:
                // Flipping is not an arrangement change, so it records no undo and does not make
                // the editor unsaved.
                BarAtBottom = !BarAtBottom;
                return;
            case TouchEditorWidget.Save:
                Save();
                return;
            case TouchEditorWidget.Exit:
                RequestExit();
                return;
            case TouchEditorWidget.Size:
            case TouchEditorWidget.Opacity:
                // One undo covers the whole slide, taken at the press, not one per step while
                // dragging.
                PushUndo();
                _slider = (point.Id, control.Widget);
                Slide(control.Widget, point.X);
                return;
            case TouchEditorWidget.Show:
                if (Selected is { } shown)
                {
                    PushUndo();
                    if (shown.IsReadout)
                    {
                        HudPlacement readout = Working.Resolve(shown.Readout);
                        Working.Set(shown.Readout, readout with { Visible = !readout.Visible });
                    }
                    else
                    {
                        TouchPlacement placement = PlacementOf(shown);
                        Place(shown, placement with { Visible = !placement.Visible });
                    }
                }

                return;
            case TouchEditorWidget.ResetItem:
                if (Selected is { } gone)
                {
                    PushUndo();
                    if (gone.IsReadout)
                        Working.Hud.Remove(gone.Readout);
                    else if (gone.IsExtra)
                    {
                        if (gone.Extra < Working.Extras.Count)
                            Working.Extras.RemoveAt(gone.Extra);

                        // Removing an extra shifts the indexes after it, so the selection is
                        // cleared rather than pointing at a neighbour.
                        Selected = null;
                    }
                    else
                        Working.Controls.Remove(gone.Control);
                }

                return;
            case TouchEditorWidget.PromptSave:
                Save();
                // Saved is raised before Closed, so the host has the strings by the time it
                // reopens its panel.
                Close();
                return;
            case TouchEditorWidget.PromptDiscard:
                Close();
                return;
            case TouchEditorWidget.PromptKeep:
                Prompting = false;
                return;
        }
    }

    private void Slide(TouchEditorWidget widget, float x)
    {
        if (Selected is not { } item)
            return;

        foreach (TouchEditorControl control in _bar)
        {
            if (control.Widget != widget)
                continue;

            (float left, float right) = SliderTrack(control.Box);
            // The track width is taken as at least one pixel, so a collapsed slider never divides
            // by zero.
            float position = Math.Clamp((x - left) / MathF.Max(1f, right - left), 0f, 1f);

            if (widget == TouchEditorWidget.Size)
            {
                float scale = 0.5f + position * 1.5f;
                // Scales snap to steps of 0.05 between 0.5 and 2, so a position of 0.33 gives
                // 0.995 and then 1.
                SetScale(item, MathF.Round(scale * 20f) / 20f);
            }
            else
            {
                float opacity = 0.1f + position * 0.9f;
                // Opacity snaps the same way, between 0.1 and 1.
                opacity = MathF.Round(opacity * 20f) / 20f;

                if (item.IsReadout)
                    Working.Set(item.Readout, Working.Resolve(item.Readout) with { Opacity = opacity });
                else
                    Place(item, PlacementOf(item) with { Opacity = opacity });
            }

            break;
        }
    }

    /// <summary>The span of a slider's box that its knob travels, less the knob's room at each end.</summary>
    public static (float Left, float Right) SliderTrack(UiRect box)
    {
        float knob = box.Height * 0.4f;
        return (box.X + knob, box.Right - knob);
    }

    private void SetScale(TouchLayoutItem item, float scale)
    {
        // A scale that is not finite is ignored, so NaN or infinity never reaches the layout.
        if (!float.IsFinite(scale))
            return;

        if (item.IsReadout)
        {
            HudPlacement placement = Working.Resolve(item.Readout);
            Working.Set(item.Readout, placement with { Scale = scale });
        }
        else
        {
            TouchPlacement placement = PlacementOf(item);
            Place(item, placement with { Scale = scale });
        }
    }

    /// <summary>Keeps a copy of the slot to go back to before a change, up to a fixed depth.</summary>
    private void PushUndo()
    {
        _undo.Add(Working.Clone());
        // Beyond 64 copies the oldest is dropped, so undo reaches back at most 64 changes.
        if (_undo.Count > UndoDepth)
            _undo.RemoveAt(0);
    }

    private void PushUndoOnce(ref Drag drag)
    {
        // A drag records its undo once, so a pinch and the moves that follow it undo together.
        if (!drag.Undoable)
        {
            PushUndo();
            drag = drag with { Undoable = true };
        }
    }

    internal static float WidthOf((TouchEditorWidget, float)[] row, float u, float gap)
    {
        // Starting at minus one gap leaves gaps only between buttons: widths 84 and 130 with a gap
        // of 10 make 224.
        float total = -gap;
        foreach ((_, float units) in row)
            total += units * u + gap;

        return total;
    }
}
