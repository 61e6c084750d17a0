namespace FentaTec.UI.Editor.Input;

using Input = FentaTec.Input;

/// <summary>A key-down event: a key, the modifiers held with it, and whether it is an
/// auto-repeat of a held key rather than a fresh press.</summary>
/// <param name="Key">The key, as the platform reports it.</param>
/// <param name="Modifiers">The modifier keys held with it.</param>
/// <param name="IsRepeat">Whether this is an auto-repeat of a held key.</param>
public readonly record struct KeyEvent(Input.KeyCode Key, KeyModifiers Modifiers,
    bool IsRepeat = false)
{
    /// <summary>Whether Shift is held with the key.</summary>
    public bool Shift => (Modifiers & KeyModifiers.Shift) != 0;

    /// <summary>Whether Control is held with the key.</summary>
    public bool Control => (Modifiers & KeyModifiers.Control) != 0;

    /// <summary>Whether Alt is held with the key.</summary>
    public bool Alt => (Modifiers & KeyModifiers.Alt) != 0;
}
