using FentaTec.Input;
using FentaTec.UI;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Editor.Input;

/// <summary>
/// A routed pointer event: where the pointer is in logical coordinates, which button a change
/// applies to, how many consecutive presses that makes, and which modifiers are held. Distinct
/// from the lower-level <see cref="FentaTec.Input.PointerEvent"/>, which carries no hit-test state.
/// </summary>
public readonly record struct PointerEvent(UiVec2 Position, MouseButton Button, int ClickCount, KeyModifiers Modifiers)
{
    /// <summary>Whether Shift is held.</summary>
    public bool Shift => (Modifiers & KeyModifiers.Shift) != 0;

    /// <summary>Whether Control is held.</summary>
    public bool Control => (Modifiers & KeyModifiers.Control) != 0;

    /// <summary>Whether Alt is held.</summary>
    public bool Alt => (Modifiers & KeyModifiers.Alt) != 0;
}
