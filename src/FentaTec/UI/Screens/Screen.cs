using FentaTec.Input;
using FentaTec.UI.Animation;
using FentaTec.UI.Drawing;
using FentaTec.UI.Focus;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Screens;

/// <summary>
/// A full-screen UI page: a widget tree that builds from the live viewport layout,
/// holds keyboard focus, and supports enter/exit transitions.
/// </summary>
public abstract class Screen
{
    /// <summary>
    /// Delay, in seconds per built control, between successive controls' entrances, and the
    /// cap on that delay.
    /// </summary>
    public const float EntranceStagger = 0.04f;

    /// <summary>
    /// Caps the stagger so long trees finish entering quickly: at 0.04 s per control, the eighth
    /// control onward all start at 0.3 s.
    /// </summary>
    public const float MaxEntranceDelay = 0.3f;

    // How long the pointer must rest on a control before its tooltip appears, and how quickly
    // the text fades in once it has. They reset the instant the pointer moves.
    private const float TooltipDwellSeconds = 0.5f;
    private const float TooltipFadeSeconds = 0.12f;

    /// <summary>Unique name the <see cref="ScreenStack"/> identifies the screen by.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// The screen's widget tree, built from <see cref="BuildRoot"/> whenever the viewport changes.
    /// </summary>
    public UiElement? Root { get; private set; }

    /// <summary>The focus manager owning the screen.</summary>
    public FocusManager? Focus { get; private set; }

    public ScreenPhase Phase { get; private set; }

    /// <summary>0..1; rises while entering, falls while exiting.</summary>
    public float Transition => _transition.Value;

    private readonly Tween _transition = new(0, 0.35f, Ease.OutQuint);
    private Control? _hovered;

    // The control a press landed on, until the button is released. Scrollbar drags are
    // exclusive: while one is in progress the scrollbar owns the pointer and nothing else
    // receives it.
    private Control? _captured;
    private ScrollView? _scrollbarDrag;

    // The tooltip pipeline: the control under the pointer, where the pointer rested, and for how long.
    private Control? _tooltipTarget;
    private UiVec2 _tooltipAnchor;
    private float _tooltipDwell;

    private LayoutContext? _layout;
    /// <summary>
    /// Starts at an impossible size so the first Prepare always builds; Invalidate resets it to the
    /// same value to force a rebuild.
    /// </summary>
    private UiVec2 _builtViewport = new(-1, -1);

    /// <summary>The most recently prepared layout context; null before first Prepare.</summary>
    protected LayoutContext? Layout => _layout;

    /// <summary>
    /// One-finger touch navigation. Presses, releases and moves arrive as mouse input; what
    /// is read from the finger is the drag distance: a gesture that travels further than
    /// 8 units, or 2.5% of the root's height if more, scrolls whatever is under it, and its
    /// release does not activate the control it touched down on.
    /// </summary>
    private UiVec2? _touchDown;

    private UiVec2 _touchLast;
    private bool _touchScrolling;

    /// <summary>Builds the widget tree for the current layout. May use <c>PixelUnit</c>s freely.</summary>
    protected abstract UiElement BuildRoot(LayoutContext context);

    /// <summary>The control focus should land on when the screen appears; null for the first focusable.</summary>
    protected virtual Control? InitialFocus => null;

    /// <summary>
    /// A part of the tree (e.g. a cursor arrow) that is drawn outside the transition fade and
    /// never animates in. Null for none.
    /// </summary>
    protected virtual UiElement? Chrome => null;

    /// <summary>
    /// Whether <see cref="ScreenStack.Update"/> should leave the tick's queued presses alone when
    /// this screen is on top —
    /// true means it will consume them in <see cref="Update"/> itself. Default false: the queued
    /// presses feed this tick's navigation.
    /// </summary>
    public virtual bool CapturesQueuedNavigation => false;

    /// <summary>True once the exit transition has finished and the stack should drop the screen.</summary>
    public bool IsFinishedExiting => Phase == ScreenPhase.Exiting && _transition.IsComplete && _transition.Value <= 0;

