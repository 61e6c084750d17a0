using FentaTec.UI.Animation;
using FentaTec.UI.Drawing;
using FentaTec.UI.Focus;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Widgets;

/// <summary>
/// The base of every interactive widget: a <see cref="UiElement"/> that owns a
/// <see cref="WidgetVisualStateMachine"/>, with a focus state, an enabled
/// state, and tooltip/hint text.
/// </summary>
public abstract class Control : UiElement, IFocusable
{
    /// <summary>Whether the control takes input and focus; a disabled control draws dimmed.</summary>
    public bool IsEnabled
    {
        get;
        set;
    } = true;

    /// <summary>The tooltip text shown on hover; empty shows none.</summary>
    public string Tooltip
    {
        get;
        set;
    } = string.Empty;

    /// <summary>The hint text shown while the control has focus; empty shows none.</summary>
    public string Hint
    {
        get;
        set;
    } = string.Empty;

    /// <summary>The control's visual state machine, advanced once per update.</summary>
    public WidgetVisualStateMachine Visual
    {
        get;
    } = new();

    /// <summary>The theme the control's visuals draw from.</summary>
    public UiTheme Theme
    {
        get;
    }

    /// <summary>Raised when the control is activated while enabled.</summary>
    public event Action<Control>? Activated;

    /// <summary>
    /// Creates the control over <paramref name="theme"/>.
    /// </summary>
    protected Control(UiTheme theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        Theme = theme;
    }

    /// <summary>
    /// Whether this kind of control takes focus at all; derived controls may
    /// opt out.
    /// </summary>
    protected virtual bool IsFocusable => true;

    /// <summary>Whether the pointer is over the control.</summary>
    public bool IsPointerOver
    {
        get;
        private set;
    }

    /// <summary>
    /// The rect focus uses - the control's layout rect.
    /// </summary>
    public UiRect FocusBounds => Bounds;

    /// <summary>
    /// Where the pointer is tested and delivered - by default the visible
    /// bounds. Controls whose drawn extent differs from that override this to
    /// match.
    /// </summary>
    public virtual UiRect PointerBounds => VisibleBounds;

    /// <summary>Whether the control can take focus: focusable, enabled, visible, and sized.</summary>
    public bool CanFocus => IsFocusable && IsEnabled && Visibility == Visibility.Visible && !Bounds.IsEmpty;

    /// <summary>
    /// Sets focus on the visual state machine; a disabled control never shows
    /// focus.
    /// </summary>
    public void SetFocused(bool focused)
    {
        // Focus is dropped while disabled, so enabling later needs a fresh SetFocused call to show
        // focus.
        Visual.SetFocused(focused && IsEnabled);
    }

    /// <summary>Sets hover, calling <see cref="OnPointerOverChanged"/> when it changes.</summary>
    public void SetPointerOver(bool over)
    {
        // Repeated calls with the same value are ignored, so OnPointerOverChanged fires only on
        // real changes.
        if (IsPointerOver == over) { return; }
        IsPointerOver = over;
        OnPointerOverChanged(over);
    }

    /// <summary>
    /// The pointer moved while this control is hovered.
    /// </summary>
    public virtual void PointerMoved(UiVec2 point)
    {
    }

    /// <summary>
    /// A click at <paramref name="point"/>; controls with distinct parts may
    /// pick between them. The base activates the control.
    /// </summary>
    public virtual void ActivateAt(UiVec2 point) => Activate();

    /// <summary>
    /// Whether a press at <paramref name="point"/> captures the pointer until
    /// release, so drags beyond the control's bounds still reach it. False by
    /// default.
    /// </summary>
    public virtual bool CapturesPointer(UiVec2 point) => false;

    /// <summary>The pointer moved while held and captured by this control - <see cref="CapturesPointer"/>.</summary>
    public virtual void PointerDragged(UiVec2 point)
    {
    }

    /// <summary>The captured pointer was released; <paramref name="cancelled"/> when the capture ended without a release.</summary>
    public virtual void PointerReleased(UiVec2 point, bool cancelled)
    {
    }

    /// <summary>
    /// Presses or releases directly, for hosts that drive pointer state outside
    /// the usual mouse-button path.
    /// </summary>
    public void SetPressed(bool pressed)
    {
        // A disabled control never shows a press, as with focus.
        Visual.SetPressed(pressed && IsEnabled);
    }

    /// <summary>
    /// Starts the entrance animation after <paramref name="delaySeconds"/>.
    /// </summary>
    public void PlayEnter(float delaySeconds = 0f)
    {
        Visual.Enter(delaySeconds);
    }

    /// <summary>
    /// Handles a directional input, returning whether the widget consumed it.
    /// The base consumes nothing; widgets with internal navigation override it.
    /// </summary>
    public virtual bool HandleNavigate(NavDirection direction) => false;

    /// <summary>
    /// Activates the control, raising <see cref="Activated"/> and the overridable
    /// hook when enabled; a disabled control ignores it.
    /// </summary>
    public virtual void Activate()
    {
        if (!IsEnabled) { return; }
        // The confirm sound.
        PlaySound("menu_sel");
        // OnActivate runs before Activated subscribers, so a derived control's own change is in
        // place when handlers read it.
        OnActivate();
        Activated?.Invoke(this);
    }

    /// <summary>Plays the confirm sound and raises <see cref="Activated"/> from a derived control's own input path, when enabled.</summary>
    protected void RaiseActivated()
    {
        // The same gate and sound as Activate, without the OnActivate hook.
        if (!IsEnabled) { return; }
        PlaySound("menu_sel");
        Activated?.Invoke(this);
    }

    /// <summary>Called when the control is activated and enabled; override to add behaviour.</summary>
    protected virtual void OnActivate()
    {
    }

    /// <summary>Called when hover changes; override to react to it.</summary>
    protected virtual void OnPointerOverChanged(bool over)
    {
    }

    /// <inheritdoc/>
    protected override void OnUpdate(float elapsedSeconds)
    {
        // Derived overrides must call this base so focus, press and appear animations keep
        // advancing.
        Visual.Update(elapsedSeconds);
    }
}
