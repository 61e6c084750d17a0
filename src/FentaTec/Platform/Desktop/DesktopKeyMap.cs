/*
 * Translates Silk.NET key values into the engine's own KeyCode through one lookup table built when
 * the class is first used. Translate is the only path from a native key to a neutral one. It looks
 * the key up and falls back to KeyCode.None for any key with no entry, so an unknown key never
 * throws. The table is filled once by the static initializer and only read afterwards, so
 * concurrent lookups need no locking. MappedKeyCount reports the table's size, so a check can
 * compare it against the number of keys it expects to be mapped.
 */
using FentaTec.Input;
using Silk.NET.Input;
using NativeKey = Silk.NET.Input.Key;

namespace FentaTec.Platform.Desktop;

/// <summary>
/// Maps Silk.NET's key enum to the platform-neutral one, which follows PC keyboard scan codes.
/// </summary>
public static class DesktopKeyMap
{
    /// <summary>
    /// The table is built with indexer initializers, so a native key listed twice would not throw.
    /// The later entry would silently replace the earlier one, and MappedKeyCount would drop by
    /// one. Each native key listed here appears once, and each maps to a different KeyCode, so
    /// within this set the mapping is one-to-one and could be inverted. Entry order does not affect
    /// lookups. Adding a key means adding one line here that names a member that exists in the
    /// neutral enum.
    /// </summary>
    private static readonly Dictionary<NativeKey, KeyCode> Map = new()
    {
        [NativeKey.Escape] = KeyCode.Escape,
        [NativeKey.Number1] = KeyCode.K1,
        [NativeKey.Number2] = KeyCode.K2,
        [NativeKey.Number3] = KeyCode.K3,
        [NativeKey.Number4] = KeyCode.K4,
        [NativeKey.Number5] = KeyCode.K5,
        [NativeKey.Number6] = KeyCode.K6,
        [NativeKey.Number7] = KeyCode.K7,
        [NativeKey.Number8] = KeyCode.K8,
        [NativeKey.Number9] = KeyCode.K9,
        [NativeKey.Number0] = KeyCode.K0,
        [NativeKey.Minus] = KeyCode.Minus,
        [NativeKey.Equal] = KeyCode.Equal,
        [NativeKey.Backspace] = KeyCode.Backspace,
        [NativeKey.Tab] = KeyCode.Tab,
        [NativeKey.Q] = KeyCode.Q,
        [NativeKey.W] = KeyCode.W,
        [NativeKey.E] = KeyCode.E,
        [NativeKey.R] = KeyCode.R,
        [NativeKey.T] = KeyCode.T,
        [NativeKey.Y] = KeyCode.Y,
        [NativeKey.U] = KeyCode.U,
        [NativeKey.I] = KeyCode.I,
        [NativeKey.O] = KeyCode.O,
        [NativeKey.P] = KeyCode.P,
        [NativeKey.LeftBracket] = KeyCode.BracketLeft,
        [NativeKey.RightBracket] = KeyCode.BracketRight,
        [NativeKey.Enter] = KeyCode.Enter,
        [NativeKey.ControlLeft] = KeyCode.CtrlLeft,
        [NativeKey.A] = KeyCode.A,
        [NativeKey.S] = KeyCode.S,
        [NativeKey.D] = KeyCode.D,
        [NativeKey.F] = KeyCode.F,
        [NativeKey.G] = KeyCode.G,
        [NativeKey.H] = KeyCode.H,
        [NativeKey.J] = KeyCode.J,
        [NativeKey.K] = KeyCode.K,
        [NativeKey.L] = KeyCode.L,
        [NativeKey.Semicolon] = KeyCode.Semicolon,
        [NativeKey.Apostrophe] = KeyCode.Quote,
        [NativeKey.GraveAccent] = KeyCode.Backquote,
        [NativeKey.ShiftLeft] = KeyCode.ShiftLeft,
        [NativeKey.BackSlash] = KeyCode.Backslash,
        [NativeKey.Z] = KeyCode.Z,
        [NativeKey.X] = KeyCode.X,
        [NativeKey.C] = KeyCode.C,
        [NativeKey.V] = KeyCode.V,
        [NativeKey.B] = KeyCode.B,
        [NativeKey.N] = KeyCode.N,
        [NativeKey.M] = KeyCode.M,
        [NativeKey.Comma] = KeyCode.Comma,
        [NativeKey.Period] = KeyCode.Period,
        [NativeKey.Slash] = KeyCode.Slash,
        [NativeKey.ShiftRight] = KeyCode.ShiftRight,
        [NativeKey.KeypadMultiply] = KeyCode.NumpadMultiply,
        [NativeKey.AltLeft] = KeyCode.AltLeft,
        [NativeKey.Space] = KeyCode.Space,
        [NativeKey.CapsLock] = KeyCode.CapsLock,
        [NativeKey.F1] = KeyCode.F1,
        [NativeKey.F2] = KeyCode.F2,
        [NativeKey.F3] = KeyCode.F3,
        [NativeKey.F4] = KeyCode.F4,
        [NativeKey.F5] = KeyCode.F5,
        [NativeKey.F6] = KeyCode.F6,
        [NativeKey.F7] = KeyCode.F7,
        [NativeKey.F8] = KeyCode.F8,
        [NativeKey.F9] = KeyCode.F9,
        [NativeKey.F10] = KeyCode.F10,
        [NativeKey.NumLock] = KeyCode.NumLock,
        [NativeKey.ScrollLock] = KeyCode.ScrollLock,
        [NativeKey.Keypad7] = KeyCode.Numpad7,
        [NativeKey.Keypad8] = KeyCode.Numpad8,
        [NativeKey.Keypad9] = KeyCode.Numpad9,
        [NativeKey.KeypadSubtract] = KeyCode.NumpadSubtract,
        [NativeKey.Keypad4] = KeyCode.Numpad4,
        [NativeKey.Keypad5] = KeyCode.Numpad5,
        [NativeKey.Keypad6] = KeyCode.Numpad6,
        [NativeKey.KeypadAdd] = KeyCode.NumpadAdd,
        [NativeKey.Keypad1] = KeyCode.Numpad1,
        [NativeKey.Keypad2] = KeyCode.Numpad2,
        [NativeKey.Keypad3] = KeyCode.Numpad3,
        [NativeKey.Keypad0] = KeyCode.Numpad0,
        [NativeKey.KeypadDecimal] = KeyCode.NumpadDecimal,
        [NativeKey.F11] = KeyCode.F11,
        [NativeKey.F12] = KeyCode.F12,
        [NativeKey.KeypadEnter] = KeyCode.NumpadEnter,
        [NativeKey.ControlRight] = KeyCode.CtrlRight,
        [NativeKey.KeypadDivide] = KeyCode.NumpadDivide,
        [NativeKey.PrintScreen] = KeyCode.PrintScreen,
        [NativeKey.AltRight] = KeyCode.AltRight,
        [NativeKey.Home] = KeyCode.Home,
        [NativeKey.Up] = KeyCode.Up,
        [NativeKey.PageUp] = KeyCode.PageUp,
        [NativeKey.Left] = KeyCode.Left,
        [NativeKey.Right] = KeyCode.Right,
        [NativeKey.End] = KeyCode.End,
        [NativeKey.Down] = KeyCode.Down,
        [NativeKey.PageDown] = KeyCode.PageDown,
        [NativeKey.Insert] = KeyCode.Insert,
        [NativeKey.Delete] = KeyCode.Delete,
        [NativeKey.SuperLeft] = KeyCode.MetaLeft,
        [NativeKey.SuperRight] = KeyCode.MetaRight,
        [NativeKey.Menu] = KeyCode.ContextMenu,
        [NativeKey.Pause] = KeyCode.Pause,
    };

    /// <summary>
    /// Translates a Silk.NET key, returning <see cref="KeyCode.None"/> for keys the platform
    /// neutral enum does not describe.
    /// </summary>
    public static KeyCode Translate(NativeKey key) => Map.GetValueOrDefault(key, KeyCode.None);

    /// <summary>
    /// How many native keys have a neutral equivalent.  Exposed for coverage checks.
    /// </summary>
    public static int MappedKeyCount => Map.Count;
}
