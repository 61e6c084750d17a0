/*
 * Holds the retail bindable-key catalogue as a fixed list of rows, each with a name, a device kind
 * and a code. IndexOf finds a row's position from a device string and a key name. Each row's
 * Device maps its mouse flag onto the same device strings InputBindingKeyNames uses, so catalogue
 * rows and stored binding rows compare directly. The list is built once in a static property, and
 * IndexOf scans it from front to back.
 */
using System.Collections.Generic;
using System;

namespace FentaTec.Game.Config;

/// <summary>
/// The retail keyboard/mouse scan-code catalogue (<c>INPUT.CPP INPUTPORT_DEF_KEY_LIST</c>):
/// every bindable key, in retail order, with its DirectInput scan code. Order
/// and codes are load-bearing; <c>PLAYER.PRO kfg</c> stores indices into this
/// table, <c>INPUT.CPP KeyStackToKey</c> pushes the code, and
/// <c>TASKKEYB.CPP</c> keys its chord table off the same position.
/// <para>
/// Retail <c>INPUT.H</c> notes the last joystick index is not the list end: a
/// gamepad slice follows after a retail build-time edit. This pin stops at the
/// mouse wheel, the live tail of the retail bindable list.
/// </para>
/// </summary>
public readonly record struct RetailInputKey(string Name, bool IsMouse, int Code)
{
    /// <summary>
    /// Mouse rows report MouseDevice and every other row reports KeyboardDevice; there is no third
    /// kind.
    /// </summary>
    public string Device => IsMouse ? InputBindingKeyNames.MouseDevice : InputBindingKeyNames.KeyboardDevice;
}

