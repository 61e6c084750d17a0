using FentaTec.Input;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Editor.Widgets;

/// <summary>
/// The press/click lifecycle shared by <see cref="Button"/> and
/// <see cref="TextField"/>: pointer capture, hover tracking, Enter/Space, and
/// keyboard focus via <c>Focusable</c> (the press takes it).
/// </summary>
public abstract class Pressable : EditorElement
{
    private bool _over;

    protected Pressable(EditorTheme theme) : base(theme)
    {
    }

    /// <summary>Raised when the element is clicked.</summary>
    public event Action? Clicked;

    /// <summary>Whether the pointer is currently held over the element.</summary>
    public bool IsPressed => IsCapturing && _over;

    public override EditorCursor Cursor => EditorCursor.Hand;

    /// <summary>Invokes the activation exactly as a pointer click would.</summary>
    public void PerformClick()
    {
        // A disabled element ignores both keys and pointer; neither OnClick nor Clicked runs.
        if (!IsEnabled) return;
        OnClick();
        Clicked?.Invoke();
    }

    protected internal override bool OnPointerDown(in PointerEvent pointer)
    {
        if (pointer.Button != PointerButton.Primary) return false;
        _over = true;
        // The press is captured even if it later ends off the element, so OnPointerUp can decide.
        return true; // captured: every move and the release come here
    }

    protected internal override void OnPointerMove(in PointerEvent pointer)
    {
        // the capture holder receives every move, so hover is recomputed here
        // rather than leaning on enter/leave
        _over = Bounds.Contains(pointer.Position);
    }

    protected internal override void OnPointerUp(in PointerEvent pointer)
    {
        // A release outside the bounds cancels the click, which lets the user back out of a press.
        if (Bounds.Contains(pointer.Position)) PerformClick();
        _over = false;
    }

    protected internal override void OnCaptureLost() => _over = false;

    protected internal override bool OnKeyDown(in KeyEvent key)
    {
        // Held keys auto-repeat, and repeats are ignored, so holding Enter clicks once.
        if (key.Key is not (KeyCode.Enter or KeyCode.Space) || key.IsRepeat) return false;
        PerformClick();
        return true;
    }

    /// <summary>The behaviour behind a click; runs before <see cref="Clicked"/>
    /// so a subclass observes its own effect first.</summary>
    protected virtual void OnClick()
    {
    }

    /// <summary>Draws the standard hover/press feedback inside <paramref name="rect"/>.
    /// Focus is a separate cue (<see cref="EditorDraw.Frame"/>'s rim), not a fill.</summary>
    protected void DrawFeedback(UiPainter painter, UiRect rect)
    {
        if (!IsEnabled) return;
        if (IsPressed)
        {
            EditorDraw.Fill(painter, Theme, rect, Theme.Pressed);
        }
        else if (IsPointerOver && !IsCapturing)
        {
            EditorDraw.Fill(painter, Theme, rect, Theme.Hover);
        }
    }
}
