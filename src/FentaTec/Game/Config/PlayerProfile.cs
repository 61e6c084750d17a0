/*
 * Holds a player's settings and an ordered list of action bindings, and moves that list between
 * layouts: DefaultBindings, the retail list, and the six-entry PreviousDefaultBindings.
 * CreateDefault and ResetBindingsToDefaults seed the list from DefaultBindings.
 * HasRetailDefaultControls and AdoptReachableControls test the list against the other layouts
 * before any entry is replaced, and RestoreMissingDefaultBindings appends absent actions without
 * taking inputs already in use. The three rebind methods address Bindings by position and swap
 * inputs when another action already holds the requested one, so list order is part of the state
 * callers rely on. Action, device and key names compare case-insensitively throughout.
 */
using System.Globalization;
using FentaTec.Input;

namespace FentaTec.Game.Config;

public sealed class PlayerProfile
{
    /// <summary>
    /// Equals the number of entries in DefaultBindings.
    /// </summary>
    public const int BindingCount = 32;
    /// <summary>
    /// Equals the number of entries in RetailDefaultBindings, which name the first 27 actions of
    /// DefaultBindings in the same order.
    /// </summary>
    public const int RetailBindingCount = 27;
    /// <summary>
    /// Key that RestoreMissingDefaultBindings writes when an appended action's default input is
    /// already taken.
    /// </summary>
    public const string UnboundKey = "KEY_NONE";
    public const string BuyMenuAction = "BuyMenu";
    public const string ScoreboardAction = "Scoreboard";
    public const int NameCapacity = 32;
    public const string DefaultDeviceGuid = "{00000000-0000-0000-0000-000000000000}";

    public string Name { get; set; } = string.Empty;
    public int Difficulty { get; set; } = 1;
    public int ActiveMission { get; set; } = 1;
    public float MouseSensitivity { get; set; } = 0.4f;
    public bool InvertMouse { get; set; }
    public bool BloodEnabled { get; set; } = true;
    public int DisplayMode { get; set; }
    public string DeviceGuid { get; set; } = DefaultDeviceGuid;
    public float Gamma { get; set; }
    public int PerformanceFlags { get; set; }
    public bool Transparency { get; set; } = true;
    public int Language { get; set; }
    public bool SoundEffects { get; set; } = true;
    public bool Music { get; set; } = true;
    public bool Speech { get; set; } = true;
    public bool ReverseStereo { get; set; }
    public float SoundEffectsVolume { get; set; } = 1f;
    public float MusicVolume { get; set; } = 1f;
    public float SpeechVolume { get; set; } = 1f;
    /// <summary>
    /// Mutable list that is edited in place; the rebind methods take an index into it, so
    /// reordering changes which action a caller's index names. Nothing here stops two entries from
    /// naming one action, and every lookup by action uses the first match.
    /// </summary>
    public List<InputBinding> Bindings { get; } = [];
    /// <summary>
    /// One entry per action; it seeds new profiles, overwrites entries on reset and supplies the
    /// replacement entries for AdoptReachableControls and RestoreMissingDefaultBindings.
    /// </summary>
    public static IReadOnlyList<InputBinding> DefaultBindings { get; } =
    [
        new("MoveLeft", "INPUTPORT_DEVICE_KEYBOARD", "KEY_A"),
        new("MoveRight", "INPUTPORT_DEVICE_KEYBOARD", "KEY_D"),
        new("MoveUp", "INPUTPORT_DEVICE_KEYBOARD", "KEY_W"),
        new("MoveDown", "INPUTPORT_DEVICE_KEYBOARD", "KEY_S"),
        new("Fire", "INPUTPORT_DEVICE_MOUSE", "MOUSE_BUTTON_1"),
        new("Reload", "INPUTPORT_DEVICE_KEYBOARD", "KEY_RETURN"),
        new("Activate", "INPUTPORT_DEVICE_KEYBOARD", "KEY_E"),
        new("Crouch", "INPUTPORT_DEVICE_KEYBOARD", "KEY_RIGHT_CTRL"),
        new("Jump", "INPUTPORT_DEVICE_KEYBOARD", "KEY_SPACE"),
        new("NextWeapon", "INPUTPORT_DEVICE_MOUSE", "MOUSE_WHEEL_DOWN"),
        new("PrevWeapon", "INPUTPORT_DEVICE_MOUSE", "MOUSE_WHEEL_UP"),
        new("AlternateFire", "INPUTPORT_DEVICE_MOUSE", "MOUSE_BUTTON_2"),
        new("Peek", "INPUTPORT_DEVICE_KEYBOARD", "KEY_LEFT_ALT"),
        new("Binoculars", "INPUTPORT_DEVICE_KEYBOARD", "KEY_B"),
        new("MapComputer", "INPUTPORT_DEVICE_KEYBOARD", "KEY_C"),
        new("ToggleWalkRun", "INPUTPORT_DEVICE_KEYBOARD", "KEY_LEFT_SHIFT"),
        new("ZoomIn", "INPUTPORT_DEVICE_KEYBOARD", "KEY_EQUALS"),
        new("ZoomOut", "INPUTPORT_DEVICE_KEYBOARD", "KEY_MINUS"),
        new("WeaponCategory1", "INPUTPORT_DEVICE_KEYBOARD", "KEY_1"),
        new("WeaponCategory2", "INPUTPORT_DEVICE_KEYBOARD", "KEY_2"),
        new("WeaponCategory3", "INPUTPORT_DEVICE_KEYBOARD", "KEY_3"),
        new("WeaponCategory4", "INPUTPORT_DEVICE_KEYBOARD", "KEY_4"),
        new("WeaponCategory5", "INPUTPORT_DEVICE_KEYBOARD", "KEY_5"),
        new("WeaponCategory6", "INPUTPORT_DEVICE_KEYBOARD", "KEY_6"),
        new("WeaponCategory7", "INPUTPORT_DEVICE_KEYBOARD", "KEY_7"),
        new("WeaponCategory8", "INPUTPORT_DEVICE_KEYBOARD", "KEY_8"),
        new("WeaponCategory9", "INPUTPORT_DEVICE_KEYBOARD", "KEY_9"),
        new("Flashlight", "INPUTPORT_DEVICE_KEYBOARD", "KEY_F"),
        new("WeaponWheel", "INPUTPORT_DEVICE_MOUSE", "MOUSE_BUTTON_3"),
        new(ScoreboardAction, "INPUTPORT_DEVICE_KEYBOARD", "KEY_TAB"),
        new(BuyMenuAction, "INPUTPORT_DEVICE_KEYBOARD", "KEY_G"),
        new("DropWeapon", "INPUTPORT_DEVICE_KEYBOARD", "KEY_X"),
    ];