    /// <summary>The control whose tooltip is showing, or null while none is.</summary>
    public Control? TooltipControl =>
        _tooltipDwell >= TooltipDwellSeconds && _tooltipTarget is { Tooltip: { Length: > 0 } } target ? target : null;

    /// <summary>
    /// Rebuilds the tree if the viewport changed, then measures and arranges it.
    /// </summary>
    public void Prepare(LayoutContext context, IUiSoundSink? sounds = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        _layout = context;

        bool rebuilt = false;
        // A rebuild replaces the whole tree and focus manager, so hover, capture and focus state
        // held on old controls no longer point into the live tree.
        if (Root is null || _builtViewport != context.Viewport)
        {
            Root = BuildRoot(context);
            Root.Sounds = sounds;
            Focus = new FocusManager(Root);
            _builtViewport = context.Viewport;
            rebuilt = true;
            OnBuilt();
        }

        // Measured and arranged on every Prepare, not only after a rebuild, so size changes inside
        // an unchanged viewport still lay out.
        Root.Measure(context, context.SafeRect.Size);
        Root.Arrange(context.SafeRect);
        // Cleared here so the stack's second Prepare pass only repeats layout for screens flagged
        // again during the update.
        LayoutRequested = false;

        if (rebuilt)
        {
            if (InitialFocus is { CanFocus: true } first)
            {
                Focus.Focus(first);
                // A control deep in a scrolling panel may be built below the clip; bring it
                // into view so focus never lands on an invisible control.
                ScrollView? scroll = first.FindAncestor<ScrollView>();
                if (scroll is not null)
                {
                    // Bounds are only valid after the Arrange above, which is why the reveal
                    // happens after the first layout pass.
                    scroll.EnsureVisible(first.Bounds);
                    // EnsureVisible only eases; the reveal must be in place before the screen is
                    // drawn.
                    scroll.SnapToTarget();
                    // Arranged again because SnapToTarget moved the scroll offset after the first
                    // arrange had placed the children.
                    Root.Arrange(context.SafeRect);
                }
            }
            else
            {
                Focus.FocusFirst();
            }

            // Controls stagger their appearance while the screen is still entering; otherwise
            // (and for the chrome) they appear at once.
            ApplyEntrance(animate: Phase == ScreenPhase.Entering && !_transition.IsComplete);
        }
        // Runs on every Prepare so focus is rechecked against the current tree even when it was
        // not rebuilt.
        Focus.Validate();
    }

    /// <summary>
    /// True after <see cref="RequestLayout"/> until the next <see cref="Prepare"/> has
    /// measured and arranged the tree again.
    /// </summary>
    public bool LayoutRequested { get; private set; }

    /// <summary>
    /// Flags the layout stale: the stack prepares the screen again before the frame is drawn.
    /// </summary>
    protected void RequestLayout()
    {
        LayoutRequested = true;
    }

    /// <summary>
    /// Forces the next <see cref="Prepare"/> to rebuild the tree. Used where state a builder
    /// read changed without the viewport doing so.
    /// </summary>
    protected void Invalidate()
    {
        // No real viewport equals (-1, -1), so the comparison in Prepare fails and the tree is
        // rebuilt.
        _builtViewport = new UiVec2(-1, -1);
    }

    /// <summary>Starts the enter transition.</summary>
    public void BeginEnter()
    {
        Phase = ScreenPhase.Entering;
        _transition.Retarget(1f);
        OnEnter();
    }

    /// <summary>Makes the screen present at once, without the enter transition.</summary>
    public void SnapPresent()
    {
        Phase = ScreenPhase.Active;
        _transition.SnapTo(1f);
        OnEnter();
    }

    /// <summary>
    /// The screen is kept alive but a new screen went on top. Stops
    /// reacting to input but stays in the stack.
    /// </summary>
    public void Cover() => Phase = ScreenPhase.Covered;

