/*
 * Converts binding names between the retail INP text forms and the KeyCode and MouseButton enums,
 * in both directions. Parsing ignores case. A keyboard name is tried first as a KeyCode member
 * name, then through a fixed alias table, then through a KEY_ prefix rule that drops underscores.
 * Writing uses the reverse table and, for any other key, a split at each capital letter.
 * DisplayName builds on these parsers to label a stored binding, and the mouse helpers cover
 * buttons one to five and the two wheel directions.
 */
using System;
using System.Text;
using FentaTec.Input;

namespace FentaTec.Game.Config;

/// <summary>
/// Translates between Sierra's retail INP <c>INPUTPORT_NAME</c> strings
/// (<c>KEY_RETURN</c>, <c>MOUSE_BUTTON_1</c>, …) and our host-neutral
/// <see cref="KeyCode"/>/<see cref="MouseButton"/> enums. The INP wire format
/// preserves the retail names so a future INP loader can pass them through
/// unchanged.
/// </summary>
public static class InputBindingKeyNames
{
    /// <summary>
    /// Callers compare device strings with OrdinalIgnoreCase, so stored rows may use any casing.
    /// </summary>
    public const string KeyboardDevice = "INPUTPORT_DEVICE_KEYBOARD";
    public const string MouseDevice = "INPUTPORT_DEVICE_MOUSE";
    public const string MouseWheelUpKey = "MOUSE_WHEEL_UP";
    public const string MouseWheelDownKey = "MOUSE_WHEEL_DOWN";

    /// <summary>
    /// Accepts only MOUSE_BUTTON_1 to MOUSE_BUTTON_5 and shifts to the zero-based enum value:
    /// MOUSE_BUTTON_3 parses to 3, giving (MouseButton)2. A blank name, a wrong prefix, a
    /// non-numeric suffix or a number outside 1 to 5 returns false with button at its default.
    /// </summary>
    public static bool TryParseMouseButton(string storedName, out MouseButton button)
    {
        button = default;
        const string prefix = "MOUSE_BUTTON_";
        if (string.IsNullOrWhiteSpace(storedName) ||
            !storedName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
            !int.TryParse(storedName.AsSpan(prefix.Length), out int oneBased) ||
            oneBased is < 1 or > 5)
        {
            return false;
        }

        button = (MouseButton)(oneBased - 1);
        return true;
    }

