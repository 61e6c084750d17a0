/*
 * Models the game configuration as a GameConfig holding an ordered list of PlayerProfile entries,
 * a clamped active-profile index and a global controls version. Each profile stores its settings
 * and a list of InputBinding values, each pairing an action name with a device string and a key
 * string, and every string comparison here uses ordinal ignore-case matching. New profiles are
 * cloned from the active one or built from DefaultBindings. Deletion shifts the active index so it
 * stays on a valid entry. MigrateControls is a one-time pass, gated by ControlsVersion, that moves
 * any profile still on the full RetailDefaultBindings set to DefaultBindings. The Rebind methods
 * give one binding a new input and hand its previous input to whichever other binding held the new
 * one, so inputs are traded rather than duplicated.
 */
using System.Globalization;

namespace GarnoVik.Game.Config;

/// <summary>
/// Base IGI.cfg root. The original stores 16 profile slots and the currently
/// active index. ControlsVersion belongs to IGI.cfg, not the player profile,
/// because it records whether retail controls have been migrated globally.
/// </summary>
public sealed class GameConfig
{
    public const int MaxProfiles = 16;
    public const string DefaultProfileName = "Joe";
    public const int CurrentControlsVersion = 1;

    /// <summary>
    /// Profile order is the slot order; ActiveIndex and DeleteProfile address profiles by their
    /// position in this list.
    /// </summary>
    private readonly List<PlayerProfile> _profiles = new();
    /// <summary>
    /// Starts at 0 even when there are no profiles, which is why Active checks the bounds and
    /// returns null for an empty list.
    /// </summary>
    private int _activeIndex;

    public IReadOnlyList<PlayerProfile> Profiles => _profiles;
    public int ActiveIndex
    {
        get => _activeIndex;
        // Out-of-range values are clamped rather than rejected: with three profiles, setting 7
        // gives 2 and setting -1 gives 0, and with no profiles the index is forced to 0.
        set => _activeIndex = _profiles.Count == 0 ? 0 : Math.Clamp(value, 0, _profiles.Count - 1);
    }
    public PlayerProfile? Active => _activeIndex >= 0 && _activeIndex < _profiles.Count ? _profiles[_activeIndex] : null;
    public int ControlsVersion { get; set; }

    /// <summary>
    /// When ControlsVersion is already current it returns false without touching any profile.
    /// Otherwise each profile that still matches every retail default binding gets the modern
    /// defaults with InvertMouse cleared, and profiles with any changed retail binding keep their
    /// controls. Returns true only when at least one profile was converted.
    /// </summary>
    public bool MigrateControls()
    {
        if (ControlsVersion >= CurrentControlsVersion) return false;
        bool migrated = false;
        foreach (var profile in _profiles)
        {
            if (!profile.HasRetailDefaultControls()) continue;
            profile.AdoptModernControls();
            migrated = true;
        }
        // The version is raised even when nothing matched, so customised profiles are not
        // re-examined on later calls.
        ControlsVersion = CurrentControlsVersion;
        return migrated;
    }

    public bool IsGermany { get; set; }

    public string ContentControlPassword { get; set; } = string.Empty;

    /// <summary>
    /// Appends the profile as given, without the MaxProfiles, empty-name or duplicate-name checks
    /// that CreateProfile applies, and without changing the active index.
    /// </summary>
    public void Add(PlayerProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        _profiles.Add(profile);
    }

    /// <summary>
    /// Creates a new profile through the same slot and active-profile path as
    /// the retail CreateNewProfile UI.
    /// </summary>
    public bool CreateProfile(string name, int difficulty)
    {
        // Refuses rather than replaces: a seventeenth profile, a name that is empty after
        // trimming, or a name already used under any letter case all return false with the list
        // unchanged.
        if (_profiles.Count >= MaxProfiles) return false;
        // Only trailing spaces and tabs are removed. A null name becomes empty and is refused
        // below. Leading whitespace is kept, so " Alpha" and "Alpha" count as different names.
        string trimmed = (name ?? string.Empty).TrimEnd(' ', '\t');
        if (trimmed.Length == 0) return false;
        if (_profiles.Exists(p => string.Equals(p.Name, trimmed, StringComparison.OrdinalIgnoreCase))) return false;

        // The new profile inherits every setting, the binding list and the mission progress of the
        // active profile, and starts from defaults only when there is no active profile. Name and
        // difficulty are then overwritten.
        var profile = Active?.Clone() ?? PlayerProfile.CreateDefault();
        profile.Name = Truncate(trimmed);
        profile.Difficulty = difficulty;
        _profiles.Add(profile);
        // Setting the field directly bypasses the ActiveIndex clamp; Count - 1 is always in range
        // right after the add.
        _activeIndex = _profiles.Count - 1;
        return true;
    }

