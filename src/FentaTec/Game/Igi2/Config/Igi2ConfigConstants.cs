/*
 * Holds the named constants the configuration scripts read and loads them into a NativeRegistry.
 * There are five read-only lists: input buttons with bit masks, input devices, key and mouse
 * source codes, language names and difficulty names. Register walks the lists in that order and
 * registers each name as an integer constant. Button names are not registered under their masks.
 * Each one gets the position of the first button sharing its mask, while languages and
 * difficulties are numbered by their position in the list.
 */
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Config;

/// <summary>
/// Named constants the IGI 2 configuration scripts read, registered under
/// the script side's own identifiers. The single place a bit-flag or enum
/// value maps back to its name.
/// </summary>
/// <remarks>
/// The lists below are in script declaration order.
/// </remarks>
public static class Igi2ConfigConstants
{
    /// <summary>
    /// Every input button the configuration table names, each paired with
    /// its bit mask. Grouping rows (value 0) carry the headings' names. In
    /// declaration order; a name registers as the index of the first entry
    /// with its mask.
    /// </summary>
    public static IReadOnlyList<(string Name, ulong Mask)> InputButtons { get; } =
    [
        ("TAB-Movement", 0x0UL),
        ("MoveForwards", 0X0000000000000004UL),
        ("MoveBackwards", 0X0000000000000008UL),
        ("MoveLeft", 0X0000000000000001UL),
        ("MoveRight", 0X0000000000000002UL),
        ("TurnLeft", 0X0000000000000100UL),
        ("TurnRight", 0X0000000000000200UL),
        ("Jump", 0X0000000000000800UL),
        ("Crouch", 0X0000000000000400UL),
        ("RaiseStance", 0X0000000000001000UL),
        ("LowerStance", 0X0000000000002000UL),
        ("ToggleStandLie", 0x00400000_00000000UL),
        ("ToggleWalkRun", 0X0000000000004000UL),
        ("ModifyWalkRun", 0X0000000000008000UL),
        ("TAB-Actions & Equipment", 0x0UL),
        ("Activate", 0X0000000000020000UL),
        ("Peek", 0X0000000000010000UL),
        ("Binoculars", 0X0000000001000000UL),
        ("ZoomIn", 0X0000000002000000UL),
        ("ZoomOut", 0X0000000004000000UL),
        ("Thermal", 0X0000000008000000UL),
        ("ComputerMap", 0X0000000010000000UL),
        ("ComputerLog", 0X0000100000000000UL),
        ("ComputerObjectives", 0X0000200000000000UL),
        ("ComputerIGIHQ", 0X0000400000000000UL),
        ("QuickLoad", 0X0000040000000000UL),
        ("TAB-Combat", 0x0UL),
        ("Fire", 0X0000000000080000UL),
        ("AlternateFire", 0X0000000000100000UL),
        ("NextWeapon", 0X0000000000200000UL),
        ("PrevWeapon", 0X0000000000400000UL),
        ("Reload", 0X0000000000040000UL),
        ("DropWeapon", 0X0000000000800000UL),
        ("WeaponCategory3", 0X0000000400000000UL),
        ("WeaponCategory2", 0X0000000200000000UL),
        ("WeaponCategory1", 0X0000000100000000UL),
        ("WeaponCategory4", 0X0000000800000000UL),
        ("WeaponCategory5", 0X0000001000000000UL),
        ("WeaponCategory6", 0X0000002000000000UL),
        ("WeaponCategory7", 0X0000004000000000UL),
        ("WeaponCategory9", 0X0000010000000000UL),
        ("Inventory", 0X0004000000000000UL),
        ("TAB-Multiplayer", 0x0UL),
        ("Shop", 0X0000020000000000UL),
        ("Radio", 0X0000000020000000UL),
        ("SquadRadio", 0x00200000_00000000UL),
        ("Say", 0X0000000040000000UL),
        ("TeamSay", 0X0000000080000000UL),
        ("ChangeTeams", 0X0000800000000000UL),
        ("Scores", 0X0001000000000000UL),
        ("Console", 0X0002000000000000UL),
        ("BuyPrimaryAmmo", 0X0008000000000000UL),
        ("BuySecondaryAmmo", 0X0010000000000000UL)
    ];

    /// <summary>
    /// The <c>INPUTPORT_DEVICE_*</c> constants the script registers, each
    /// paired with its value.
    /// </summary>
    public static IReadOnlyList<(string Name, int Value)> InputDevices { get; } =
    [
        ("INPUTPORT_DEVICE_KEYBOARD", 1),
        ("INPUTPORT_DEVICE_JOYPAD", 2),
        ("INPUTPORT_DEVICE_MOUSE", 3)
    ];

