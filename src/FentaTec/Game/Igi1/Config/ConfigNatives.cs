/*
 * Answers the menu script's configuration natives by name: player-profile fields are read and
 * written on the active profile held by GameConfig, while display devices, modes, gamma and
 * mission lists go through the IConfigHost. TryInvoke is the single entry point. It returns false
 * for names it does not own and true for every name it handles, with result defaulting to integer
 * zero. Per-profile getters fall back to zero or false, and setters do nothing when no profile is
 * active. List-filling natives write into whatever window Target holds when they run, so Target
 * must be set first. The same profile also serves control bindings, matched by action name without
 * regard to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Game.Config;
using FentaTec.Game.Menus;
using FentaTec.Scripting.Runtime;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi1.Config;

// The "Config_Get…/Set…" natives the meta.qvm Options screen speaks — the player profile
// read and written through the game profile, display devices and modes through the configuration
// host. What the original does with the values is half of those natives too: picking a display
// mode is the window's business, so that side is the host's.
public sealed class ConfigNatives : IMenuConfiguration, IMenuInputBindings
{
    private readonly GameConfig _config;
    private readonly IConfigHost _host;

    public ConfigNatives(GameConfig config, IConfigHost host)
    {
        // Both dependencies are required up front; every native below dereferences them without
        // further checks.
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(host);
        _config = config;
        _host = host;
    }

    // The profile in use, since natives beyond the config group (the control bindings Options
    // restore repaints and the override screen saves) are served from the same profile. Exposed
    // so the frame that applies them — sound volume, the field of view — reads the value itself
    // rather than taking the author's word for it.
    public GameConfig Config => _config;

    // --- IMenuInputBindings ---

    public InputBinding? Find(string action)
    {
        // A null active profile turns the whole lookup into -1, so the method returns null rather
        // than throwing.
        var index = _config.Active?.Bindings.FindIndex(binding => Names(binding, action)) ?? -1;
        return index >= 0 ? _config.Active!.Bindings[index] : null;
    }

    // The original's bindings, which the restore-to-default screens reinstate.
    public InputBinding? DefaultOf(string action)
    {
        // A miss is told apart from a hit through a null Action on the value FirstOrDefault hands
        // back, not through a null result.
        var found = PlayerProfile.DefaultBindings.FirstOrDefault(binding => Names(binding, action));
        return found.Action is null ? null : found;
    }

    public void Bind(InputBinding binding)
    {
        var profile = _config.Active;
        // With no active profile the binding is dropped silently.
        if (profile is null)
        {
            return;
        }
        // An existing binding for the same action is replaced in place, keeping its list position;
        // otherwise the binding is appended. Binding through here therefore never adds a second
        // entry for an action already present.
        var index = profile.Bindings.FindIndex(candidate => Names(candidate, binding.Action));
        if (index >= 0)
        {
            profile.Bindings[index] = binding;
        }
        else
        {
            profile.Bindings.Add(binding);
        }
    }

    /// <summary>
    /// Ordinal and case-insensitive, so "fire" and "FIRE" name the same action.
    /// </summary>
    private static bool Names(InputBinding binding, string action) =>
        string.Equals(binding.Action, action, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The window that list-filling natives write into and that mission picture and text natives
    /// hand to the host.
    /// </summary>
    public MenuWindowTask? Target { get; set; }

    public bool TryInvoke(string name, ScriptArguments arguments, out QvmValue result)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        // Preset so that setters, and natives with nothing to report, give the script integer
        // zero.
        result = QvmValue.FromInt32(0);
        // Read once per call; the setters below all act on this snapshot.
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
                // The index is assigned as given, with no range check at this point.
                _config.ActiveIndex = arguments.GetInt32(0);
                return true;
            case "Config_CreateNewPlayerProfile":
                // Script values are integers, so success and failure become 1 and 0.
                result = QvmValue.FromInt32(_config.CreateProfile(arguments.GetText(0), arguments.GetInt32(1)) ? 1 : 0);
                return true;
            case "Config_DeletePlayerProfile":
                result = QvmValue.FromInt32(_config.DeleteProfile(arguments.GetInt32(0)) ? 1 : 0);
                return true;
            case "Config_PlayerGetActiveMission":
                // ProfileAt range-checks the index; an out-of-range index reads as mission 0.
                result = QvmValue.FromInt32(ProfileAt(arguments.GetInt32(0))?.ActiveMission ?? 0);
                return true;
            case "Config_FillPlayerProfileListBox":
                // Each item's id is the profile's position in Profiles, so a selection can be
                // passed straight back to the index and delete natives.
                Fill(_config.Profiles.Select(
                    (profile, index) => new MenuListItem(index, profile.Name)));
                return true;
            case "Config_FillRenderDeviceListBox":
                Fill(_host.GetRenderDevices());
                return true;
            case "Config_FillScreenResolutionListBox":
                // The argument is the device whose display modes are listed.
                Fill(_host.GetDisplayModes(arguments.GetInt32(0)));
                return true;
            case "Config_GraphicOptionsGetDevice":
                result = QvmValue.FromInt32(_host.GetDeviceIndex(profile?.DeviceGuid
                    ?? "{00000000-0000-0000-0000-000000000000}"));
                return true;
            case "Config_GraphicOptionsSetDevice":
                // The profile stores the host's GUID string for the device, not the script's
                // device index.
                Apply(profile, profile => profile.DeviceGuid = _host.GetDeviceGuid(arguments.GetInt32(0)));
                return true;
            case "Config_GraphicOptionsGetResolution":
                result = QvmValue.FromInt32(profile?.DisplayMode ?? 0);
                return true;
            case "Config_GraphicOptionsSetResolution":
                // The mode is stored first and then pushed to the host; with no active profile the
                // host receives mode 0.
                Apply(profile, profile => profile.DisplayMode = arguments.GetInt32(0));
                _host.SetResolution(profile?.DisplayMode ?? 0);
                return true;
            case "Config_GraphicOptionsGetGamma":
                result = QvmValue.FromSingle(profile?.Gamma ?? 0);
                return true;
            case "Config_GraphicOptionsSetGamma":
                // GetReal's double is narrowed to float for storage.
                Apply(profile, profile => profile.Gamma = (float)arguments.GetReal(0));
                _host.SetGamma(profile?.Gamma ?? 0);
                return true;
            case "Config_GraphicOptionsGetTransparency":
                // ?? binds tighter than ?:, so this reads as (Transparency ?? false) ? 1 : 0, and
                // a missing profile yields 0.
                result = QvmValue.FromInt32(profile?.Transparency ?? false ? 1 : 0);
                return true;
            case "Config_GraphicOptionsSetTransparency":
                Apply(profile, profile => profile.Transparency = arguments.GetBoolean(0));
                return true;
            case "Config_GraphicOptionsGetPerformanceFlags":
                result = QvmValue.FromInt32(profile?.PerformanceFlags ?? 0);
                return true;
            case "Config_GraphicOptionsSetPerformanceFlags":
                Apply(profile, profile => profile.PerformanceFlags = arguments.GetInt32(0));
                return true;
            case "Config_GraphicOptionsGetPerfFlagsFromLevel":
                // An out-of-range level gives 0 flags.
                result = QvmValue.FromInt32(GraphicsPerformance.FlagsForLevel(arguments.GetInt32(0)));
                return true;
            case "Config_GraphicOptionsGetPerfLevelFromFlags":
                // The level whose flags differ from the argument in the fewest bits; ties go to
                // the lower level.
                result = QvmValue.FromInt32(GraphicsPerformance.LevelForFlags(arguments.GetInt32(0)));
                return true;
            case "Config_GraphicOptionsNumPerfLevels":
                result = QvmValue.FromInt32(GraphicsPerformance.LevelCount);
                return true;
            case "Config_ResetGraphicOptions":
                ResetGraphics(profile);
                return true;
            case "Config_SoundOptionsGetSoundsEffects":
                result = QvmValue.FromInt32(profile?.SoundEffects ?? false ? 1 : 0);
                return true;
            case "Config_SoundOptionsSetSoundsEffects":
                Apply(profile, profile => profile.SoundEffects = arguments.GetBoolean(0));
                return true;
            case "Config_SoundOptionsGetSoundsEffectsVolume":
                result = QvmValue.FromSingle(profile?.SoundEffectsVolume ?? 0);
                return true;
            case "Config_SoundOptionsSetSoundsEffectsVolume":
                Apply(profile, profile => profile.SoundEffectsVolume = (float)arguments.GetReal(0));
                return true;
            case "Config_SoundOptionsGetMusic":
                result = QvmValue.FromInt32(profile?.Music ?? false ? 1 : 0);
                return true;
            case "Config_SoundOptionsSetMusic":
                Apply(profile, profile => profile.Music = arguments.GetBoolean(0));
                return true;
            case "Config_SoundOptionsGetMusicVolume":
                result = QvmValue.FromSingle(profile?.MusicVolume ?? 0);
                return true;
            case "Config_SoundOptionsSetMusicVolume":
                Apply(profile, profile => profile.MusicVolume = (float)arguments.GetReal(0));
                return true;
            case "Config_SoundOptionsGetSpeech":
                result = QvmValue.FromInt32(profile?.Speech ?? false ? 1 : 0);
                return true;
            case "Config_SoundOptionsSetSpeech":
                Apply(profile, profile => profile.Speech = arguments.GetBoolean(0));
                return true;
            case "Config_SoundOptionsGetSpeechVolume":
                result = QvmValue.FromSingle(profile?.SpeechVolume ?? 0);
                return true;
            case "Config_SoundOptionsSetSpeechVolume":
                Apply(profile, profile => profile.SpeechVolume = (float)arguments.GetReal(0));
                return true;
            case "Config_SoundOptionsGetReverseStereo":
                result = QvmValue.FromInt32(profile?.ReverseStereo ?? false ? 1 : 0);
                return true;
            case "Config_SoundOptionsSetReverseStereo":
                Apply(profile, profile => profile.ReverseStereo = arguments.GetBoolean(0));
                return true;
            case "Config_GameOptionsInputGetInvertMouse":
                result = QvmValue.FromInt32(profile?.InvertMouse ?? false ? 1 : 0);
                return true;
            case "Config_GameOptionsInputSetInvertMouse":
                Apply(profile, profile => profile.InvertMouse = arguments.GetBoolean(0));
                return true;
            case "Config_GameOptionsInputGetMouseSensitivity":
                result = QvmValue.FromSingle(profile?.MouseSensitivity ?? 0);
                return true;
            case "Config_GameOptionsInputSetMouseSensitivity":
                Apply(profile, profile => profile.MouseSensitivity = (float)arguments.GetReal(0));
                return true;
            case "Config_GameOptionsInputGetBloodEnabled":
                result = QvmValue.FromInt32(profile?.BloodEnabled ?? false ? 1 : 0);
                return true;
            case "Config_GameOptionsInputSetBloodEnabled":
                Apply(profile, profile => profile.BloodEnabled = arguments.GetBoolean(0));
                return true;
            case "Config_SetContentControlPassword":
                // Kept on GameConfig rather than on a profile, so it applies across all profiles.
                _config.ContentControlPassword = arguments.GetText(0);
                return true;
            case "Config_GetContentControlPassword":
                result = QvmValue.FromString(_config.ContentControlPassword);
                return true;
            case "Config_VerifyContentControlPassword":
                result = QvmValue.FromInt32(
                    string.Equals(_config.ContentControlPassword, arguments.GetText(0), System.StringComparison.Ordinal)
                        ? 1 : 0);
                return true;
            case "Config_IsContentControlPasswordEnabled":
                // Any password of one or more characters reports enabled.
                result = QvmValue.FromInt32(_config.ContentControlPassword.Length > 0 ? 1 : 0);
                return true;
            case "Config_IsGermany":
                result = QvmValue.FromInt32(_config.IsGermany ? 1 : 0);
                return true;
            case "LevelFlow_IsCountryUSA":
                // Always answers 0, whatever the configuration.
                result = QvmValue.FromInt32(0);
                return true;
            case "Config_FillMissionSelectionBox":
                // Missions are listed against the active profile's reached mission, or 0 with no
                // profile.
                Fill(_host.GetMissions(_config.Active?.ActiveMission ?? 0));
                return true;
            case "Config_FillMissionPictureBox":
                // Target is passed on even when null; what happens then is up to the host.
                _host.FillMissionPictures(Target);
                return true;
            case "Config_FillMissionTextBox":
                _host.FillMissionText(Target);
                return true;
            default:
                // Unknown names leave result at zero and report false.
                return false;
        }
    }

    // Graphics back to the factory settings: the original's restore-defaults resets every
    // graphics control — device, resolution, gamma, transparency — and lands the detail level on
    // the first level's flags; gamma and transparency take their dialog defaults (0 and on). The
    // mouse is an input setting, not graphics, so it is not part of restore-defaults.
    private void ResetGraphics(PlayerProfile? profile)
    {
        // Without a profile nothing is reset and the host is not told anything.
        if (profile is null)
        {
            return;
        }
        profile.DeviceGuid = "{00000000-0000-0000-0000-000000000000}";
        // The default mode comes from the host rather than a fixed number.
        profile.DisplayMode = _host.DefaultDisplayMode;
        profile.Gamma = 0;
        profile.Transparency = true;
        // Detail lands on level 0's flags.
        profile.PerformanceFlags = GraphicsPerformance.FlagsForLevel(0);
        // Pushed only after the profile fields are written, so the host applies the reset values.
        _host.SetResolution(profile.DisplayMode);
        _host.SetGamma(profile.Gamma);
    }

    /// <summary>
    /// Negative or too-large indices give null instead of throwing.
    /// </summary>
    private PlayerProfile? ProfileAt(int index) =>
        index >= 0 && index < _config.Profiles.Count ? _config.Profiles[index] : null;

    /// <summary>
    /// The shared null guard for every setter: with no profile, the change is never invoked.
    /// </summary>
    private static void Apply(PlayerProfile? profile, System.Action<PlayerProfile> change)
    {
        if (profile is not null)
        {
            change(profile);
        }
    }

    private void Fill(IEnumerable<MenuListItem> items)
    {
        // Only the two list-box kinds are filled. For any other Target, or a null one, the items
        // are never enumerated and are discarded.
        if (Target is ListBoxTask listBox)
        {
            listBox.SetItems(items);
        }
        else if (Target is ScrollListBoxTask scrolling)
        {
            scrolling.SetItems(items);
        }
    }
}
