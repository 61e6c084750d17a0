using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Layout;
using FentaTec.Input;
using FentaTec.UI;

namespace FentaTec.UI.Editor.Input;

/// <summary>
/// A node the editor's input router can reach: a <see cref="UiElement"/> that is anchored against
/// the <em>logical</em> viewport (so logical pointer coordinates hit test it without conversion),
/// carries the editor theme, and accepts routed pointer, wheel, and keyboard events.
/// </summary>
/// <remarks>
/// The kit's <c>UiElement</c> is geometry only; this is the interactive layer the base kit's
/// <c>Ui*</c> controls mounted directly under a <see cref="EditorRoot"/> grew into, folded into
/// one class. Every handler is protected-internal: only the router dispatches, and only into an
/// element it has already hit tested. Visuals read <see cref="IsPointerOver"/>,
/// <see cref="IsCapturing"/>, and <see cref="IsFocused"/> rather than tracking hover themselves.
/// </remarks>
public abstract class EditorElement : UiElement
{
    /// <summary>
    /// Every element is bound to one theme for its lifetime. The null check stops a later colour or
    /// metric read from failing far from where the element was built.
    /// </summary>
    protected EditorElement(EditorTheme theme)
    {
        // Throws ArgumentNullException on a null theme, so the Theme property is never null.
        ArgumentNullException.ThrowIfNull(theme);
        // Only the reference is stored. A preset change applied to the shared theme therefore
        // reaches every element with no per-element update.
        Theme = theme;
    }

    /// <summary>The editor's resolved theme: colours, metrics, and font handles.</summary>
    public EditorTheme Theme { get; }

    /// <summary>Whether the element is enabled. A disabled element draws dimmed and takes no pointer or key input.</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>Whether the pointer is currently over this element; updated by the router as it moves.</summary>
    public bool IsPointerOver { get; internal set; }

    /// <summary>Whether this element has the active capture; set and cleared by the router alone.</summary>
    public bool IsCapturing { get; internal set; }

    /// <summary>Whether this element currently holds keyboard focus.</summary>
    public bool IsFocused => Root?.Focused == this;

    /// <summary>
    /// Whether focus is this element or anywhere in its subtree. A container repainting itself
    /// around a focused child keys its border this way, so clicking any cell of, say, a color
    /// field's RGBA row still highlights the whole field.
    /// </summary>
    public bool IsFocusWithin => Root?.Focused is { } focused && focused.IsWithin(this);

    /// <summary>The tooltip text shown while the pointer rests over this element, or none when empty.</summary>
    public string? Tooltip { get; set; }

    /// <summary>Whether the element can hold keyboard focus; a focusable element is one Tab stop.</summary>
    public virtual bool Focusable => false;

    /// <summary>
    /// Whether pressing the element focuses it. A text field overrides this to <see langword="false"/>:
    /// an inspector embeds dragger fields, and a press that also moved focus would race the double click
    /// that turns a dragger field into an editable box.
    /// </summary>
    public virtual bool FocusOnPress => Focusable;

    /// <summary>Whether keystrokes are directed to this element as text entry; used to gate Undo/Redo.</summary>
    public virtual bool AcceptsText => false;

    /// <summary>The cursor requested while the pointer is over this element.</summary>
    public virtual EditorCursor Cursor => EditorCursor.Arrow;

    /// <summary>The <see cref="EditorRoot"/> this element belongs to, or <see langword="null"/> when unplaced.</summary>
    protected EditorRoot? Root => this as EditorRoot ?? FindAncestor<EditorRoot>();

    /// <summary>Takes keyboard focus; a no-op when the element is not <see cref="Focusable"/>.</summary>
    public void Focus() => Root?.SetFocus(this);

    /// <summary>
    /// Handles a button press. A handler that wants the matching move, release, and lost-capture
    /// events takes the capture through the router there; returning without capturing declines
    /// the press and hands it to the next element down the stack.
    /// </summary>
    protected internal virtual bool OnPointerDown(in PointerEvent e) => false;

    /// <summary>Handles pointer movement while this element holds the capture.</summary>
    protected internal virtual void OnPointerMove(in PointerEvent e) { }

    /// <summary>Handles the release that ends a captured pointer interaction.</summary>
    protected internal virtual void OnPointerUp(in PointerEvent e) { }

    /// <summary>
    /// Handles the revocation of a capture taken with no command to deliver it: a back yank, or a
    /// press that landed outside every element. The half-done gesture is undone; nothing commits.
    /// </summary>
    protected internal virtual void OnCaptureLost() { }

    /// <summary>Handles a wheel scroll at the logical <paramref name="position"/>; returns whether the scroll was consumed.</summary>
    protected internal virtual bool OnWheel(UiVec2 position, float notches, KeyModifiers modifiers) => false;

    /// <summary>Handles a key press while this element holds keyboard focus; returns whether the key was consumed.</summary>
    protected internal virtual bool OnKeyDown(in KeyEvent e) => false;

    /// <summary>Handles committed text input while this element holds keyboard focus; returns whether it was consumed.</summary>
    protected internal virtual bool OnText(char character) => false;

    /// <summary>Invoked when the pointer enters or leaves this element.</summary>
    protected internal virtual void OnPointerOverChanged(bool over) { }

    /// <summary>Invoked when this element gains or loses keyboard focus.</summary>
    protected internal virtual void OnFocusChanged(bool focused) { }
}