    /// <summary>Resumed on top again.</summary>
    public void Uncover()
    {
        Phase = ScreenPhase.Active;
        // Focus returns to the first focusable control, not to whatever held focus before the
        // screen was covered.
        Focus?.FocusFirst();
    }

    // Controls stagger their appearance in tree order. Applied once per build, in the Prepare
    // that rebuilt the tree. Controls within the chrome never animate in; they appear at once.
    private void ApplyEntrance(bool animate)
    {
        if (Root is null)
        {
            return;
        }

        UiElement? chrome = Chrome;
        int index = 0;
        foreach (UiElement element in Root.Descendants())
        {
            if (element is not Control control)
            {
                continue;
            }

            // Chrome controls do not advance the index, so they leave no gap in the stagger of the
            // other controls.
            if (!animate || (chrome is not null && control.IsWithin(chrome)))
            {
                control.Visual.AppearInstantly();
            }
            else
            {
                control.PlayEnter(MathF.Min(index * EntranceStagger, MaxEntranceDelay));
                index++;
            }
        }
    }

    /// <summary>Starts the exit transition.</summary>
    public void BeginExit()
    {
        Phase = ScreenPhase.Exiting;
        _transition.Retarget(0f);
        OnExit();
    }

    /// <summary>
    /// Advances transitions, processes input for the current phase and the subclass. Returns
    /// true when the screen requested back.
    /// </summary>
    public bool Update(float elapsedSeconds, UiNavigation nav, InputState input)
    {
        ArgumentNullException.ThrowIfNull(nav);

        // The transition advances before the phase check, so an enter that completes this tick
        // goes Active and handles input this same tick.
        _transition.Update(elapsedSeconds);
        Root?.Update(elapsedSeconds);

        if (_transition.IsComplete && Phase == ScreenPhase.Entering)
        {
            Phase = ScreenPhase.Active;
        }

        bool backRequested = false;
        if (Phase == ScreenPhase.Active)
        {
            backRequested = HandleInput(nav, input);
        }

        UpdateTooltip(elapsedSeconds, input);
        OnUpdate(elapsedSeconds);
        return backRequested;
    }

    // Dwell tracking: the pointer resting on one control past the delay. Movement, a change of
    // hovered control or leaving the active phase restarts it.
    private void UpdateTooltip(float elapsedSeconds, InputState input)
    {
        MouseState mouse = input.Mouse;
        // Leaving the active phase clears the target, so an exiting or covered screen never keeps
        // a tooltip up.
        if (mouse.DeltaX != 0 || mouse.DeltaY != 0 || !ReferenceEquals(_hovered, _tooltipTarget) || Phase != ScreenPhase.Active)
        {
            _tooltipTarget = Phase == ScreenPhase.Active ? _hovered : null;
            _tooltipAnchor = new UiVec2(mouse.X, mouse.Y);
            _tooltipDwell = 0;
            return;
        }

        // Dwell only accrues for controls with tooltip text; others keep dwell at zero.
        if (_tooltipTarget?.Tooltip is { Length: > 0 })
        {
            _tooltipDwell += elapsedSeconds;
        }
    }

    /// <summary>
    /// Draws the background, the widget tree, and the foreground with the transition opacity
    /// applied.
    /// </summary>
    public void Draw(UiPainter painter)
    {
        ArgumentNullException.ThrowIfNull(painter);
        // The chrome is drawn after the faded tree below, so it stays fully present however
        // the transition has faded the screen.
        UiElement? chrome = Phase == ScreenPhase.Exiting ? null : Chrome;
        Visibility chromeVisibility = chrome?.Visibility ?? Visibility.Visible;
        if (chrome is not null)
        {
            // Hidden for the faded pass so Root.Draw skips it; its own visibility is restored and
            // it is drawn unfaded afterwards.
            chrome.Visibility = Visibility.Hidden;
        }

        painter.PushOpacity(Transition);
        OnDrawBackground(painter);
        Root?.Draw(painter);
        OnDrawForeground(painter);
        painter.PopOpacity();
        if (chrome is not null)
        {
            chrome.Visibility = chromeVisibility;
            chrome.Draw(painter);
        }

        // The hover tooltip. Drawn last and outside the transition fade, with its own fade-in.
        DrawTooltip(painter);
    }