    /// <summary>
    /// Inverse of TryParseMouseButton: enum value 2 writes MOUSE_BUTTON_3. Values below 0 or from 5
    /// up throw ArgumentOutOfRangeException, so only the five parseable names are ever written.
    /// </summary>
    public static string ToRetailMouseButton(MouseButton button)
    {
        int index = (int)button;
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, 5);
        return $"MOUSE_BUTTON_{index + 1}";
    }

    /// <summary>
    /// Any name other than the two wheel names, null included, reports direction 0 and false.
    /// </summary>
    public static bool TryParseMouseWheel(string storedName, out int direction)
    {
        if (string.Equals(storedName, MouseWheelUpKey, StringComparison.OrdinalIgnoreCase))
        {
            direction = 1;
            return true;
        }

        if (string.Equals(storedName, MouseWheelDownKey, StringComparison.OrdinalIgnoreCase))
        {
            direction = -1;
            return true;
        }

        direction = 0;
        return false;
    }

    public static string ToRetailMouseWheel(int direction)
    {
        // Zero and negative values both write the down name.
        return direction > 0 ? MouseWheelUpKey : MouseWheelDownKey;
    }

    public static bool TryParseKeyboardKey(string storedName, out KeyCode key)
    {
        key = KeyCode.Unknown;
        if (string.IsNullOrWhiteSpace(storedName))
        {
            return false;
        }

        // A case-insensitive enum parse covers the KeyCode member names; the
        // retail KEY_* forms go through the alias table below.
        if (Enum.TryParse(storedName, ignoreCase: true, out key))
        {
            return true;
        }

        // The table covers retail names whose body differs from the KeyCode member name, such as
        // KEY_RETURN for Enter and KEY_0 for D0. Names not in it fall to KeyFromSimpleRetailName.
        key = storedName.ToUpperInvariant() switch
        {
            "KEY_LEFT" => KeyCode.Left,
            "KEY_RIGHT" => KeyCode.Right,
            "KEY_UP" => KeyCode.Up,
            "KEY_DOWN" => KeyCode.Down,
            "KEY_RETURN" => KeyCode.Enter,
            "KEY_BACKSPACE" => KeyCode.Backspace,
            "KEY_SPACE" => KeyCode.Space,
            "KEY_CAPITAL" => KeyCode.Capital,
            "KEY_PAGEUP" => KeyCode.PageUp,
            "KEY_PAGEDOWN" => KeyCode.PageDown,
            "KEY_LEFT_SHIFT" => KeyCode.LeftShift,
            "KEY_RIGHT_SHIFT" => KeyCode.RightShift,
            "KEY_LEFT_CTRL" => KeyCode.LeftCtrl,
            "KEY_RIGHT_CTRL" => KeyCode.RightCtrl,
            "KEY_LEFT_ALT" => KeyCode.LeftAlt,
            "KEY_RIGHT_ALT" => KeyCode.RightAlt,
            "KEY_NUMPAD0" => KeyCode.NumPad0,
            "KEY_NUMPAD1" => KeyCode.NumPad1,
            "KEY_NUMPAD2" => KeyCode.NumPad2,
            "KEY_NUMPAD3" => KeyCode.NumPad3,
            "KEY_NUMPAD4" => KeyCode.NumPad4,
            "KEY_NUMPAD5" => KeyCode.NumPad5,
            "KEY_NUMPAD6" => KeyCode.NumPad6,
            "KEY_NUMPAD7" => KeyCode.NumPad7,
            "KEY_NUMPAD8" => KeyCode.NumPad8,
            "KEY_NUMPAD9" => KeyCode.NumPad9,
            "KEY_0" => KeyCode.D0,
            "KEY_1" => KeyCode.D1,
            "KEY_2" => KeyCode.D2,
            "KEY_3" => KeyCode.D3,
            "KEY_4" => KeyCode.D4,
            "KEY_5" => KeyCode.D5,
            "KEY_6" => KeyCode.D6,
            "KEY_7" => KeyCode.D7,
            "KEY_8" => KeyCode.D8,
            "KEY_9" => KeyCode.D9,
            _ => KeyFromSimpleRetailName(storedName),
        };

        // A name that no stage resolves ends as KeyCode.Unknown, which becomes a false result
        // here.
        return key != KeyCode.Unknown;
    }

    /// <summary>
    /// Keys outside the table are written through ToScreamingSnake. A member named LeftWin would be
    /// written KEY_LEFT_WIN, and KeyFromSimpleRetailName reads that back as LEFTWIN.
    /// </summary>
    public static string ToRetailKeyboardKey(KeyCode key)
    {
        // Mostly a name match, with the Sierra retail forms for the few
        // canonical KeyCode names that differ.
        return key switch
        {
            KeyCode.Left => "KEY_LEFT",
            KeyCode.Right => "KEY_RIGHT",
            KeyCode.Up => "KEY_UP",
            KeyCode.Down => "KEY_DOWN",
            KeyCode.Enter => "KEY_RETURN",
            KeyCode.Backspace => "KEY_BACKSPACE",
            KeyCode.Space => "KEY_SPACE",
            KeyCode.Capital => "KEY_CAPITAL",
            KeyCode.PageUp => "KEY_PAGEUP",
            KeyCode.PageDown => "KEY_PAGEDOWN",
            KeyCode.LeftShift => "KEY_LEFT_SHIFT",
            KeyCode.RightShift => "KEY_RIGHT_SHIFT",
            KeyCode.LeftCtrl => "KEY_LEFT_CTRL",
            KeyCode.RightCtrl => "KEY_RIGHT_CTRL",
            KeyCode.LeftAlt => "KEY_LEFT_ALT",
            KeyCode.RightAlt => "KEY_RIGHT_ALT",
            KeyCode.NumPad0 => "KEY_NUMPAD0",
            KeyCode.NumPad1 => "KEY_NUMPAD1",
            KeyCode.NumPad2 => "KEY_NUMPAD2",
            KeyCode.NumPad3 => "KEY_NUMPAD3",
            KeyCode.NumPad4 => "KEY_NUMPAD4",
            KeyCode.NumPad5 => "KEY_NUMPAD5",
            KeyCode.NumPad6 => "KEY_NUMPAD6",
            KeyCode.NumPad7 => "KEY_NUMPAD7",
            KeyCode.NumPad8 => "KEY_NUMPAD8",
            KeyCode.NumPad9 => "KEY_NUMPAD9",
            KeyCode.D0 => "KEY_0",
            KeyCode.D1 => "KEY_1",
            KeyCode.D2 => "KEY_2",
            KeyCode.D3 => "KEY_3",
            KeyCode.D4 => "KEY_4",
            KeyCode.D5 => "KEY_5",
            KeyCode.D6 => "KEY_6",
            KeyCode.D7 => "KEY_7",
            KeyCode.D8 => "KEY_8",
            KeyCode.D9 => "KEY_9",
            _ => "KEY_" + ToScreamingSnake(key.ToString()),
        };
    }

    /// <summary>
    /// The checks run in a fixed order: wheel names, then MOUSE_BUTTON_ rows, then the KEY_NONE
    /// placeholder, then the keyboard parse.
    /// </summary>
    public static string DisplayName(InputBinding binding)
    {
        if (string.Equals(binding.Device, MouseDevice, StringComparison.OrdinalIgnoreCase) &&
            TryParseMouseWheel(binding.Key, out int wheelDirection))
        {
            return wheelDirection > 0 ? "Mouse Wheel Up" : "Mouse Wheel Down";
        }

        if (string.Equals(binding.Device, MouseDevice, StringComparison.OrdinalIgnoreCase) &&
            binding.Key.StartsWith("MOUSE_BUTTON_", StringComparison.OrdinalIgnoreCase))
        {
            // The suffix is copied without parsing, so MOUSE_BUTTON_7 reads Mouse Button 7 even
            // though TryParseMouseButton rejects it.
            return "Mouse Button " + binding.Key["MOUSE_BUTTON_".Length..];
        }

        // This test comes before the keyboard parse and ignores the device, so KEY_NONE always
        // reads Unbound.
        if (string.Equals(binding.Key, "KEY_NONE", StringComparison.OrdinalIgnoreCase))
        {
            return "Unbound";
        }

        // This parse ignores the device, so any row whose key parses shows its KeyCode member name
        // (KEY_RETURN displays as Enter). Anything else comes back exactly as stored.
        return TryParseKeyboardKey(binding.Key, out KeyCode key)
            ? key.ToString()
            : binding.Key;
    }

    private static KeyCode KeyFromSimpleRetailName(string storedName)
    {
        // Anything shaped KEY_<IDENT> maps to the KeyCode member whose name
        // matches the identifier with its underscores dropped; anything else
        // falls through to KeyCode.Unknown (which TryParseKeyboardKey rejects).
        if (!storedName.StartsWith("KEY_", StringComparison.OrdinalIgnoreCase))
        {
            return KeyCode.Unknown;
        }

        // Example: KEY_PAGE_UP is not in the alias table, so its body becomes PAGEUP, which parses
        // case-insensitively to PageUp.
        string body = storedName.AsSpan(4).ToString().Replace("_", string.Empty, StringComparison.Ordinal);
        return Enum.TryParse(body, ignoreCase: true, out KeyCode parsed) ? parsed : KeyCode.Unknown;
    }

    /// <summary>
    /// Uppercases every character and puts an underscore before each capital except the first
    /// character or one right after a digit. PageUp gives PAGE_UP, and F12 stays F12.
    /// </summary>
    private static string ToScreamingSnake(string value)
    {
        StringBuilder sb = new(value.Length + 4);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (i > 0 && char.IsUpper(c) && !char.IsDigit(value[i - 1]))
            {
                sb.Append('_');
            }

            sb.Append(char.ToUpperInvariant(c));
        }

        return sb.ToString();
    }
}
