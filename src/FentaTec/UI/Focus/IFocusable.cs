using FentaTec.UI.Layout;

namespace FentaTec.UI.Focus;

public interface IFocusable {
    UiRect FocusBounds { get; }
    bool CanFocus { get; }
    /// <summary>
    /// Called by FocusManager only on a real change, false on the old control before true on the
    /// new one.
    /// </summary>
    void SetFocused(bool focused);

    /// <summary>
    /// The rect a pointer must be inside to focus this control. Defaults to
    /// <see cref="FocusBounds"/>.
    /// It is pointer-only: it never changes where <see cref="FocusManager.Move"/> sends focus.
    /// </summary>
    UiRect PointerBounds => FocusBounds;
}
