using FentaTec.UI.Layout;
using EditorDraw = FentaTec.UI.Editor.Theme.EditorDraw;

namespace FentaTec.UI.Editor.Input;

using Input = FentaTec.Input;

/// <summary>The editor's element tree root: it owns the retained tree, the focused element,
/// and the overlay layer — popups, drag labels, tooltips, toasts — that floats above every
/// window, drawn last.</summary>
public sealed class EditorRoot : EditorElement
{
    /// <summary>The time within which a second press counts as a multi-click.</summary>
    private const float DoubleClickSeconds = 0.4f;

    /// <summary>How long the pointer rests before the tooltip appears.</summary>
    private const float TooltipDelaySeconds = 0.6f;

    private static readonly Input.MouseButton[] Buttons =
    [
        Input.MouseButton.Left, Input.MouseButton.Right, Input.MouseButton.Middle,
    ];

    // The keys that repeat while held.
    private static readonly Input.KeyCode[] RepeatingKeys =
    [
        Input.KeyCode.Backspace, Input.KeyCode.Delete, Input.KeyCode.Enter,
        Input.KeyCode.Up, Input.KeyCode.Down, Input.KeyCode.Left, Input.KeyCode.Right,
        Input.KeyCode.PageUp, Input.KeyCode.PageDown,
    ];

    private readonly List<Popup> _popups = [];
    private readonly Focus.KeyRepeater _repeater = new(0.4f, 0.035f);

    private UiElement? _content;
    private EditorElement? _hovered;
    private EditorElement? _captured;
    private Input.MouseButton _captureButton;
    private EditorElement? _focused;

    // The pointer's position this frame.
    private UiVec2 _pointer;

    // Seconds since the program started, advanced by each Frame — the input snapshot
    // carries no clock, so timing is accumulated. (Negative infinity, not zero: the very
    // first press lands at time zero and must not pair with the default as a double click.)
    private double _clock;
    private double _lastPressTime = double.NegativeInfinity;
    private UiVec2 _lastPressPoint;
    private Input.MouseButton _lastPressButton;
    private int _clickCount;

    // The held repeating key, while it is held.
    private Input.KeyCode? _repeatKey;

    // Hover-tooltip timing: how long the pointer has rested, and what (if anything)
    // is showing.
    private float _stillSeconds;
    private string? _tooltip;

    // The drag in flight, when one is, and the drop target under the pointer.
    private DragDropData? _drag;
    private IDropTarget? _dropTarget;

    /// <summary>Creates the editor root with the given theme.</summary>
    /// <param name="theme">The theme every editor element reads.</param>
    public EditorRoot(Theme.EditorTheme theme) : base(theme)
    {
    }

    /// <summary>The window content, beneath every popup. Null until set.</summary>
    public UiElement? Content
    {
        get => _content;
        set
        {
            // The old content is removed before the new one goes in, so assigning the same element
            // again does not leave it in the tree twice.
            if (_content != null)
                RemoveChild(_content);
            _content = value;
            if (value != null)
                InsertFirst(value);
        }
    }

    /// <summary>The element owning keyboard input, or null when nothing does.</summary>
    public EditorElement? Focused => _focused;

    /// <summary>The element under the pointer, or null when the pointer is elsewhere.</summary>
    public EditorElement? Hovered => _hovered;

    /// <summary>The action table — commands and their keyboard shortcuts.</summary>
    public Actions.ActionTable Actions { get; } = new();

    /// <summary>The clipboard text fields copy, cut, and paste through — an in-memory one
    /// by default; settable so a host can supply the platform clipboard.</summary>
    public Text.IUiClipboard Clipboard { get; set; } = new Text.MemoryClipboard();

    /// <summary>The open popups, bottom of the stack first.</summary>
    public IReadOnlyList<Popup> Popups => _popups;

    /// <summary>The toast notifications floating above every window.</summary>
    public Toasts Toasts { get; } = new();

    /// <summary>The cursor shape the captured or hovered element asks for. Arrow when
    /// there is none.</summary>
    public EditorCursor CursorShape => (_captured ?? _hovered)?.Cursor ?? EditorCursor.Arrow;