    private void DrawTooltip(UiPainter painter)
    {
        if (_tooltipDwell < TooltipDwellSeconds || _tooltipTarget is not { Tooltip: { Length: > 0 } } target)
        {
            return;
        }

        LayoutContext context = painter.Context;
        UiTheme theme = target.Theme;
        float size = context.Px(theme.BodyTextSize * 0.9f);
        float pad = context.Px(12);
        string text = theme.Body.WrapText(target.Tooltip, size, context.Px(360));
        UiVec2 measured = theme.Body.Measure(text.AsSpan(), size);
        float width = measured.X + pad * 2;
        float height = measured.Y + pad * 2;

        // The tip sits right of the pointer and below the control, and flips to the other
        // side of each when it would run off the viewport.
        float gap = context.Px(18);
        float edge = context.Px(8);
        UiRect bounds = target.Bounds;
        UiVec2 viewport = context.Viewport;
        float x = _tooltipAnchor.X + gap;
        if (x + width > viewport.X)
        {
            // Flipped left of the pointer and clamped at 0, so a tip wider than the viewport pins
            // to the left edge instead.
            x = MathF.Max(0, _tooltipAnchor.X - gap - width);
        }

        float y = bounds.Bottom + edge;
        if (y + height > viewport.Y)
        {
            // Flipped above the control and clamped at 0, in the same way as the horizontal flip.
            y = MathF.Max(0, bounds.Y - edge - height);
        }

        var tip = new UiRect(x, y, width, height);
        // Fades in over 0.12 s after the dwell: at 0.56 s of dwell, alpha is (0.56 - 0.5) / 0.12 =
        // 0.5.
        float alpha = Math.Clamp((_tooltipDwell - TooltipDwellSeconds) / TooltipFadeSeconds, 0f, 1f);
        painter.PushOpacity(alpha);
        painter.FillRect(tip, theme.Panel.WithAlpha(246));
        painter.StrokeRect(tip, context.Px(1), theme.Accent.WithAlpha(110));
        painter.DrawText(theme.Body, text.AsSpan(), new UiVec2(x + pad, y + pad), size, theme.Text);
        painter.PopOpacity();
    }

    /// <summary>Called once when the widget tree is (re)built for a new viewport.</summary>
    protected virtual void OnBuilt() { }

    /// <summary>Called when the screen enters or is snapped present.</summary>
    protected virtual void OnEnter() { }

    /// <summary>Called when the exit transition starts.</summary>
    protected virtual void OnExit() { }

    /// <summary>Called once per tick, after input is processed.</summary>
    protected virtual void OnUpdate(float elapsedSeconds) { }

    /// <summary>Called before the widget tree is drawn. Backgrounds and tiled art go here.</summary>
    protected virtual void OnDrawBackground(UiPainter painter) { }

    /// <summary>Called after the widget tree is drawn, still inside the transition opacity.</summary>
    protected virtual void OnDrawForeground(UiPainter painter) { }