    public bool DeleteProfile(int index)
    {
        // Out-of-range indices return false and leave both the list and the active index
        // untouched.
        if (index < 0 || index >= _profiles.Count) return false;
        _profiles.RemoveAt(index);
        // Deleting the active profile itself leaves the index unchanged, so the profile that
        // slides into that slot becomes active: with A, B, C and B active, deleting index 1 makes
        // C active.
        if (index < _activeIndex) _activeIndex--;
        // Deleting a slot before the active one decrements the index, so the active
        // profile stays the same. Deleting the last entry clamps the index to the new
        // end.
        _activeIndex = _profiles.Count == 0 ? 0 : Math.Clamp(_activeIndex, 0, _profiles.Count - 1);
        return true;
    }

    /// <summary>
    /// Runs RestoreMissingDefaultBindings on each profile, so profiles lacking some default actions
    /// gain them without losing their custom controls.
    /// </summary>
    public void RestoreMissingProfileBindings()
    {
        foreach (var profile in _profiles)
            profile.RestoreMissingDefaultBindings();
    }

    public static GameConfig CreateDefault()
    {
        // The version starts at current, so MigrateControls returns false for a freshly created
        // configuration.
        var config = new GameConfig { ControlsVersion = CurrentControlsVersion };
        // Retail "Joe" seed difficulty.
        var joe = PlayerProfile.CreateDefault();
        joe.Name = DefaultProfileName;
        joe.Difficulty = 1;
        config.Add(joe);
        return config;
    }

    public static string Truncate(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Keeps at most NameCapacity - 1 characters: a 32-character name becomes its first 31,
        // while a 31-character name passes through unchanged.
        return name.Length >= PlayerProfile.NameCapacity ? name[..(PlayerProfile.NameCapacity - 1)] : name;
    }
}

/// <summary>
/// SPlayerInfo as GarnoVik.Game. Controls are arbitrary keyboard or mouse
/// bindings, not a fixed 67-column retail table. ModernDefaultBindings contains
/// the complete modern default set.
/// </summary>
public sealed class PlayerProfile
{
    /// <summary>
    /// Equal to the number of DefaultBindings entries. RetailBindingCount likewise matches
    /// RetailDefaultBindings, which lacks Flashlight and WeaponWheel.
    /// </summary>
    public const int BindingCount = 29;
    public const int RetailBindingCount = 27;
    /// <summary>
    /// Key string given to a restored action whose default input is already held by another
    /// binding.
    /// </summary>
    public const string UnboundKey = "KEY_NONE";
    public const int NameCapacity = 32;
    public const string DefaultDeviceGuid = "{00000000-0000-0000-0000-000000000000}";

    /// <summary>
    /// CreateProfile shortens names through GameConfig.Truncate; this setter itself stores a string
    /// of any length.
    /// </summary>
    public string Name { get; set; } = string.Empty;          // 32 bytes
    public int Difficulty { get; set; } = 1;                     
    public int ActiveMission { get; set; } = 1;                 
    public bool InvertMouse { get; set; }                     
    public float MouseSensitivity { get; set; } = 0.4f;        
    public bool BloodEnabled { get; set; } = true;
    public int DisplayMode { get; set; }                   
    public string DeviceGuid { get; set; } = DefaultDeviceGuid; // 39 bytes incl terminator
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
    /// Ordered and mutable, and the Rebind methods take and return positions in it. InputBinding is
    /// a value type, so a binding changes only by replacing its list element.
    /// </summary>
    public List<InputBinding> Bindings { get; } = new();

    public static PlayerProfile CreateDefault()
    {
        var profile = new PlayerProfile();
        // Copies all 29 default bindings into the new list; every other setting keeps its
        // initialiser value.
        profile.Bindings.AddRange(DefaultBindings);
        return profile;
    }