    /// <summary>The pointer's position at the last frame.</summary>
    public UiVec2 PointerPosition => _pointer;

    /// <summary>The hover tooltip showing beneath the pointer, or null.</summary>
    public string? VisibleTooltip => _tooltip;

    /// <summary>The drag in flight, or null when none is.</summary>
    public DragDropData? Dragging => _drag;

    /// <summary>Advances one frame: lays out, routes the input snapshot to the tree, updates
    /// every element, and re-lays out for the state the update produced.</summary>
    /// <param name="input">This frame's coalesced input snapshot.</param>
    /// <param name="width">The viewport width, in CSS pixels.</param>
    /// <param name="height">The viewport height, in CSS pixels.</param>
    /// <param name="elapsedSeconds">The frame's elapsed time, in seconds.</param>
    public void Frame(Input.InputState input, float width, float height, float elapsedSeconds)
    {
        ArgumentNullException.ThrowIfNull(input);
        _clock += elapsedSeconds;
        Layout(width, height);
        // Pointer routing runs before keys, so a press that opens a popup or moves focus this
        // frame decides where this frame's keys go.
        RoutePointer(input.Mouse, Modifiers(input.Keyboard), elapsedSeconds);
        RouteKeys(input.Keyboard, elapsedSeconds);
        Update(elapsedSeconds);
        Toasts.Update(elapsedSeconds);
        // Layout depends on state the frame just changed — a popup opened, a rename field
        // revealed — so the tree is made consistent again before the next draw.
        Layout(width, height);
    }

    /// <summary>Lays the tree out for the given viewport, the root filling it; a viewport
    /// never collapses below one pixel.</summary>
    /// <param name="width">The viewport width, in CSS pixels.</param>
    /// <param name="height">The viewport height, in CSS pixels.</param>
    public void Layout(float width, float height)
    {
        // Both sizes are clamped to at least 1, so a minimized or zero-size window never lays out
        // with a zero or negative size.
        LayoutContext context = new(MathF.Max(1, width), MathF.Max(1, height),
            new UiVec2(MathF.Max(1, width), MathF.Max(1, height)), default, 1, 1);
        Measure(context, context.Viewport);
        Arrange(new UiRect(0, 0, context.Viewport.X, context.Viewport.Y));
    }

    /// <summary>Moves keyboard focus to <paramref name="element"/>, or clears it when
    /// null, notifying the elements gaining and losing it.</summary>
    /// <param name="element">The element to focus, or null to clear focus.</param>
    public void SetFocus(EditorElement? element)
    {
        if (element == _focused)
            return;
        EditorElement? lost = _focused;
        _focused = element;
        // The field is updated before either notification, so a handler that reads Focused sees
        // the new element.
        lost?.OnFocusChanged(false);
        element?.OnFocusChanged(true);
    }

    /// <summary>Opens a popup — a menu, a dropdown list, a context menu — layered above the
    /// window content. A popup that is already open is left as it is.</summary>
    /// <param name="popup">The popup to open.</param>
    public void ShowPopup(Popup popup)
    {
        ArgumentNullException.ThrowIfNull(popup);
        if (_popups.Contains(popup))
            return;
        _popups.Add(popup);
        AddChild(popup);
    }

    /// <summary>Closes a popup, and (recursively) any popup it owns, clearing focus when
    /// focus lay inside it. Closing an absent popup is a no-op.</summary>
    /// <param name="popup">The popup to close.</param>
    public void ClosePopup(Popup popup)
    {
        ArgumentNullException.ThrowIfNull(popup);
        if (!_popups.Contains(popup))
            return;
        // The owned popups are snapshotted, because each recursive close changes _popups. Children
        // close before their owner, so their Closed events fire first.
        foreach (Popup child in _popups.Where(p => p.Owner == popup).ToArray())
            ClosePopup(child);
        _popups.Remove(popup);
        RemoveChild(popup);
        // Focus is cleared when it sits inside the closing popup, so keys are never routed to a
        // detached element.
        if (_focused is not null && _focused.IsWithin(popup))
            SetFocus(null);
        popup.RaiseClosed();
    }

