namespace FentaTec.Input;

/// <summary>
/// Platform-neutral keyboard keys. Each value is the key's PC keyboard scan code (the
/// DirectInput numbering the retail key catalogue stores), so a value indexes
/// <see cref="KeyboardState"/>'s 256-entry state directly. Keys reached under several
/// names (<see cref="Enter"/> and <see cref="Return"/>, <see cref="NumpadEnter"/> and
/// <see cref="KpEnter"/>, …) share one value.
/// </summary>
public enum KeyCode
{
    /// <summary>No key.</summary>
    None = 0,
    /// <summary>A key with no neutral equivalent; same value as <see cref="None"/>.</summary>
    Unknown = None,

    Escape = 1,

    // Main-row digits: 1 to 9 run 2 to 10, and 0 follows 9 at 11.
    D1 = 2, D2 = 3, D3 = 4, D4 = 5, D5 = 6, D6 = 7, D7 = 8, D8 = 9, D9 = 10, D0 = 11,
    K1 = D1, K2 = D2, K3 = D3, K4 = D4, K5 = D5, K6 = D6, K7 = D7, K8 = D8, K9 = D9, K0 = D0,
    Key1 = D1, Key2 = D2, Key3 = D3, Key4 = D4, Key5 = D5, Key6 = D6, Key7 = D7, Key8 = D8, Key9 = D9,
    Num0 = D0,
    One = D1, Two = D2, Three = D3, Four = D4, Five = D5, Six = D6, Seven = D7, Eight = D8, Nine = D9,
    Zero = D0,

    Minus = 12,
    Equal = 13,
    Backspace = 14,
    Tab = 15,
    Q = 16, W = 17, E = 18, R = 19, T = 20, Y = 21, U = 22, I = 23, O = 24, P = 25,
    BracketLeft = 26,
    LeftBracket = BracketLeft,
    BracketRight = 27,
    RightBracket = BracketRight,

    /// <summary>The main Enter key; the keypad one is <see cref="NumpadEnter"/>.</summary>
    Enter = 28,
    Return = Enter,

    CtrlLeft = 29,
    LeftControl = CtrlLeft,
    LeftCtrl = CtrlLeft,
    LControl = CtrlLeft,

    A = 30, S = 31, D = 32, F = 33, G = 34, H = 35, J = 36, K = 37, L = 38,
    Semicolon = 39,
    Quote = 40,

    /// <summary>The key left of 1, which toggles the console.</summary>
    Backquote = 41,
    Grave = Backquote,

    ShiftLeft = 42,
    LeftShift = ShiftLeft,
    LShift = ShiftLeft,

    Backslash = 43,
    Z = 44, X = 45, C = 46, V = 47, B = 48, N = 49, M = 50,
    Comma = 51,
    Period = 52,
    Slash = 53,

    ShiftRight = 54,
    RightShift = ShiftRight,
    RShift = ShiftRight,

    NumpadMultiply = 55,

    AltLeft = 56,
    LeftAlt = AltLeft,
    LAlt = AltLeft,

    Space = 57,

    CapsLock = 58,
    Capital = CapsLock,

    F1 = 59, F2 = 60, F3 = 61, F4 = 62, F5 = 63, F6 = 64, F7 = 65, F8 = 66, F9 = 67, F10 = 68,

    NumLock = 69,
    ScrollLock = 70,

    // Keypad. The arrow names are the keypad digits that carry the arrows (8 up, 2 down,
    // 4 left, 6 right), not the separate arrow keys.
    Numpad7 = 71,
    NumPad7 = Numpad7,
    Numpad8 = 72,
    NumPad8 = Numpad8,
    NumpadUp = Numpad8,
    Numpad9 = 73,
    NumPad9 = Numpad9,
    NumpadSubtract = 74,
    Numpad4 = 75,
    NumPad4 = Numpad4,
    NumpadLeft = Numpad4,
    Numpad5 = 76,
    NumPad5 = Numpad5,
    Numpad6 = 77,
    NumPad6 = Numpad6,
    NumpadRight = Numpad6,
    NumpadAdd = 78,
    Numpad1 = 79,
    NumPad1 = Numpad1,
    Numpad2 = 80,
    NumPad2 = Numpad2,
    NumpadDown = Numpad2,
    Numpad3 = 81,
    NumPad3 = Numpad3,
    Numpad0 = 82,
    NumPad0 = Numpad0,
    NumpadDecimal = 83,

    F11 = 87,
    F12 = 88,

    NumpadEnter = 156,
    NumPadEnter = NumpadEnter,
    NumEnter = NumpadEnter,
    KpEnter = NumpadEnter,
    KeypadEnter = NumpadEnter,

    CtrlRight = 157,
    RightControl = CtrlRight,
    RightCtrl = CtrlRight,
    RControl = CtrlRight,

    NumpadDivide = 181,
    PrintScreen = 183,

    AltRight = 184,
    RightAlt = AltRight,
    RAlt = AltRight,

    Pause = 197,

    // The arrow and editing block.
    Home = 199,
    Up = 200,
    PageUp = 201,
    Left = 203,
    LeftArrow = Left,
    Right = 205,
    RightArrow = Right,
    End = 207,
    Down = 208,
    PageDown = 209,
    Insert = 210,
    Delete = 211,
    Del = Delete,

    MetaLeft = 219,
    MetaRight = 220,
    ContextMenu = 221,
}