public static class RetailInputKeys
{
    /// <summary>
    /// A row's position is its identity, so inserting, removing or reordering rows shifts the index
    /// of every later row. Several keyboard codes repeat: KEY_CAPITAL and KEY_CAPSLOCK share 58,
    /// KEY_LEFT_ALT and KEY_LEFT_MENU share 56, and KEY_MULTIPLY and KEY_NUMPADSTAR share 55. A
    /// code therefore does not pick out one row, but each name appears once. The mouse codes run 1,
    /// 2, 4 up to 512, each a different power of two.
    /// </summary>
    public static IReadOnlyList<RetailInputKey> All { get; } =
    [
        new("KEY_ANGLE", false, 86), new("KEY_ESC", false, 1),
        new("KEY_A", false, 30), new("KEY_B", false, 48), new("KEY_C", false, 46),
        new("KEY_D", false, 32), new("KEY_E", false, 18), new("KEY_F", false, 33),
        new("KEY_G", false, 34), new("KEY_H", false, 35), new("KEY_I", false, 23),
        new("KEY_J", false, 36), new("KEY_K", false, 37), new("KEY_L", false, 38),
        new("KEY_M", false, 50), new("KEY_N", false, 49), new("KEY_O", false, 24),
        new("KEY_P", false, 25), new("KEY_Q", false, 16), new("KEY_R", false, 19),
        new("KEY_S", false, 31), new("KEY_T", false, 20), new("KEY_U", false, 22),
        new("KEY_V", false, 47), new("KEY_W", false, 17), new("KEY_X", false, 45),
        new("KEY_Y", false, 21), new("KEY_Z", false, 44),
        new("KEY_0", false, 11), new("KEY_1", false, 2), new("KEY_2", false, 3),
        new("KEY_3", false, 4), new("KEY_4", false, 5), new("KEY_5", false, 6),
        new("KEY_6", false, 7), new("KEY_7", false, 8), new("KEY_8", false, 9),
        new("KEY_9", false, 10), new("KEY_SEPARATOR", false, 52),
        new("KEY_DECIMAL", false, 83), new("KEY_COMMA", false, 51),
        new("KEY_COLON", false, 146), new("KEY_SLASH", false, 53),
        new("KEY_CAPITAL", false, 58), new("KEY_BACKSLASH", false, 43),
        new("KEY_BACKSPACE", false, 14), new("KEY_UNDERLINE", false, 147),
        new("KEY_CAPSLOCK", false, 58), new("KEY_NUMLOCK", false, 69),
        new("KEY_SCROLL", false, 70), new("KEY_TAB", false, 15),
        new("KEY_RETURN", false, 28), new("KEY_LEFT_SHIFT", false, 42),
        new("KEY_RIGHT_SHIFT", false, 54), new("KEY_LEFT_CTRL", false, 29),
        new("KEY_RIGHT_CTRL", false, 157), new("KEY_LEFT_ALT", false, 56),
        new("KEY_RIGHT_ALT", false, 184), new("KEY_DIVIDE", false, 181),
        new("KEY_MULTIPLY", false, 55), new("KEY_SUBTRACT", false, 74),
        new("KEY_ADD", false, 78), new("KEY_MINUS", false, 12),
        new("KEY_EQUALS", false, 13), new("KEY_LEFT_BRACKET", false, 26),
        new("KEY_RIGHT_BRACKET", false, 27), new("KEY_SEMICOLON", false, 39),
        new("KEY_APOSTROPHE", false, 40), new("KEY_GRAVE", false, 41),
        new("KEY_LEFT_MENU", false, 56), new("KEY_RIGHT_MENU", false, 184),
        new("KEY_LEFT_WIN", false, 219), new("KEY_RIGHT_WIN", false, 220),
        new("KEY_SPACE", false, 57), new("KEY_END", false, 207),
        new("KEY_HOME", false, 199), new("KEY_LEFT", false, 203),
        new("KEY_UP", false, 200), new("KEY_RIGHT", false, 205),
        new("KEY_DOWN", false, 208), new("KEY_INSERT", false, 210),
        new("KEY_DELETE", false, 211), new("KEY_PAGEUP", false, 201),
        new("KEY_PAGEDOWN", false, 209), new("KEY_F1", false, 59),
        new("KEY_F2", false, 60), new("KEY_F3", false, 61),
        new("KEY_F4", false, 62), new("KEY_F5", false, 63),
        new("KEY_F6", false, 64), new("KEY_F7", false, 65),
        new("KEY_F8", false, 66), new("KEY_F9", false, 67),
        new("KEY_F10", false, 68), new("KEY_F11", false, 87),
        new("KEY_F12", false, 88), new("KEY_F13", false, 100),
        new("KEY_F14", false, 101), new("KEY_F15", false, 102),
        new("KEY_NUMPAD0", false, 82), new("KEY_NUMPAD1", false, 79),
        new("KEY_NUMPAD2", false, 80), new("KEY_NUMPAD3", false, 81),
        new("KEY_NUMPAD4", false, 75), new("KEY_NUMPAD5", false, 76),
        new("KEY_NUMPAD6", false, 77), new("KEY_NUMPAD7", false, 71),
        new("KEY_NUMPAD8", false, 72), new("KEY_NUMPAD9", false, 73),
        new("KEY_NUMPADENTER", false, 156), new("KEY_NUMPADCOMMA", false, 179),
        new("KEY_NUMPADEQUALS", false, 141), new("KEY_NUMPADSTAR", false, 55),
        new("KEY_NUMPADMINUS", false, 74), new("KEY_NUMPADPLUS", false, 78),
        new("KEY_NUMPADPERIOD", false, 83), new("KEY_NUMPADSLASH", false, 181),
        new("MOUSE_BUTTON_1", true, 1), new("MOUSE_BUTTON_2", true, 2),
        new("MOUSE_BUTTON_3", true, 4), new("MOUSE_BUTTON_4", true, 8),
        new("MOUSE_BUTTON_5", true, 16), new("MOUSE_BUTTON_6", true, 32),
        new("MOUSE_BUTTON_7", true, 64), new("MOUSE_BUTTON_8", true, 128),
        new("MOUSE_WHEEL_UP", true, 256), new("MOUSE_WHEEL_DOWN", true, 512),
    ];

    /// <summary>
    /// First catalogue row that is both the right device kind and names this
    /// key, or <c>-1</c>.
    /// </summary>
    public static int IndexOf(string device, string key)
    {
        // Any device other than the mouse string, including a joystick name, an empty string or
        // null, is searched as keyboard.
        bool isMouse = string.Equals(device, InputBindingKeyNames.MouseDevice, StringComparison.OrdinalIgnoreCase);
        for (int index = 0; index < All.Count; index++)
        {
            // Both the device kind and the name must agree, and names compare case-insensitively.
            // IndexOf(KeyboardDevice, "key_esc") returns 1, while IndexOf(MouseDevice, "KEY_ESC")
            // returns -1.
            if (All[index].IsMouse == isMouse &&
                string.Equals(All[index].Name, key, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        // Reached when no row matches, for example for MOUSE_BUTTON_9 or a keyboard KEY_NONE,
        // neither of which is in the list.
        return -1;
    }
}