    /// <summary>Closes every open popup, submenus included.</summary>
    public void CloseAllPopups()
    {
        // Always closing index 0 also takes its owned popups with it, so the loop ends once the
        // list is empty.
        while (_popups.Count > 0)
            ClosePopup(_popups[0]);
    }

    /// <summary>Begins a drag: the payload follows the pointer, and drop targets under it
    /// light up. The drag ends — and the payload is applied, in a drop target's case — when
    /// the captured button is released.</summary>
    /// <param name="drag">The payload of the drag.</param>
    public void BeginDragDrop(DragDropData drag)
    {
        ArgumentNullException.ThrowIfNull(drag);
        _drag = drag;
        // The tooltip is hidden as soon as a drag starts, and the overlay draws the drag label in
        // place of a tooltip.
        _tooltip = null;
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        _content?.Measure(context, available);
        // Popups measure with the whole window available.
        foreach (Popup popup in _popups)
            popup.Measure(context, available);
        return available;
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        _content?.Arrange(contentRect);
        foreach (Popup popup in _popups)
        {
            UiVec2 size = popup.DesiredSize;
            popup.Arrange(popup.Place(size, contentRect.Size));
        }
    }

    protected override void OnDrawOverlay(UiPainter painter)
    {
        Toasts.Draw(painter, Theme, Bounds);
        if (_drag is { } drag)
        {
            DrawDragLabel(painter, drag);
            return;
        }
        if (_tooltip is not { } text)
            return;
        float pad = Theme.Px(6);
        Text.UiFont font = Theme.SmallFont;
        float size = Theme.SmallTextSize;
        UiVec2 box = new(font.MeasureWidth(text.AsSpan(), size) + pad * 2,
            font.LineHeight(size) + pad * 1.4f);
        // The tooltip sits down and to the right of the pointer. It is pulled left at the right
        // edge, flipped above the pointer at the bottom, and clamped to 0 at the top and left.
        float x = MathF.Min(_pointer.X + Theme.Px(12), Bounds.Width - box.X);
        float y = _pointer.Y + Theme.Px(20);
        if (y + box.Y > Bounds.Height)
            y = _pointer.Y - box.Y - Theme.Px(6);
        UiRect rect = new(MathF.Round(MathF.Max(0, x)), MathF.Round(MathF.Max(0, y)),
            box.X, box.Y);
        EditorDraw.Shadow(painter, Theme, rect);
        EditorDraw.Frame(painter, Theme, rect, Theme.Popup, Theme.BorderStrong);
        painter.DrawText(font, text.AsSpan(), new UiVec2(rect.X + pad,
            MathF.Round(rect.Y + pad * 0.7f)), size, Theme.Text, Drawing.UiBlend.Opaque);
    }

    private void DrawDragLabel(UiPainter painter, DragDropData drag)
    {
        float pad = Theme.Px(6);
        UiVec2 box = new(Theme.Font.MeasureWidth(drag.Label.AsSpan(), Theme.TextSize)
            + pad * 2, Theme.ControlHeight);
        UiRect rect = new(MathF.Round(_pointer.X + Theme.Px(14)),
            MathF.Round(_pointer.Y + Theme.Px(14)), box.X, box.Y);
        EditorDraw.Shadow(painter, Theme, rect);
        EditorDraw.Frame(painter, Theme, rect, Theme.Popup,
            _dropTarget is null ? Theme.BorderStrong : Theme.Accent);
        EditorDraw.Label(painter, Theme, drag.Label,
            rect.Deflate(new Thickness(pad, 0)),
            _dropTarget is null ? Theme.TextMuted : Theme.Text);
    }