    /// <summary>
    /// Six actions whose device and key equal their RetailDefaultBindings entries.
    /// AdoptReachableControls expects these values and swaps in the DefaultBindings entries, e.g.
    /// NextWeapon moves from MOUSE_BUTTON_2 to MOUSE_WHEEL_DOWN.
    /// </summary>
    public static IReadOnlyList<InputBinding> PreviousDefaultBindings { get; } =
    [
        new("NextWeapon", "INPUTPORT_DEVICE_MOUSE", "MOUSE_BUTTON_2"),
        new("PrevWeapon", "INPUTPORT_DEVICE_KEYBOARD", "KEY_O"),
        new("AlternateFire", "INPUTPORT_DEVICE_KEYBOARD", "KEY_BACKSPACE"),
        new("Peek", "INPUTPORT_DEVICE_KEYBOARD", "KEY_NUMPAD1"),
        new("ZoomIn", "INPUTPORT_DEVICE_KEYBOARD", "KEY_PAGEUP"),
        new("ZoomOut", "INPUTPORT_DEVICE_KEYBOARD", "KEY_PAGEDOWN"),
    ];

    /// <summary>
    /// HasRetailDefaultControls compares against every field here, while AdoptReachableControls
    /// reads only the action names.
    /// </summary>
    public static IReadOnlyList<InputBinding> RetailDefaultBindings { get; } =
    [
        new("MoveLeft", "INPUTPORT_DEVICE_KEYBOARD", "KEY_LEFT"),
        new("MoveRight", "INPUTPORT_DEVICE_KEYBOARD", "KEY_RIGHT"),
        new("MoveUp", "INPUTPORT_DEVICE_KEYBOARD", "KEY_UP"),
        new("MoveDown", "INPUTPORT_DEVICE_KEYBOARD", "KEY_DOWN"),
        new("Fire", "INPUTPORT_DEVICE_MOUSE", "MOUSE_BUTTON_1"),
        new("Reload", "INPUTPORT_DEVICE_KEYBOARD", "KEY_RETURN"),
        new("Activate", "INPUTPORT_DEVICE_KEYBOARD", "KEY_RIGHT_SHIFT"),
        new("Crouch", "INPUTPORT_DEVICE_KEYBOARD", "KEY_RIGHT_CTRL"),
        new("Jump", "INPUTPORT_DEVICE_KEYBOARD", "KEY_NUMPAD0"),
        new("NextWeapon", "INPUTPORT_DEVICE_MOUSE", "MOUSE_BUTTON_2"),
        new("PrevWeapon", "INPUTPORT_DEVICE_KEYBOARD", "KEY_O"),
        new("AlternateFire", "INPUTPORT_DEVICE_KEYBOARD", "KEY_BACKSPACE"),
        new("Peek", "INPUTPORT_DEVICE_KEYBOARD", "KEY_NUMPAD1"),
        new("Binoculars", "INPUTPORT_DEVICE_KEYBOARD", "KEY_SPACE"),
        new("MapComputer", "INPUTPORT_DEVICE_KEYBOARD", "KEY_C"),
        new("ToggleWalkRun", "INPUTPORT_DEVICE_KEYBOARD", "KEY_W"),
        new("ZoomIn", "INPUTPORT_DEVICE_KEYBOARD", "KEY_PAGEUP"),
        new("ZoomOut", "INPUTPORT_DEVICE_KEYBOARD", "KEY_PAGEDOWN"),
        new("WeaponCategory1", "INPUTPORT_DEVICE_KEYBOARD", "KEY_1"),
        new("WeaponCategory2", "INPUTPORT_DEVICE_KEYBOARD", "KEY_2"),
        new("WeaponCategory3", "INPUTPORT_DEVICE_KEYBOARD", "KEY_3"),
        new("WeaponCategory4", "INPUTPORT_DEVICE_KEYBOARD", "KEY_4"),
        new("WeaponCategory5", "INPUTPORT_DEVICE_KEYBOARD", "KEY_5"),
        new("WeaponCategory6", "INPUTPORT_DEVICE_KEYBOARD", "KEY_6"),
        new("WeaponCategory7", "INPUTPORT_DEVICE_KEYBOARD", "KEY_7"),
        new("WeaponCategory8", "INPUTPORT_DEVICE_KEYBOARD", "KEY_8"),
        new("WeaponCategory9", "INPUTPORT_DEVICE_KEYBOARD", "KEY_9"),
    ];

