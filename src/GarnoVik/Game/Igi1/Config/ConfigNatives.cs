/*
 * Answers the menu scripts' configuration opcodes by name and exposes the active profile's input
 * bindings to the menus. Script calls arrive at TryInvoke, which reads or writes a field of the
 * active profile, asks the host for device, mode and mission data, or fills whichever list box is
 * set as Target. Graphics setters for resolution and gamma also push the new value to the host
 * straight away. The active profile is re-read on every call, so switching profiles takes effect
 * on the next opcode. Fill opcodes depend on Target being set to the intended list box before the
 * call.
 */
using GarnoVik.Game.Config;
using GarnoVik.Game.Menus;
using GarnoVik.Scripting.Expressions;
using GarnoVik.Scripting.Runtime;

namespace GarnoVik.Game.Igi1.Config;

/// <summary>
/// The <c>Config_*</c> and <c>LevelFlow_Is*</c> opcodes: profiles, graphics, sound and the mission records.
/// </summary>
/// <remarks>
/// <para>The option menus read and write the active profile a field at a time, and the graphics panel must push
/// the new display mode or gamma to the window the moment the value changes. Those side effects belong to the host,
/// so this handles them itself through <see cref="IConfigHost"/>.</para>
/// </remarks>
public sealed class ConfigNatives : IMenuConfiguration, IMenuInputBindings
{
    /// <summary>
    /// Holds the profiles, the active index and the global settings that every opcode reads and
    /// writes.
    /// </summary>
    private readonly GameConfig _config;
    /// <summary>
    /// Supplies device lists, display modes, missions and pictures, and applies resolution and
    /// gamma to the window.
    /// </summary>
    private readonly IConfigHost _host;

