using FentaTec.Input;

namespace FentaTec.UI.Editor.Input;

/// <summary>The modifier set of a key event; <see cref="Actions.KeyChord"/> matches it exactly.</summary>
[System.Flags]
public enum KeyModifiers
{
    /// <summary>
    /// Each modifier is a separate bit, so combinations OR together: Control|Shift is 3.
    /// </summary>
    None = 0,
    Shift = 1,
    Control = 2,
    Alt = 4,
}