    private static KeyModifiers Modifiers(Input.KeyboardState keyboard)
    {
        KeyModifiers modifiers = KeyModifiers.None;
        if (keyboard.IsDown(Input.KeyCode.LShift) || keyboard.IsDown(Input.KeyCode.RShift))
            modifiers |= KeyModifiers.Shift;
        if (keyboard.IsDown(Input.KeyCode.LControl) || keyboard.IsDown(Input.KeyCode.RControl))
            modifiers |= KeyModifiers.Control;
        if (keyboard.IsDown(Input.KeyCode.LAlt) || keyboard.IsDown(Input.KeyCode.RAlt))
            modifiers |= KeyModifiers.Alt;
        return modifiers;
    }

    /// <summary>The nearest <see cref="EditorElement"/> at or above the parameter — other
    /// elements are walked through.</summary>
    private static EditorElement? EditorTarget(UiElement? element)
    {
        for (UiElement? cursor = element; cursor is not null; cursor = cursor.Parent)
            if (cursor is EditorElement editor)
                return editor;
        return null;
    }

    /// <summary>The next event target up from <paramref name="element"/>.</summary>
    private static EditorElement? NextTarget(EditorElement element) => EditorTarget(element.Parent);

    private void RoutePointer(Input.MouseState mouse, KeyModifiers modifiers,
        float elapsedSeconds)
    {
        UiVec2 point = new(mouse.X, mouse.Y);
        bool moved = point != _pointer;
        _pointer = point;

        if (_captured is { } captured)
        {
            // Window-level capture: while a mouse is down every event belongs to the one
            // element that pressed, wherever the pointer goes. A drag in flight rides the
            // same capture but leaves the move to the drop targets beneath it.
            if (_drag is { } drag)
            {
                // The target is re-resolved every frame, not only on moves, because layout can
                // shift elements under a resting pointer.
                _dropTarget = DropTargetAt(point, drag);
                if (moved)
                    _dropTarget?.DragOver(drag, point);
                if (!mouse.IsDown(_captureButton))
                {
                    // The target is copied before the drag state is cleared, so Drop still reaches
                    // it after capture has ended.
                    IDropTarget? target = _dropTarget;
                    _drag = null;
                    _dropTarget = null;
                    // Capture ends before OnPointerUp, so a handler that starts a new capture or
                    // drag is not undone right afterwards.
                    EndCapture();
                    captured.OnPointerUp(new PointerEvent(point, _captureButton,
                        _clickCount, modifiers));
                    // Drop comes after OnPointerUp, so the source finishes its release before the
                    // target applies the payload.
                    target?.Drop(drag, point);
                }
            }
            else
            {
                if (moved)
                    captured.OnPointerMove(new PointerEvent(point, _captureButton,
                        _clickCount, modifiers));
                if (!mouse.IsDown(_captureButton))
                {
                    EndCapture();
                    captured.OnPointerUp(new PointerEvent(point, _captureButton,
                        _clickCount, modifiers));
                }
            }
            // While captured, hover, tooltip, new presses and the wheel are all skipped; hover
            // catches up on the first frame after release.
            return;
        }

        UpdateHover(point, moved, modifiers);
        UpdateTooltip(moved, elapsedSeconds);

        foreach (Input.MouseButton button in Buttons)
            if (mouse.WasPressed(button))
            {
                Press(point, button, modifiers);
                if (_captured is not null)
                    return; // the press captured the pointer: the wheel below is not routed
            }

        if (mouse.WheelDelta != 0)
            for (EditorElement? target = _hovered; target is not null; target = NextTarget(target))
                if (target.IsEnabled && target.OnWheel(point, mouse.WheelDelta, modifiers))
                    break;
    }

    /// <summary>The drop target under the point while dragging: the nearest enabled editor
    /// element that accepts the drag.</summary>
    private IDropTarget? DropTargetAt(UiVec2 point, DragDropData drag)
    {
        for (UiElement? cursor = HitTest(point); cursor is not null; cursor = cursor.Parent)
        {
            if (cursor is not IDropTarget target)
                continue;
            if ((cursor as EditorElement)?.IsEnabled == true && target.CanDrop(drag))
                return target;
        }
        return null;
    }