    /// <summary>
    /// Restores controls only; profile identity and mission progress are kept.
    /// </summary>
    public void ResetBindingsToDefaults()
    {
        // For each default action, the first binding with that action name under any case is
        // overwritten, and a missing action is appended. Actions not in DefaultBindings, and any
        // later duplicates of a default action, are left in place.
        foreach (var binding in DefaultBindings)
        {
            int existing = Bindings.FindIndex(candidate =>
                string.Equals(candidate.Action, binding.Action, StringComparison.OrdinalIgnoreCase));
            if (existing >= 0)
                Bindings[existing] = binding;
            else
                Bindings.Add(binding);
        }
    }

    /// <summary>
    /// ResetBindingsToDefaults and RestoreMissingDefaultBindings append missing actions in this
    /// order.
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
        new("NextWeapon", "INPUTPORT_DEVICE_MOUSE", "MOUSE_BUTTON_2"),
        new("PrevWeapon", "INPUTPORT_DEVICE_KEYBOARD", "KEY_O"),
        new("AlternateFire", "INPUTPORT_DEVICE_KEYBOARD", "KEY_BACKSPACE"),
        new("Peek", "INPUTPORT_DEVICE_KEYBOARD", "KEY_NUMPAD1"),
        new("Binoculars", "INPUTPORT_DEVICE_KEYBOARD", "KEY_B"),
        new("MapComputer", "INPUTPORT_DEVICE_KEYBOARD", "KEY_C"),
        new("ToggleWalkRun", "INPUTPORT_DEVICE_KEYBOARD", "KEY_LEFT_SHIFT"),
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
        new("Flashlight", "INPUTPORT_DEVICE_KEYBOARD", "KEY_F"),
        new("WeaponWheel", "INPUTPORT_DEVICE_MOUSE", "MOUSE_BUTTON_3")
    ];

    /// <summary>
    /// Adds default bindings for missing actions without touching existing ones;
    /// an added action stays unbound when its default input is already in use.
    /// </summary>
    public void RestoreMissingDefaultBindings()
    {
        // Seeded with the actions already present. Add returns false for those, so only missing
        // actions fall through, and no action is added twice.
        var existing = new HashSet<string>(Bindings.Select(binding => binding.Action), StringComparer.OrdinalIgnoreCase);
        foreach (var binding in DefaultBindings)
        {
            if (!existing.Add(binding.Action)) continue;
            // Scans the growing list, so it also sees defaults appended earlier in this loop. For
            // example, a profile with Jump moved to KEY_F and no Flashlight entry gains Flashlight
            // bound to KEY_NONE.
            bool inputAlreadyBound = Bindings.Exists(existing =>
                string.Equals(existing.Device, binding.Device, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(existing.Key, binding.Key, StringComparison.OrdinalIgnoreCase));
            Bindings.Add(inputAlreadyBound ? binding with { Key = UnboundKey } : binding);
        }
    }

    /// <summary>
    /// Retail default controls used by the original IGI game or demo.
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
        new("WeaponCategory9", "INPUTPORT_DEVICE_KEYBOARD", "KEY_9")
    ];

    /// <summary>
    /// True only when each of the 27 retail bindings appears with the same action, device and key.
    /// Extra actions such as Flashlight don't matter, but a single remapped retail key, such as
    /// MoveUp on KEY_W, makes it false.
    /// </summary>
    public bool HasRetailDefaultControls() =>
        RetailDefaultBindings.All(retail => Bindings.Exists(binding =>
            string.Equals(binding.Action, retail.Action, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(binding.Device, retail.Device, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(binding.Key, retail.Key, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Overwrites the default actions' bindings and clears InvertMouse; name, progress, audio and
    /// display settings are kept.
    /// </summary>
    public void AdoptModernControls()
    {
        ResetBindingsToDefaults();
        InvertMouse = false;
    }

    /// <summary>
    /// Binds the entry at index to a keyboard key and returns the index of the binding that already
    /// held that key, or -1. Conflicts are found by parsing each keyboard entry's key string and
    /// comparing KeyCode values. Entries whose key does not parse are never treated as holding the
    /// key, and only the first match is swapped.
    /// </summary>
    public int RebindKeyboard(int index, Input.KeyCode key)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Bindings.Count);
        var selected = Bindings[index];
        int swapped = -1;
        for (int i = 0; i < Bindings.Count; i++)
        {
            var candidate = Bindings[i];
            if (i == index ||
                !string.Equals(candidate.Device, "INPUTPORT_DEVICE_KEYBOARD", StringComparison.OrdinalIgnoreCase) ||
                !InputBindingKeyNames.TryParseKeyboardKey(candidate.Key, out var existing) ||
                existing != key)
            {
                continue;
            }

            swapped = i;
            break;
        }

        // selected was read before this write, so the displaced binding receives the old device
        // and key. With MoveUp at 2 and MoveRight at 1 holding the requested key, MoveUp gets that
        // key, MoveRight gets KEY_W, and 1 is returned. If the old input was a mouse input, the
        // displaced entry moves to the mouse device.
        Bindings[index] = selected with
        {
            Device = "INPUTPORT_DEVICE_KEYBOARD",
            Key = InputBindingKeyNames.ToRetailKeyboardKey(key)
        };
        if (swapped >= 0)
        {
            Bindings[swapped] = Bindings[swapped] with
            {
                Device = selected.Device,
                Key = selected.Key
            };
        }

        return swapped;
    }

    /// <summary>
    /// Follows the same swap scheme as RebindKeyboard, but compares the requested button only
    /// against mouse entries whose key parses as a button.
    /// </summary>
    public int RebindMouseButton(int index, Input.MouseButton button)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Bindings.Count);
        var selected = Bindings[index];
        int swapped = -1;
        for (int i = 0; i < Bindings.Count; i++)
        {
            var candidate = Bindings[i];
            if (i == index ||
                !string.Equals(candidate.Device, "INPUTPORT_DEVICE_MOUSE", StringComparison.OrdinalIgnoreCase) ||
                !InputBindingKeyNames.TryParseMouseButton(candidate.Key, out var existing) ||
                existing != button)
            {
                continue;
            }

            swapped = i;
            break;
        }

        Bindings[index] = selected with
        {
            Device = "INPUTPORT_DEVICE_MOUSE",
            Key = InputBindingKeyNames.ToRetailMouseButton(button)
        };
        if (swapped >= 0)
        {
            Bindings[swapped] = Bindings[swapped] with
            {
                Device = selected.Device,
                Key = selected.Key
            };
        }

        return swapped;
    }

    /// <summary>
    /// Follows the same swap scheme for wheel directions; the conflict search considers only mouse
    /// entries whose key parses as a wheel direction.
    /// </summary>
    public int RebindMouseWheel(int index, int direction)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Bindings.Count);
        // Any positive value becomes 1 and everything else, including 0, becomes -1: 120 maps to
        // 1, while 0 and -3 map to -1.
        direction = direction > 0 ? 1 : -1;
        var selected = Bindings[index];
        int swapped = -1;
        for (int i = 0; i < Bindings.Count; i++)
        {
            var candidate = Bindings[i];
            if (i == index ||
                !string.Equals(candidate.Device, "INPUTPORT_DEVICE_MOUSE", StringComparison.OrdinalIgnoreCase) ||
                !InputBindingKeyNames.TryParseMouseWheel(candidate.Key, out var existing) ||
                existing != direction)
            {
                continue;
            }

            swapped = i;
            break;
        }

        Bindings[index] = selected with
        {
            Device = "INPUTPORT_DEVICE_MOUSE",
            Key = InputBindingKeyNames.ToRetailMouseWheel(direction)
        };
        if (swapped >= 0)
        {
            Bindings[swapped] = Bindings[swapped] with
            {
                Device = selected.Device,
                Key = selected.Key
            };
        }

        return swapped;
    }

    /// <summary>
    /// Copies every settings property and builds a new Bindings list holding the same binding
    /// values, so rebinding on the clone leaves the source profile unchanged.
    /// </summary>
    public PlayerProfile Clone()
    {
        var clone = new PlayerProfile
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
            SpeechVolume = SpeechVolume
        };
        clone.Bindings.AddRange(Bindings);
        return clone;
    }
    /// <summary>
    /// Invariant formatting keeps the difficulty and mission numbers independent of the current
    /// culture.
    /// </summary>
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Name} (difficulty {Difficulty}, mission {ActiveMission})");
}

/// <summary>One named action and its arbitrary keyboard or mouse binding.</summary>
public readonly record struct InputBinding(string Action, string Device, string Key);