    /// <summary>
    /// Touch handling. A press on a control that captures the pointer hands it the drag;
    /// otherwise the press is remembered, a gesture that moves far enough scrolls, and a
    /// release that did not scroll taps the control it started on. Returns true when the
    /// input was consumed here.
    /// </summary>
    private bool HandleTouch(MouseState mouse, UiVec2 pointer, FocusManager focus)
    {
        if (mouse.WasPressed(MouseButton.Left))
        {
            UpdateHover(pointer);
            if (focus.FocusAt(pointer) is Control pressed && pressed.IsEnabled && pressed.CapturesPointer(pointer))
            {
                _captured = pressed;
                // Clearing the touch origin keeps the touch path from also tapping or scrolling
                // while the control holds capture.
                _touchDown = null;
                return true;
            }

            _touchDown = pointer;
            _touchLast = pointer;
            _touchScrolling = false;
            // Touch presses never activate on press; activation waits for a release without
            // scrolling.
            return true;
        }

        if (_touchDown is not { } down)
        {
            return false;
        }

        if (mouse.IsDown(MouseButton.Left))
        {
            // 8 units, or 2.5% of the root's height if more, separates a tap from a scroll
            // gesture. Past the distance, the scrollables under the press point move by the
            // finger's travel in row units, and the release stops being a tap.
            float threshold = MathF.Max(8, (Root?.Bounds.Height ?? 0) * 0.025f);
            // Latches: once a gesture has scrolled, moving back near the origin does not make its
            // release a tap again.
            _touchScrolling = _touchScrolling || MathF.Abs(pointer.Y - down.Y) > threshold;
            if (_touchScrolling)
            {
                // Scroll amount is in rows of 110 logical pixels: a 55-pixel drag scrolls half a
                // notch.
                float rowHeight = _layout?.Px(110) ?? 110;
                float delta = pointer.Y - _touchLast.Y;
                if (delta != 0 && rowHeight > 0)
                {
                    // Scrolls what lies under the original press point, not the current finger
                    // position.
                    ScrollUnderPointer(down, delta / rowHeight);
                }
            }

            _touchLast = pointer;
            return true;
        }

        _touchDown = null;
        // The tap goes to the control under the press point, not the release point.
        if (!_touchScrolling && focus.FocusAt(down) is Control tapped)
        {
            tapped.ActivateAt(down);
        }

        return true;
    }

    /// <summary>True while a press or a scrollbar drag owns the pointer.</summary>
    protected bool IsPointerCaptured => _captured is not null || _scrollbarDrag is not null;

    /// <summary>Reads input during the active phase and drives focus and widget behaviour. Returns true on a back request.</summary>
    protected virtual bool HandleInput(UiNavigation nav, InputState input)
    {
        if (Focus is null)
        {
            // Without a focus manager (no Prepare yet), only back is honoured.
            return nav.Back;
        }

        // A focused TextBox takes every queued character in order, and Backspace edits it.
        if (Focus.Focused is TextBox box)
        {
            // Characters are drained only while a TextBox is focused; otherwise they stay queued.
            while (input.Keyboard.TryDequeueCharacter(out char typed))
            {
                box.Append(typed);
            }

            if (input.Keyboard.WasPressed(KeyCode.Backspace))
            {
                box.Backspace();
            }
        }

        var mouse = input.Mouse;
        var pointer = new UiVec2(mouse.X, mouse.Y);

        // A captured press keeps its capture until the button is released or back is
        // requested, wherever the drag goes.
        if (_captured is { } captured)
        {
            if (nav.Back)
            {
                _captured = null;
                captured.PointerReleased(pointer, cancelled: true);
                // Cancelled capture swallows the back request, so the first back only aborts the
                // drag and does not pop the screen.
                return false;
            }

            if (mouse.IsDown(MouseButton.Left))
            {
                captured.PointerDragged(pointer);
            }
            else
            {
                _captured = null;
                captured.PointerReleased(pointer, cancelled: false);
            }

            if (mouse.WheelDelta != 0)
            {
                // The wheel still scrolls while a control holds capture.
                ScrollUnderPointer(pointer, mouse.WheelDelta);
            }

            return false;
        }

        // A scrollbar drag owns the pointer and tracks it until the button is released.
        if (_scrollbarDrag is { } dragging)
        {
            // Back ends a scrollbar drag without popping, like a cancelled capture.
            if (mouse.IsDown(MouseButton.Left) && !nav.Back)
            {
                dragging.DragScrollbar(pointer);
            }
            else
            {
                _scrollbarDrag = null;
            }

            return false;
        }

        if (mouse.WasPressed(MouseButton.Left))
        {
            if (ScrollbarAt(pointer) is { } bar)
            {
                _scrollbarDrag = bar;
                bar.BeginScrollbarDrag(pointer);
                return false;
            }
        }

        // Touch runs after the capture and scrollbar checks, so those still take priority over
        // gestures.
        if (input.Touch.InUse && HandleTouch(mouse, pointer, Focus))
        {
            return false;
        }

        UpdateHover(pointer);

        if (mouse.DeltaX != 0 || mouse.DeltaY != 0)
        {
            // Pointer motion moves focus to the control under it, keeping keyboard and mouse on
            // the same control.
            Focus.FocusAt(pointer);
        }

        if (mouse.WasPressed(MouseButton.Left)
            && Focus.FocusAt(pointer) is Control pressed)
        {
            // An enabled control that captures the pointer takes the drag; anything else is
            // activated at once.
            if (pressed.IsEnabled && pressed.CapturesPointer(pointer))
            {
                _captured = pressed;
            }
            else
            {
                pressed.ActivateAt(pointer);
            }
        }

        if (mouse.WheelDelta != 0)
        {
            ScrollUnderPointer(pointer, mouse.WheelDelta);
        }

        if (nav.Direction is { } direction)
        {
            // Controls may consume a direction themselves (a slider step, an in-panel move);
            // otherwise it moves focus.
            bool consumed = (Focus.Focused as Control)?.HandleNavigate(direction) ?? false;
            // RevealFocused runs only for a real focus move, not when the control consumed the
            // direction.
            if (!consumed && MoveFocus(direction))
            {
                RevealFocused();
            }
        }

        if (nav.Accept && Focus.Focused is Control focused)
        {
            focused.Activate();
        }

        return nav.Back;
    }