    /// <summary>
    /// Both arguments are required; a null throws before any field is set.
    /// </summary>
    public ConfigNatives(GameConfig config, IConfigHost host)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(host);
        _config = config;
        _host = host;
    }

    public GameConfig Config => _config;

    public InputBinding? Find(string action)
    {
        // With no active profile the null-conditional yields null, so the index falls back to -1
        // and the method returns null. Matching ignores case.
        int position = _config.Active?.Bindings.FindIndex(binding => Names(binding, action)) ?? -1;
        return position < 0 ? null : _config.Active!.Bindings[position];
    }

    public InputBinding? DefaultOf(string action)
    {
        // When nothing matches, FirstOrDefault yields the default binding, whose Action is null,
        // and that is turned into null here.
        var binding = PlayerProfile.DefaultBindings.FirstOrDefault(binding => Names(binding, action));
        return binding.Action == null ? null : binding;
    }

    public void Bind(InputBinding binding)
    {
        // Without an active profile the binding is dropped silently.
        var profile = _config.Active;
        if (profile == null) return;
        // Only the first binding whose action matches, ignoring case, is replaced; otherwise the
        // binding is appended, so each call leaves at least one entry for that action.
        int position = profile.Bindings.FindIndex(candidate => Names(candidate, binding.Action));
        if (position >= 0) profile.Bindings[position] = binding;
        else profile.Bindings.Add(binding);
    }

    private static bool Names(InputBinding binding, string action) =>
        string.Equals(binding.Action, action, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The menu control that the fill opcodes write into; it has to be set before a Config_Fill*
    /// call.
    /// </summary>
    public MenuWindowTask? Target { get; set; }

    /// <summary>
    /// Returns true for every name it handles and false for any other, so the caller can pass
    /// unknown opcodes on to other handlers. Flags come back as 1 or 0 and volumes, gamma and
    /// sensitivity as singles.
    /// </summary>
    public bool TryInvoke(string name, ScriptArguments arguments, out QvmValue result)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        // Starts at integer 0, so setters return 0 and getters report 0 when there is no active
        // profile.
        result = QvmValue.FromInt32(0);
        // Read once per call, so a profile switch made by this same call does not change which
        // profile the rest of the call uses.
        var profile = _config.Active;

        switch (name)
        {
            case "Config_GetNumberOfPlayerProfiles":
                result = QvmValue.FromInt32(_config.Profiles.Count);
                return true;
            case "Config_GetActivePlayerProfileIndex":
                result = QvmValue.FromInt32(_config.ActiveIndex);
                return true;
            case "Config_SetActivePlayerProfileIndex":
                // The index is passed to the config unchecked; any range handling is left to
                // GameConfig.
                _config.ActiveIndex = arguments.GetInt32(0);
                return true;
            case "Config_CreateNewPlayerProfile":
                result = QvmValue.FromInt32(_config.CreateProfile(arguments.GetText(0), arguments.GetInt32(1)) ? 1 : 0);
                return true;
            case "Config_DeletePlayerProfile":
                result = QvmValue.FromInt32(_config.DeleteProfile(arguments.GetInt32(0)) ? 1 : 0);
                return true;
            case "Config_PlayerGetActiveMission":
                // Reads the profile at the given index rather than the active one; an index
                // outside the list gives 0 through ProfileAt.
                result = QvmValue.FromInt32(ProfileAt(arguments.GetInt32(0))?.ActiveMission ?? 0);
                return true;

            case "Config_FillPlayerProfileListBox":
                // Each item carries the profile's position in the list as its value, so a selected
                // item maps straight back to a profile index.
                Fill(_config.Profiles.Select((profile, index) => new MenuListItem(index, profile.Name)));
                return true;
            case "Config_FillRenderDeviceListBox":
                Fill(_host.GetRenderDevices());
                return true;
            case "Config_FillScreenResolutionListBox":
                // The argument is passed to the host to choose which device's modes are listed.
                Fill(_host.GetDisplayModes(arguments.GetInt32(0)));
                return true;

            case "Config_GraphicOptionsGetDevice":
                result = QvmValue.FromInt32(_host.GetDeviceIndex(profile?.DeviceGuid ?? "{00000000-0000-0000-0000-000000000000}"));
                return true;
            case "Config_GraphicOptionsSetDevice":
                // The script passes a list index, and the host turns it into the device identifier
                // stored in the profile.
                Apply(profile, x => x.DeviceGuid = _host.GetDeviceGuid(arguments.GetInt32(0)));
                return true;
            case "Config_GraphicOptionsGetResolution":
                result = QvmValue.FromInt32(profile?.DisplayMode ?? 0);
                return true;
            case "Config_GraphicOptionsSetResolution":
                Apply(profile, x => x.DisplayMode = arguments.GetInt32(0));
                // The host is told the mode even when there is no active profile, in which case it
                // receives 0.
                _host.SetResolution(profile?.DisplayMode ?? 0);
                return true;
            case "Config_GraphicOptionsGetGamma":
                result = QvmValue.FromSingle(profile?.Gamma ?? 0f);
                return true;
            case "Config_GraphicOptionsSetGamma":
                // The real argument is narrowed to float before it is stored and sent to the host.
                Apply(profile, x => x.Gamma = (float)arguments.GetReal(0));
                _host.SetGamma(profile?.Gamma ?? 0f);
                return true;
            case "Config_GraphicOptionsGetTransparency":
                result = QvmValue.FromInt32((profile?.Transparency ?? false) ? 1 : 0);
                return true;
            case "Config_GraphicOptionsSetTransparency":
                Apply(profile, x => x.Transparency = arguments.GetBoolean(0));
                return true;
            case "Config_GraphicOptionsGetPerformanceFlags":
                result = QvmValue.FromInt32(profile?.PerformanceFlags ?? 0);
                return true;
            case "Config_GraphicOptionsSetPerformanceFlags":
                Apply(profile, x => x.PerformanceFlags = arguments.GetInt32(0));
                return true;
            case "Config_GraphicOptionsGetPerfFlagsFromLevel":
                // A level outside the table gives flags 0.
                result = QvmValue.FromInt32(GraphicsPerformance.FlagsForLevel(arguments.GetInt32(0)));
                return true;
            case "Config_GraphicOptionsGetPerfLevelFromFlags":
                result = QvmValue.FromInt32(GraphicsPerformance.LevelForFlags(arguments.GetInt32(0)));
                return true;
            case "Config_GraphicOptionsNumPerfLevels":
                result = QvmValue.FromInt32(GraphicsPerformance.LevelCount);
                return true;
            // Does nothing without an active profile.
            case "Config_ResetGraphicOptions":
                ResetGraphics(profile);
                return true;

            case "Config_SoundOptionsGetSoundsEffects":
                result = QvmValue.FromInt32((profile?.SoundEffects ?? false) ? 1 : 0);
                return true;
            case "Config_SoundOptionsSetSoundsEffects":
                Apply(profile, x => x.SoundEffects = arguments.GetBoolean(0));
                return true;
            case "Config_SoundOptionsGetSoundsEffectsVolume":
                result = QvmValue.FromSingle(profile?.SoundEffectsVolume ?? 0f);
                return true;
            case "Config_SoundOptionsSetSoundsEffectsVolume":
                Apply(profile, x => x.SoundEffectsVolume = (float)arguments.GetReal(0));
                return true;
            case "Config_SoundOptionsGetMusic":
                result = QvmValue.FromInt32((profile?.Music ?? false) ? 1 : 0);
                return true;
            case "Config_SoundOptionsSetMusic":
                Apply(profile, x => x.Music = arguments.GetBoolean(0));
                return true;
            case "Config_SoundOptionsGetMusicVolume":
                result = QvmValue.FromSingle(profile?.MusicVolume ?? 0f);
                return true;
            case "Config_SoundOptionsSetMusicVolume":
                Apply(profile, x => x.MusicVolume = (float)arguments.GetReal(0));
                return true;
            case "Config_SoundOptionsGetSpeech":
                result = QvmValue.FromInt32((profile?.Speech ?? false) ? 1 : 0);
                return true;
            case "Config_SoundOptionsSetSpeech":
                Apply(profile, x => x.Speech = arguments.GetBoolean(0));
                return true;
            case "Config_SoundOptionsGetSpeechVolume":
                result = QvmValue.FromSingle(profile?.SpeechVolume ?? 0f);
                return true;
            case "Config_SoundOptionsSetSpeechVolume":
                Apply(profile, x => x.SpeechVolume = (float)arguments.GetReal(0));
                return true;
            case "Config_SoundOptionsGetReverseStereo":
                result = QvmValue.FromInt32((profile?.ReverseStereo ?? false) ? 1 : 0);
                return true;
            case "Config_SoundOptionsSetReverseStereo":
                Apply(profile, x => x.ReverseStereo = arguments.GetBoolean(0));
                return true;

            case "Config_GameOptionsInputGetInvertMouse":
                result = QvmValue.FromInt32((profile?.InvertMouse ?? false) ? 1 : 0);
                return true;
            case "Config_GameOptionsInputSetInvertMouse":
                Apply(profile, x => x.InvertMouse = arguments.GetBoolean(0));
                return true;
            case "Config_GameOptionsInputGetMouseSensitivity":
                result = QvmValue.FromSingle(profile?.MouseSensitivity ?? 0f);
                return true;
            case "Config_GameOptionsInputSetMouseSensitivity":
                Apply(profile, x => x.MouseSensitivity = (float)arguments.GetReal(0));
                return true;
            case "Config_GameOptionsInputGetBloodEnabled":
                result = QvmValue.FromInt32((profile?.BloodEnabled ?? false) ? 1 : 0);
                return true;
            case "Config_GameOptionsInputSetBloodEnabled":
                Apply(profile, x => x.BloodEnabled = arguments.GetBoolean(0));
                return true;

            case "Config_SetContentControlPassword":
                _config.ContentControlPassword = arguments.GetText(0);
                return true;
            case "Config_GetContentControlPassword":
                result = QvmValue.FromString(_config.ContentControlPassword);
                return true;
            case "Config_VerifyContentControlPassword":
                // Ordinal comparison, so case and culture both matter.
                result = QvmValue.FromInt32(string.Equals(_config.ContentControlPassword, arguments.GetText(0), StringComparison.Ordinal) ? 1 : 0);
                return true;
            case "Config_IsContentControlPasswordEnabled":
                // Any non-empty stored password counts as enabled.
                result = QvmValue.FromInt32(_config.ContentControlPassword.Length > 0 ? 1 : 0);
                return true;
            case "Config_IsGermany":
                result = QvmValue.FromInt32(_config.IsGermany ? 1 : 0);
                return true;
            case "LevelFlow_IsCountryUSA":
                // Always answers 0, whatever the configuration holds.
                result = QvmValue.FromInt32(0);
                return true;

            case "Config_FillMissionSelectionBox":
                // The host builds the mission list using the active profile's mission, or 0 when
                // there is no profile.
                Fill(_host.GetMissions(_config.Active?.ActiveMission ?? 0));
                return true;
            case "Config_FillMissionPictureBox":
                // Target goes to the host unchanged, so the host decides what to do with a control
                // of any type or with null.
                _host.FillMissionPictures(Target);
                return true;
            case "Config_FillMissionTextBox":
                _host.FillMissionText(Target);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Overwrites every graphics field, then sends the new mode and gamma to the host so the window
    /// matches the profile.
    /// </summary>
    private void ResetGraphics(PlayerProfile? profile)
    {
        if (profile == null) return;
        profile.DeviceGuid = "{00000000-0000-0000-0000-000000000000}";
        profile.DisplayMode = _host.DefaultDisplayMode;
        profile.Gamma = 0f;
        profile.Transparency = true;
        // Level 0 of the performance table supplies the default flags.
        profile.PerformanceFlags = GraphicsPerformance.FlagsForLevel(0);
        _host.SetResolution(profile.DisplayMode);
        _host.SetGamma(profile.Gamma);
    }

    /// <summary>
    /// Gives null for a negative index or one past the end instead of throwing.
    /// </summary>
    private PlayerProfile? ProfileAt(int index) =>
        index >= 0 && index < _config.Profiles.Count ? _config.Profiles[index] : null;

    /// <summary>
    /// Lets each setter case skip the null check; without a profile the change is ignored.
    /// </summary>
    private static void Apply(PlayerProfile? profile, Action<PlayerProfile> change)
    {
        if (profile != null) change(profile);
    }

    /// <summary>
    /// Only the two list box task types are filled; a null Target or any other task type drops the
    /// items.
    /// </summary>
    private void Fill(IEnumerable<MenuListItem> items)
    {
        if (Target is ListBoxTask listBox) listBox.SetItems(items);
        else if (Target is ScrollListBoxTask scrollBox) scrollBox.SetItems(items);
    }
}

/// <summary>
/// The fixed ladder of detail levels and the flags each one stands for.
/// </summary>
public static class GraphicsPerformance
{
    /// <summary>
    /// The number of entries in LevelFlags, which is seven.
    /// </summary>
    public static int LevelCount => LevelFlags.Count;
    public static int FlagsForLevel(int level) => level < 0 || level >= LevelFlags.Count ? 0 : LevelFlags[level];

    /// <summary>
    /// Compares the flags with each level by counting differing bits, taken as unsigned. For flags
    /// 0 the last level, also 0, is at distance 0 and every other entry has at least one set bit,
    /// so that level wins. A tie keeps the earlier level because the comparison is strict.
    /// </summary>
    public static int LevelForFlags(int flags)
    {
        // The level whose flags differ from the given ones in the fewest bits.
        int best = 0, score = 31;
        // Best starts at level 0, so level 0 is the answer when no level is closer than 31 bits.
        for (int i = 0; i < LevelFlags.Count; i++)
        {
            int distance = System.Numerics.BitOperations.PopCount((uint)(flags ^ LevelFlags[i]));
            if (distance < score) { score = distance; best = i; }
        }
        return best;
    }

    public static IReadOnlyList<int> LevelFlags { get; } = [414, 430, 13, 96, 77, 65, 0];
}