    private void UpdateHover(UiVec2 point, bool moved, KeyModifiers modifiers)
    {
        EditorElement? now = EditorTarget(HitTest(point));
        if (now != _hovered)
        {
            EditorElement? lost = _hovered;
            if (lost is not null)
            {
                lost.IsPointerOver = false;
                lost.OnPointerOverChanged(false);
            }
            _hovered = now;
            _stillSeconds = 0;
            _tooltip = null;
            if (now is not null)
            {
                now.IsPointerOver = true;
                now.OnPointerOverChanged(true);
            }
        }
        if (moved && now is not null)
            now.OnPointerMove(new PointerEvent(point, Input.MouseButton.Left, 0, modifiers));
    }

    /// <summary>Times the hover tooltip: it appears after the pointer rests and clears the
    /// instant the pointer moves again.</summary>
    private void UpdateTooltip(bool moved, float elapsedSeconds)
    {
        if (moved)
        {
            _stillSeconds = 0;
            _tooltip = null;
            return;
        }
        _stillSeconds += elapsedSeconds;
        // A non-empty tooltip appears only after 0.6 s of stillness. It is set once, and is reset
        // by a move, a hover change or a press.
        if (_tooltip is null && _stillSeconds >= TooltipDelaySeconds
            && _hovered?.Tooltip is { Length: > 0 } tip)
            _tooltip = tip;
    }

    private void Press(UiVec2 point, Input.MouseButton button, KeyModifiers modifiers)
    {
        _tooltip = null;
        _stillSeconds = 0;
        // Clicks chain only on the same button, within 0.4 seconds and within 4 scaled pixels on
        // each axis. With presses at 0.0 s, 0.3 s and 0.65 s the count runs 1, 2, 3, because each
        // gap is measured from the press before it.
        bool doublePress = button == _lastPressButton
            && _clock - _lastPressTime <= DoubleClickSeconds
            && MathF.Abs(point.X - _lastPressPoint.X) <= Theme.Px(4)
            && MathF.Abs(point.Y - _lastPressPoint.Y) <= Theme.Px(4);
        _clickCount = doublePress ? _clickCount + 1 : 1;
        _lastPressTime = _clock;
        _lastPressPoint = point;
        _lastPressButton = button;

        // Dismissal: a press closes the popups above the one it landed in (or above the
        // topmost modal one). Unless the closed top popup swallows the press, it then goes
        // on to whatever lies under the pointer; a modal popup absorbs presses outside.
        if (_popups.Count > 0)
        {
            // Both searches run from the top, so a press where popups overlap counts as inside the
            // topmost one. Each is -1 when nothing matches.
            int inside = _popups.FindLastIndex(p => p.Bounds.Contains(point));
            int modal = _popups.FindLastIndex(p => p.IsModal);
            // Everything at or below this index stays open. For example, with three popups, a
            // press in index 0 and no modal popup closes indices 2 and 1.
            int keepAbove = Math.Max(inside, modal);
            if (keepAbove < _popups.Count - 1)
            {
                // Whether to swallow is read from the topmost popup before any popup closes,
                // because closing changes which one is on top.
                bool swallow = _popups[^1].SwallowsDismissingPress;
                while (_popups.Count - 1 > keepAbove)
                    ClosePopup(_popups[^1]);
                if (swallow)
                    return;
                // Hover is recomputed without a move event, because the popup that was under the
                // pointer has gone and the press must reach what is now beneath it.
                UpdateHover(point, false, modifiers);
            }
            // A press outside every popup while a modal popup is open goes no further, even when
            // no popup was closed.
            if (inside < 0 && modal >= 0)
                return;
        }

        if (button == Input.MouseButton.Left)
        {
            EditorElement? focus = _hovered;
            // Focus moves to the nearest enabled, focusable ancestor. When there is none, focus is
            // cleared. An element with FocusOnPress false keeps the current focus where it is.
            while (focus is not null && (!focus.Focusable || !focus.IsEnabled))
                focus = NextTarget(focus);
            if (focus is null || focus.FocusOnPress)
                SetFocus(focus);
        }

        PointerEvent press = new(point, button, _clickCount, modifiers);
        // The press bubbles upward until an enabled element accepts it. The first to accept
        // captures the pointer until that button is released.
        for (EditorElement? target = _hovered; target is not null; target = NextTarget(target))
            if (target.IsEnabled && target.OnPointerDown(press))
            {
                _captured = target;
                _captureButton = button;
                target.IsCapturing = true;
                return;
            }
    }