    /// <summary>
    /// Moves focus in a navigation direction. Default delegates to the FocusManager.
    /// </summary>
    protected virtual bool MoveFocus(NavDirection direction) => Focus?.Move(direction) ?? false;

    /// <summary>
    /// Scrolls the newly focused control's enclosing <see cref="ScrollView"/> (if any) so the
    /// control is fully visible — navigation must never strand the selection off-screen.
    /// Called after every real move, not after the control consumed the arrow itself.
    /// </summary>
    protected void RevealFocused()
    {
        if (Focus?.Focused is UiElement element)
        {
            element.FindAncestor<ScrollView>()?.EnsureVisible(element.Bounds);
        }
    }

    /// <summary>
    /// Tracks the pointer: the control under it becomes hovered. The focus manager's hit
    /// test is asked first; the tree's own hit test is the fallback.
    /// </summary>
    private void UpdateHover(UiVec2 pointer)
    {
        Control? hovered = Focus?.At(pointer) as Control;
        // Falls back to the nearest Control ancestor of whatever element the tree's hit test
        // returns.
        hovered ??= Root?.HitTest(pointer)?.FindAncestor<Control>();

        if (!ReferenceEquals(hovered, _hovered))
        {
            _hovered?.SetPointerOver(false);
            _hovered = hovered;
            _hovered?.SetPointerOver(true);
        }

        // Sent every input tick, even when the hovered control did not change.
        hovered?.PointerMoved(pointer);
    }

    /// <summary>
    /// The wheel scrolls the innermost <see cref="IWheelScrollable"/> under the pointer that
    /// accepts it.
    /// </summary>
    private void ScrollUnderPointer(UiVec2 pointer, float notches)
    {
        // Hit test, then the ancestor chain: the first element that takes the wheel wins.
        for (UiElement? element = Root?.HitTest(pointer); element is not null; element = element.Parent)
        {
            // An element that declines the wheel (returns false) passes it up to its ancestors.
            if (element is IWheelScrollable wheel && wheel.ScrollByWheel(notches))
            {
                return;
            }
        }
    }

    /// <summary>
    /// The scroll view whose scrollbar the pointer is over, if any, found by walking up the
    /// chain from the hit test.
    /// </summary>
    private ScrollView? ScrollbarAt(UiVec2 pointer)
    {
        for (UiElement? element = Root?.HitTest(pointer); element is not null; element = element.Parent)
        {
            if (element is ScrollView view && view.IsOverScrollbar(pointer))
            {
                return view;
            }
        }

        return null;
    }
}