    /// <summary>
    /// The <c>KEY_*</c>/<c>MOUSE_BUTTON_*</c>/<c>MOUSE_WHEEL_*</c> source
    /// codes the table names, each paired with its code: bit 30 set for a
    /// keyboard code, bits 31 and 30 set for a mouse button or wheel code. In
    /// declaration order.
    /// </summary>
    public static IReadOnlyList<(string Name, uint Source)> DeviceSources { get; } =
    [
        ("KEY_ANGLE", 0x40000056u),
        ("KEY_A", 0x4000001Eu),
        ("KEY_B", 0x40000030u),
        ("KEY_C", 0x4000002Eu),
        ("KEY_D", 0x40000020u),
        ("KEY_E", 0x40000012u),
        ("KEY_F", 0x40000021u),
        ("KEY_G", 0x40000022u),
        ("KEY_H", 0x40000023u),
        ("KEY_I", 0x40000017u),
        ("KEY_J", 0x40000024u),
        ("KEY_K", 0x40000025u),
        ("KEY_L", 0x40000026u),
        ("KEY_M", 0x40000032u),
        ("KEY_N", 0x40000031u),
        ("KEY_O", 0x40000018u),
        ("KEY_P", 0x40000019u),
        ("KEY_Q", 0x40000010u),
        ("KEY_R", 0x40000013u),
        ("KEY_S", 0x4000001Fu),
        ("KEY_T", 0x40000014u),
        ("KEY_U", 0x40000016u),
        ("KEY_V", 0x4000002Fu),
        ("KEY_W", 0x40000011u),
        ("KEY_X", 0x4000002Du),
        ("KEY_Y", 0x40000015u),
        ("KEY_Z", 0x4000002Cu),
        ("KEY_0", 0x4000000Bu),
        ("KEY_1", 0x40000002u),
        ("KEY_2", 0x40000003u),
        ("KEY_3", 0x40000004u),
        ("KEY_4", 0x40000005u),
        ("KEY_5", 0x40000006u),
        ("KEY_6", 0x40000007u),
        ("KEY_7", 0x40000008u),
        ("KEY_8", 0x40000009u),
        ("KEY_9", 0x4000000Au),
        ("KEY_SEPARATOR", 0x40000034u),
        ("KEY_DECIMAL", 0x40000053u),
        ("KEY_COMMA", 0x40000033u),
        ("KEY_SLASH", 0x40000035u),
        ("KEY_CAPITAL", 0x4000003Au),
        ("KEY_BACKSLASH", 0x4000002Bu),
        ("KEY_BACKSPACE", 0x4000000Eu),
        ("KEY_UNDERLINE", 0x40000093u),
        ("KEY_NUMLOCK", 0x40000045u),
        ("KEY_SCROLL", 0x40000046u),
        ("KEY_TAB", 0x4000000Fu),
        ("KEY_RETURN", 0x4000001Cu),
        ("KEY_LEFT_SHIFT", 0x4000002Au),
        ("KEY_RIGHT_SHIFT", 0x40000036u),
        ("KEY_LEFT_CTRL", 0x4000001Du),
        ("KEY_RIGHT_CTRL", 0x4000009Du),
        ("KEY_DIVIDE", 0x400000B5u),
        ("KEY_MULTIPLY", 0x40000037u),
        ("KEY_SUBTRACT", 0x4000004Au),
        ("KEY_ADD", 0x4000004Eu),
        ("KEY_MINUS", 0x4000000Cu),
        ("KEY_EQUALS", 0x4000000Du),
        ("KEY_LEFT_BRACKET", 0x4000001Au),
        ("KEY_RIGHT_BRACKET", 0x4000001Bu),
        ("KEY_SEMICOLON", 0x40000027u),
        ("KEY_APOSTROPHE", 0x40000028u),
        ("KEY_GRAVE", 0x40000029u),
        ("KEY_SPACE", 0x40000039u),
        ("KEY_END", 0x400000CFu),
        ("KEY_HOME", 0x400000C7u),
        ("KEY_LEFT", 0x400000CBu),
        ("KEY_UP", 0x400000C8u),
        ("KEY_RIGHT", 0x400000CDu),
        ("KEY_DOWN", 0x400000D0u),
        ("KEY_INSERT", 0x400000D2u),
        ("KEY_DELETE", 0x400000D3u),
        ("KEY_PAGEUP", 0x400000C9u),
        ("KEY_PAGEDOWN", 0x400000D1u),
        ("KEY_F1", 0x4000003Bu),
        ("KEY_F2", 0x4000003Cu),
        ("KEY_F3", 0x4000003Du),
        ("KEY_F4", 0x4000003Eu),
        ("KEY_F5", 0x4000003Fu),
        ("KEY_F6", 0x40000040u),
        ("KEY_F7", 0x40000041u),
        ("KEY_F8", 0x40000042u),
        ("KEY_F9", 0x40000043u),
        ("KEY_F10", 0x40000044u),
        ("KEY_F11", 0x40000057u),
        ("KEY_F12", 0x40000058u),
        ("KEY_F13", 0x40000064u),
        ("KEY_F14", 0x40000065u),
        ("KEY_F15", 0x40000066u),
        ("KEY_NUMPAD0", 0x40000052u),
        ("KEY_NUMPAD1", 0x4000004Fu),
        ("KEY_NUMPAD2", 0x40000050u),
        ("KEY_NUMPAD3", 0x40000051u),
        ("KEY_NUMPAD4", 0x4000004Bu),
        ("KEY_NUMPAD5", 0x4000004Cu),
        ("KEY_NUMPAD6", 0x4000004Du),
        ("KEY_NUMPAD7", 0x40000047u),
        ("KEY_NUMPAD8", 0x40000048u),
        ("KEY_NUMPAD9", 0x40000049u),
        ("KEY_NUMPADENTER", 0x4000009Cu),
        ("KEY_NUMPADCOMMA", 0x400000B3u),
        ("KEY_NUMPADEQUALS", 0x4000008Du),
        ("MOUSE_BUTTON_1", 0xC0000001u),
        ("MOUSE_BUTTON_2", 0xC0000002u),
        ("MOUSE_BUTTON_3", 0xC0000004u),
        ("MOUSE_BUTTON_4", 0xC0000008u),
        ("MOUSE_BUTTON_5", 0xC0000010u),
        ("MOUSE_BUTTON_6", 0xC0000020u),
        ("MOUSE_BUTTON_7", 0xC0000040u),
        ("MOUSE_BUTTON_8", 0xC0000080u),
        ("MOUSE_WHEEL_UP", 0xC0000100u),
        ("MOUSE_WHEEL_DOWN", 0xC0000200u)
    ];