    private void EndCapture()
    {
        if (_captured is not null)
        {
            _captured.IsCapturing = false;
            _captured = null;
        }
    }

    private void RouteKeys(Input.KeyboardState keyboard, float elapsedSeconds)
    {
        KeyModifiers modifiers = Modifiers(keyboard);
        while (keyboard.TryDequeuePress(out Input.KeyCode key))
        {
            // A new press of a repeating key replaces the held one, so only the most recent such
            // key repeats.
            if (Array.IndexOf(RepeatingKeys, key) >= 0)
            {
                _repeatKey = key;
                _repeater.Reset();
                // Poll once at once so its resting timer counts from this press.
                _repeater.Poll(keyboard, key, 0);
            }
            KeyEvent press = new(key, modifiers);
            DispatchKey(press);
        }
        // In a frame where the held key was freshly pressed, the dequeued press stands in for it,
        // so the repeater is not advanced twice.
        if (_repeatKey is { } held && !keyboard.WasPressed(held))
        {
            if (_repeater.Poll(keyboard, held, elapsedSeconds))
                DispatchKey(new KeyEvent(held, modifiers, IsRepeat: true));
            else if (!keyboard.IsDown(held))
                _repeatKey = null;
        }
        while (keyboard.TryDequeueCharacter(out char character))
        {
            // Control and non-printing characters never become text, nor does a character
            // typed with Control alone (Control with Alt still types).
            if (character < ' ' || character == 127
                || (modifiers & (KeyModifiers.Control | KeyModifiers.Alt)) == KeyModifiers.Control)
                continue;
            for (EditorElement? target = _focused; target is not null; target = NextTarget(target))
                if (target.IsEnabled && target.OnText(character))
                    break;
        }
    }

    private void DispatchKey(in KeyEvent e)
    {
        // Escape cancels a capture in progress.
        if (e.Key == Input.KeyCode.Escape && _captured is { } captured)
        {
            _drag = null;
            _dropTarget = null;
            EndCapture();
            captured.OnCaptureLost();
            return;
        }

        EditorElement? target = _focused ?? (_popups.Count > 0 ? _popups[^1] : null);
        // When popups are open, keys go to the topmost one unless focus is inside it, so a field
        // beneath a popup does not get keys while the popup is up.
        if (_popups.Count > 0 && (target is null || !target.IsWithin(_popups[^1])))
            target = _popups[^1];
        for (EditorElement? node = target; node is not null; node = NextTarget(node))
            if (node.IsEnabled && node.OnKeyDown(e))
                return;

        // Escape closes only the topmost popup, and only when no element in the chain handled it.
        if (e.Key == Input.KeyCode.Escape && _popups.Count > 0)
            ClosePopup(_popups[^1]);
        else if (!(_focused?.AcceptsText == true
                && (e.Modifiers & (KeyModifiers.Control | KeyModifiers.Alt)) == 0
                && e.Key is not (>= Input.KeyCode.F1 and <= Input.KeyCode.F10
                    or Input.KeyCode.F11 or Input.KeyCode.F12))
            && (!e.IsRepeat || e.Key is Input.KeyCode.Z or Input.KeyCode.Y))
            // Unhandled keys fire action shortcuts, except that a focused text field keeps
            // plain keys for itself (function keys still reach the actions). Of the
            // repeats, only those of Z and Y fire.
            Actions.TryShortcut(e);
    }

    /// <summary>Inserts <paramref name="element"/> beneath every element the tree already
    /// holds.</summary>
    private void InsertFirst(UiElement element)
    {
        // The children are copied before the list is cleared, because Children is enumerated while
        // the tree is being rebuilt.
        UiElement[] existing = Children.ToArray();
        ClearChildren();
        AddChild(element);
        foreach (UiElement child in existing)
            AddChild(child);
    }
}