    /// <summary>
    /// Starts from the property initializers and copies every default entry, so later edits to the
    /// new list leave the static one as it was.
    /// </summary>
    public static PlayerProfile CreateDefault()
    {
        var profile = new PlayerProfile();
        profile.Bindings.AddRange(DefaultBindings);
        return profile;
    }

    public void ResetBindingsToDefaults()
    {
        // Each default replaces the first entry with the same action or is appended. Entries for
        // other actions and later duplicates stay, and key conflicts are not checked.
        foreach (var binding in DefaultBindings)
        {
            int index = Bindings.FindIndex(candidate =>
                string.Equals(candidate.Action, binding.Action, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
                Bindings[index] = binding;
            else
                Bindings.Add(binding);
        }
    }

    /// <summary>
    /// The binding layout used by the shipped retail settings file.
    /// </summary>
    public bool HasRetailDefaultControls() =>
        RetailDefaultBindings.All(retail => Bindings.Exists(binding =>
            string.Equals(binding.Action, retail.Action, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(binding.Device, retail.Device, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(binding.Key, retail.Key, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Also clears InvertMouse; bindings for actions outside DefaultBindings are kept.
    /// </summary>
    public void AdoptModernControls()
    {
        ResetBindingsToDefaults();
        InvertMouse = false;
    }

    /// <summary>
    /// Returns false and changes nothing unless the list matches the expected layout and the six
    /// new inputs are free. Otherwise it replaces the six PreviousDefaultBindings actions with
    /// their DefaultBindings entries and returns true.
    /// </summary>
    public bool AdoptReachableControls()
    {
        // For each of the 27 retail actions, the expected entry is its PreviousDefaultBindings
        // value if listed there, else its DefaultBindings value, so MoveLeft must be KEY_A while
        // Peek must still be KEY_NUMPAD1. The list only has to contain each expected entry; extra
        // or duplicate entries do not fail this test.
        if (!RetailDefaultBindings.All(retail =>
        {
            var previous = PreviousDefaultBindings
                .FirstOrDefault(previous => string.Equals(
                    previous.Action,
                    retail.Action,
                    StringComparison.OrdinalIgnoreCase));
            // A missed FirstOrDefault yields the default struct, whose Action is null, and that
            // marks an action absent from PreviousDefaultBindings.
            var expected = previous.Action is null
                ? DefaultBindings.First(now =>
                    string.Equals(now.Action, retail.Action, StringComparison.OrdinalIgnoreCase))
                : previous;
            return Bindings.Exists(binding => SameBinding(binding, expected));
        }))
        {
            return false;
        }

        // The six DefaultBindings entries for the actions being moved.
        var additions = DefaultBindings.Where(now =>
            PreviousDefaultBindings.Any(previous =>
                string.Equals(previous.Action, now.Action, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        // Rejects the change when an action outside the six already holds one of the new inputs,
        // e.g. WeaponWheel on MOUSE_BUTTON_2 blocks AlternateFire from taking it. Holders among
        // the six are ignored because all six are replaced together.
        if (additions.Any(now => Bindings.Exists(binding =>
            !PreviousDefaultBindings.Any(previous =>
                string.Equals(previous.Action, binding.Action, StringComparison.OrdinalIgnoreCase)) &&
            string.Equals(binding.Device, now.Device, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(binding.Key, now.Key, StringComparison.OrdinalIgnoreCase))))
        {
            return false;
        }

        foreach (var now in additions)
        {
            // The first check required an entry for each of the six actions, so the index is
            // found; only the first entry for the action is replaced.
            int index = Bindings.FindIndex(binding =>
                string.Equals(binding.Action, now.Action, StringComparison.OrdinalIgnoreCase));
            Bindings[index] = now;
        }

        return true;

        // Matches action, device and key, ignoring case.
        static bool SameBinding(InputBinding left, InputBinding right) =>
            string.Equals(left.Action, right.Action, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(left.Device, right.Device, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(left.Key, right.Key, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Appends defaults whose action is absent and keeps the existing entries and their order.
    /// </summary>
    public void RestoreMissingDefaultBindings()
    {
        // Add returns false for an action already present, so this set also stops a second append
        // within this loop.
        var present = new HashSet<string>(Bindings.Select(binding => binding.Action),
            StringComparer.OrdinalIgnoreCase);
        foreach (var binding in DefaultBindings)
        {
            if (!present.Add(binding.Action))
                continue;

            // Also checks entries appended earlier in this loop. A taken input makes the appended
            // entry KEY_NONE on the same device, e.g. Flashlight is added unbound if another
            // action already uses keyboard KEY_F.
            bool keyIsUsed = Bindings.Exists(existing =>
                string.Equals(existing.Device, binding.Device, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(existing.Key, binding.Key, StringComparison.OrdinalIgnoreCase));
            Bindings.Add(keyIsUsed ? binding with { Key = UnboundKey } : binding);
        }
    }

    /// <summary>
    /// Reassigns one action's existing keyboard binding while preserving its
    /// retail action identity and binding order. Returns the previous action
    /// index when another keyboard action already used the requested key.
    /// </summary>
    public int RebindKeyboard(int index, KeyCode key)
    {
        // Valid indexes run from 0 to Count - 1; anything else throws before the list is touched.
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Bindings.Count);

        var existing = Bindings[index];
        // Set to the first other keyboard entry whose key parses to the same KeyCode; entries
        // whose key fails to parse never count as a conflict.
        int previous = -1;
        for (int i = 0; i < Bindings.Count; i++)
        {
            var other = Bindings[i];
            if (i != index &&
                string.Equals(other.Device, "INPUTPORT_DEVICE_KEYBOARD", StringComparison.OrdinalIgnoreCase) &&
                InputBindingKeyNames.TryParseKeyboardKey(other.Key, out var otherKey) &&
                otherKey == key)
            {
                previous = i;
                break;
            }
        }

        // The target becomes a keyboard binding whatever device it had; existing still holds its
        // old device and key for the swap below.
        Bindings[index] = existing with
        {
            Device = "INPUTPORT_DEVICE_KEYBOARD",
            Key = InputBindingKeyNames.ToRetailKeyboardKey(key),
        };
        // The displaced action takes the target's former device and key, so it can move to the
        // mouse. Example: MoveLeft at 0 on KEY_A rebound to D while MoveRight at 1 holds KEY_D
        // leaves MoveRight on KEY_A and returns 1. Only the first conflict is swapped.
        if (previous >= 0)
        {
            var other = Bindings[previous];
            Bindings[previous] = other with { Device = existing.Device, Key = existing.Key };
        }

        return previous;
    }

    /// <summary>
    /// Follows the RebindKeyboard swap scheme for mouse buttons; -1 means no other mouse entry held
    /// the button.
    /// </summary>
    public int RebindMouseButton(int index, MouseButton button)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Bindings.Count);

        var existing = Bindings[index];
        int previous = -1;
        // Entries whose key fails TryParseMouseButton are skipped.
        for (int i = 0; i < Bindings.Count; i++)
        {
            var other = Bindings[i];
            if (i != index &&
                string.Equals(other.Device, "INPUTPORT_DEVICE_MOUSE", StringComparison.OrdinalIgnoreCase) &&
                InputBindingKeyNames.TryParseMouseButton(other.Key, out var otherButton) &&
                otherButton == button)
            {
                previous = i;
                break;
            }
        }

        Bindings[index] = existing with
        {
            Device = "INPUTPORT_DEVICE_MOUSE",
            Key = InputBindingKeyNames.ToRetailMouseButton(button),
        };
        // The displaced action can end up on the keyboard if the target was a keyboard binding.
        if (previous >= 0)
        {
            var other = Bindings[previous];
            Bindings[previous] = other with { Device = existing.Device, Key = existing.Key };
        }

        return previous;
    }

    /// <summary>
    /// Follows the same swap scheme for wheel directions.
    /// </summary>
    public int RebindMouseWheel(int index, int direction)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Bindings.Count);
        // Collapses the argument to a sign: 3 becomes 1, while 0 and -2 both become -1.
        direction = direction > 0 ? 1 : -1;

        var existing = Bindings[index];
        int previous = -1;
        // Conflicts are other mouse entries whose key parses to the same normalized direction.
        for (int i = 0; i < Bindings.Count; i++)
        {
            var other = Bindings[i];
            if (i != index &&
                string.Equals(other.Device, "INPUTPORT_DEVICE_MOUSE", StringComparison.OrdinalIgnoreCase) &&
                InputBindingKeyNames.TryParseMouseWheel(other.Key, out int otherDirection) &&
                otherDirection == direction)
            {
                previous = i;
                break;
            }
        }

        Bindings[index] = existing with
        {
            Device = "INPUTPORT_DEVICE_MOUSE",
            Key = InputBindingKeyNames.ToRetailMouseWheel(direction),
        };
        if (previous >= 0)
        {
            var other = Bindings[previous];
            Bindings[previous] = other with { Device = existing.Device, Key = existing.Key };
        }

        return previous;
    }

    /// <summary>
    /// Copies each settable property and then the bindings. A property added to the class must also
    /// be added here, or clones lose it.
    /// </summary>
    public PlayerProfile Clone()
    {
        var copy = new PlayerProfile
        {
            Name = Name,
            Difficulty = Difficulty,
            ActiveMission = ActiveMission,
            InvertMouse = InvertMouse,
            MouseSensitivity = MouseSensitivity,
            BloodEnabled = BloodEnabled,
            DisplayMode = DisplayMode,
            DeviceGuid = DeviceGuid,
            Gamma = Gamma,
            PerformanceFlags = PerformanceFlags,
            Transparency = Transparency,
            Language = Language,
            SoundEffects = SoundEffects,
            Music = Music,
            Speech = Speech,
            ReverseStereo = ReverseStereo,
            SoundEffectsVolume = SoundEffectsVolume,
            MusicVolume = MusicVolume,
            SpeechVolume = SpeechVolume,
        };
        // InputBinding is a struct, so the copy gets its own list of entry values and edits to
        // either list leave the other unchanged.
        copy.Bindings.AddRange(Bindings);
        return copy;
    }

    /// <summary>
    /// Formats with the invariant culture; Name P1, Difficulty 2 and ActiveMission 5 give "P1
    /// (difficulty 2, mission 5)".
    /// </summary>
    public override string ToString() =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"{Name} (difficulty {Difficulty}, mission {ActiveMission})");
}