    /// <summary>
    /// The language names, under their index.
    /// </summary>
    public static IReadOnlyList<string> Languages { get; } =
    [
        "ENGLISH",
        "USA",
        "GERMAN",
        "FRENCH",
        "SPANISH",
        "ITALIAN"
    ];

    /// <summary>
    /// The <c>GD_*</c> difficulty names, under their index.
    /// </summary>
    public static IReadOnlyList<string> Difficulties { get; } =
    [
        "GD_1",
        "GD_2",
        "GD_3"
    ];

    /// <summary>
    /// Registers every table above into <paramref name="natives"/>: each
    /// input-button name under the index of the first button with its mask,
    /// the rest under the values written with them.
    /// </summary>
    public static void Register(NativeRegistry natives)
    {
        // A null registry throws here, before anything is registered, so a failed call never
        // leaves part of the constants registered.
        ArgumentNullException.ThrowIfNull(natives);

        // Every row is registered, including the "TAB-" heading rows. This keeps every name
        // declared in the button table visible to the scripts.
        for (var i = 0; i < InputButtons.Count; i++)
        {
            // The search starts at the top of the table for each row. Every mask is compared with
            // the rows before it, so the cost grows with the square of the table's length, which
            // stays small.
            var index = 0;
            // The search always stops by position i at the latest, because a row's mask equals
            // itself, so index never runs past the list. All heading rows share mask 0. The first
            // row, "TAB-Movement", is a heading, so every heading resolves to 0. For example,
            // "TAB-Combat" at position 26 registers as 0.
            while (InputButtons[index].Mask != InputButtons[i].Mask)
            {
                index++;
            }

            // A button with a unique mask gets its own position: "MoveForwards" is registered as 1
            // and "Fire" as 27. If two buttons ever shared a non-zero mask, the later one would
            // get the earlier one's number. Reordering the table renumbers every button.
            natives.RegisterConstant(InputButtons[i].Name, index);
        }

        // Device values are registered exactly as written: keyboard as 1, joypad as 2 and mouse as
        // 3.
        foreach (var (name, value) in InputDevices)
        {
            natives.RegisterConstant(name, value);
        }

        // Source codes are stored as uint so the mouse codes, which have bit 31 set, can be
        // written as plain hex literals.
        foreach (var (name, value) in DeviceSources)
        {
            // Keyboard codes have only bit 30 set, so they fit in an int unchanged. For example,
            // KEY_A is 0x4000001E, which is 1073741854. Mouse codes have bit 31 set, so in an
            // unchecked context they wrap to negative values. For example, MOUSE_BUTTON_1 is
            // 0xC0000001, which becomes 3221225473 minus 4294967296, that is -1073741823. The bit
            // pattern is kept, but the sign flips.
            natives.RegisterConstant(name, (int)value);
        }

        // Languages are numbered by their position in the list: ENGLISH is 0, USA is 1, and so on
        // up to ITALIAN as 5. Inserting a name in the middle renumbers every name after it.
        for (var i = 0; i < Languages.Count; i++)
        {
            natives.RegisterConstant(Languages[i], i);
        }

        // Difficulties are numbered the same way: GD_1 is 0, GD_2 is 1 and GD_3 is 2. The names
        // carry numbers starting at one, but the registered values start at zero.
        for (var i = 0; i < Difficulties.Count; i++)
        {
            natives.RegisterConstant(Difficulties[i], i);
        }
    }
}
