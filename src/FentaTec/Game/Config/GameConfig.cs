namespace FentaTec.Game.Config;

/// <summary>
/// The settings the original game persisted in <c>config.qvm</c>: the
/// player profiles and the global options. <see cref="CreateDefault"/>
/// yields the first-run state of a clean install.
/// </summary>
public sealed class GameConfig
{
    /// <summary>Retail's profile slots; new profiles are refused beyond this.</summary>
    public const int MaxProfiles = 16;

    public const string DefaultProfileName = "Joe";

    private readonly List<PlayerProfile> _profiles = [];
    private int _activeIndex;

    public IReadOnlyList<PlayerProfile> Profiles => _profiles;

    /// <summary>
    /// Index of the profile a session plays as, set by <c>GOStart</c>.
    /// Clamped on assignment, so reading it back cannot step outside
    /// <see cref="Profiles"/>.
    /// </summary>
    public int ActiveIndex
    {
        get => _activeIndex;
        // With no profiles the index is pinned to 0, and Active then returns null.
        set => _activeIndex = _profiles.Count == 0 ? 0 : Math.Clamp(value, 0, _profiles.Count - 1);
    }

    /// <summary>
    /// Bounds are still checked because Add and removal through other paths can leave _activeIndex
    /// beyond the list.
    /// </summary>
    public PlayerProfile? Active =>
        _activeIndex >= 0 && _activeIndex < _profiles.Count ? _profiles[_activeIndex] : null;

    public string ContentControlPassword { get; set; } = string.Empty;

    /// <summary>
    /// Which generation of the movement/edit bindings this config carries (0 for a
    /// legacy config.qvm that predates the <c>GOControlsVersion</c> stamp). See
    /// <see cref="MigrateControls"/>.
    /// </summary>
    public int ControlsVersion { get; set; }

    /// <summary>The binding generation this build ships. Raised when a default changes.</summary>
    public const int CurrentControlsVersion = 2;

    /// <summary>
    /// Upgrade controls written by an older build, then record the current generation
    /// so we never inspect again. Returns whether anything changed (caller persists).
    /// </summary>
    public bool MigrateControls()
    {
        // Stamping the version at the end makes this run once; a config already current returns
        // false without touching profiles.
        if (ControlsVersion >= CurrentControlsVersion)
        {
            return false;
        }

        bool changed = false;
        foreach (PlayerProfile profile in _profiles)
        {
            // A player who carried the retail default is moved to the modern
            // scheme outright.
            if (ControlsVersion < 1 && profile.HasRetailDefaultControls())
            {
                profile.AdoptModernControls();
                changed = true;
            }
            // Every profile gets the missing bindings on top, including ones a
            // retail player had rebound.
            changed |= profile.AdoptReachableControls();
        }
        ControlsVersion = CurrentControlsVersion;
        return changed;
    }

    public bool IsGermany { get; set; }

    /// <summary>Appends an already-constructed profile. Used by the loader.</summary>
    public void Add(PlayerProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        _profiles.Add(profile);
    }

    /// <summary>
    /// Adds a new profile and makes it active. A fresh profile clones the
    /// active one's settings (or the defaults when none exists) with the
    /// requested name.
    /// </summary>
    public bool CreateProfile(string name, int difficulty)
    {
        // The limit is checked before the name, so a full table refuses even a valid name.
        if (_profiles.Count >= MaxProfiles)
        {
            return false;
        }

        string trimmed = Trim(name);
        // Names compare case-insensitively after trailing spaces and tabs are removed, so "Joe "
        // and "joe" clash.
        if (trimmed.Length == 0 || _profiles.Exists(p => string.Equals(p.Name, trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        PlayerProfile profile = Active?.Clone() ?? PlayerProfile.CreateDefault();
        // The duplicate check ran on the untruncated name; two long names that differ only after
        // character 31 can both pass and end up equal.
        profile.Name = Truncate(trimmed);
        profile.Difficulty = difficulty;
        _profiles.Add(profile);
        // Sets the field directly; the new index is already in range.
        _activeIndex = _profiles.Count - 1;
        return true;
    }

    public bool RenameProfile(int index, string name)
    {
        if (index < 0 || index >= _profiles.Count)
        {
            return false;
        }

        string trimmed = Trim(name);
        if (trimmed.Length == 0)
        {
            return false;
        }
        for (int i = 0; i < _profiles.Count; i++)
        {
            // The profile being renamed is skipped, so renaming it to a different case of its own
            // name is allowed.
            if (i != index && string.Equals(_profiles[i].Name, trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        _profiles[index].Name = Truncate(trimmed);
        return true;
    }

    public bool DeleteProfile(int index)
    {
        if (index < 0 || index >= _profiles.Count)
        {
            return false;
        }

        _profiles.RemoveAt(index);
        // Deleting a profile before the active one shifts the index down, so Active stays on the
        // same profile; deleting the last one moves the index down by one.
        _activeIndex = _profiles.Count == 0 ? 0 : Math.Clamp(index < _activeIndex ? _activeIndex - 1 : _activeIndex, 0, _profiles.Count - 1);
        return true;
    }

    /// <summary>
    /// Backfills default bindings missing from each profile without
    /// overwriting the ones it already has.
    /// </summary>
    public void RestoreMissingProfileBindings()
    {
        foreach (PlayerProfile profile in _profiles)
        {
            profile.RestoreMissingDefaultBindings();
        }
    }

    /// <summary>
    /// First-run state: the default profile at difficulty 1, stamped with
    /// the current controls generation.
    /// </summary>
    public static GameConfig CreateDefault()
    {
        GameConfig config = new() { ControlsVersion = CurrentControlsVersion };
        PlayerProfile joe = PlayerProfile.CreateDefault();
        joe.Name = DefaultProfileName;
        joe.Difficulty = 1;
        config.Add(joe);
        return config;
    }

    public static string Truncate(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // A name of 32 or more characters is cut to 31, e.g. 40 becomes 31, while 31 stays as it
        // is.
        return name.Length >= 32
            ? name[..31]
            : name;
    }

    /// <summary>
    /// Only trailing spaces and tabs are removed; leading whitespace is kept.
    /// </summary>
    private static string Trim(string? name) => (name ?? string.Empty).TrimEnd(' ', '\t');
}
