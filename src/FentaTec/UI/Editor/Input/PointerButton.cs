namespace FentaTec.UI.Editor.Input;

using Input = FentaTec.Input;

/// <summary>
/// The editor's names for the pointer's buttons, as the <see cref="Input.MouseButton"/> a routed
/// <see cref="PointerEvent"/> carries: a handler compares <see cref="PointerEvent.Button"/> against these.
/// </summary>
public static class PointerButton
{
    /// <summary>The button that clicks, presses, and drags — the left mouse button.</summary>
    public const Input.MouseButton Primary = Input.MouseButton.Left;

    /// <summary>The left mouse button; the same button as <see cref="Primary"/>.</summary>
    public const Input.MouseButton Left = Input.MouseButton.Left;
}
