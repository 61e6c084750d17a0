/*
 * Hands each menu request to a delegate the session passed to the constructor, so the menu calls
 * one interface while the session decides what each request does. Optional delegates left out are
 * replaced here by defaults that return empty text, empty lists or do nothing, or are kept null
 * and checked at the point of use. The list and text members also turn a null answer from a
 * supplied delegate into an empty list or empty string. The load notice runs the other way: the
 * session calls ReportLoadStarted, which raises LoadStarted for whoever subscribed.
 */
using FentaTec.Core.Content;
using FentaTec.Core.Graphics;
using FentaTec.Frontend;
using FentaTec.Game.Config;
using FentaTec.Game.Player;
using FentaTec.Input;
using FentaTec.Rendering;

namespace FentaTec.Host.Menu;

/// <summary>
/// The bridge between the configured session and the menu over it. Every request is handed to the
/// action the session supplied for it; the optional ones fall back to a harmless default.
/// </summary>
public sealed class ShellHost : IShellHost
{
    /// <summary>
    /// The eleven delegates up to _captureThumbnail are required and are stored as given, without a
    /// null check, so a null one only shows up when its member is called.
    /// </summary>
    private readonly Action<int, int> _startMission;
    private readonly Action<MissionConditions> _setMissionConditions;
    private readonly Action _resumeMission;
    private readonly Action _restartMission;
    private readonly Action _abandonMission;
    private readonly Action _quit;
    private readonly Func<string, bool> _switchTitle;
    private readonly Action<int?> _previewMission;
    private readonly Action _saveSettings;
    private readonly Action _saveProfiles;
    /// <summary>
    /// Passes the out width and height straight through, so the image size is whatever the
    /// session's delegate reports.
    /// </summary>
    private readonly CaptureThumbnail _captureThumbnail;
    /// <summary>
    /// The next eight always hold a delegate after construction, because the constructor swaps any
    /// missing one for a default.
    /// </summary>
    private readonly Func<string, string> _settingUnavailable;
    private readonly Func<ITitleSaveGames> _missionSaves;
    private readonly Func<string, string> _inputBindingLabel;
    private readonly Action<PlayerProfile> _resetInputBindings;
    private readonly Func<IReadOnlyList<CommandKey>> _commandKeys;
    private readonly Action<string, KeyCode> _bindCommandKey;
    private readonly Func<IReadOnlyList<(int Width, int Height)>> _displayResolutions;
    private readonly Func<IReadOnlyList<ModReference>> _playedMods;
    /// <summary>
    /// The last six stay null when not supplied; each member that uses them checks for null instead
    /// of calling a default.
    /// </summary>
    private readonly ICoopRooms? _coop;
    private readonly Func<bool>? _touchScreen;
    private readonly Action? _editTouchLayout;
    /// <summary>
    /// Only its presence matters to CanOpenEditor; OpenEditor calls it and discards the bool it
    /// returns.
    /// </summary>
    private readonly Func<bool>? _openEditor;
    private readonly IPartyPanel? _party;
    private readonly Func<int, MissionPicture?>? _missionPicture;

    public ShellHost(Action<int, int> startMission, Action<MissionConditions> setMissionConditions, Action resumeMission,
        Action restartMission, Action abandonMission, Action quit, Func<string, bool> switchTitle,
        Action<int?> previewMission, Action saveSettings, Action saveProfiles, CaptureThumbnail captureThumbnail,
        Func<string, string>? settingUnavailable = null, Func<ITitleSaveGames>? missionSaves = null,
        Func<string, string>? inputBindingLabel = null, Action<PlayerProfile>? resetInputBindings = null,
        Func<IReadOnlyList<CommandKey>>? commandKeys = null, Action<string, KeyCode>? bindCommandKey = null,
        Func<IReadOnlyList<(int Width, int Height)>>? displayResolutions = null,
        Func<IReadOnlyList<ModReference>>? playedMods = null, ICoopRooms? coop = null,
        Func<bool>? touchScreen = null, Action? editTouchLayout = null, Func<bool>? openEditor = null,
        IPartyPanel? party = null, Func<int, MissionPicture?>? missionPicture = null)
    {
        _startMission = startMission;
        _setMissionConditions = setMissionConditions;
        _resumeMission = resumeMission;
        _restartMission = restartMission;
        _abandonMission = abandonMission;
        _quit = quit;
        _switchTitle = switchTitle;
        _previewMission = previewMission;
        _saveSettings = saveSettings;
        _saveProfiles = saveProfiles;
        _captureThumbnail = captureThumbnail;
        // The default gives an empty string for every variable, and SettingUnavailable also maps a
        // null answer to empty, so that member never returns null.
        _settingUnavailable = settingUnavailable ?? (_ => string.Empty);
        // The default returns null through a non-nullable type, and MissionSaves passes it on
        // unguarded, so a menu must be ready for null here when no delegate was given.
        _missionSaves = missionSaves ?? (() => null!);
        // The default label is the action name itself: asking for the label of "fire" gives back
        // "fire".
        _inputBindingLabel = inputBindingLabel ?? (action => action);
        // Without a session delegate, the profile resets its own bindings to their defaults.
        _resetInputBindings = resetInputBindings ?? (profile => profile.ResetBindingsToDefaults());
        _commandKeys = commandKeys ?? (() => Array.Empty<CommandKey>());
        // The default bind does nothing, so a key picked in the menu leaves no mark anywhere.
        _bindCommandKey = bindCommandKey ?? ((_, _) => { });
        // Empty by default; DisplayResolutions also turns a null answer from a supplied delegate
        // into an empty array.
        _displayResolutions = displayResolutions ?? (() => Array.Empty<(int Width, int Height)>());
        _playedMods = playedMods ?? (() => Array.Empty<ModReference>());
        // Coop and Party expose these fields directly, so they are null for a session that offers
        // neither.
        _coop = coop;
        // TouchScreen reads this on every access and reports false while it is null.
        _touchScreen = touchScreen;
        _editTouchLayout = editTouchLayout;
        _openEditor = openEditor;
        _party = party;
        _missionPicture = missionPicture;
    }

    /// <inheritdoc />
    public ICoopRooms? Coop => _coop;

    /// <inheritdoc />
    public IPartyPanel? Party => _party;

    /// <inheritdoc />
    public IReadOnlyList<ModReference> PlayedMods => _playedMods() ?? Array.Empty<ModReference>();

    /// <inheritdoc />
    public ITitleSaveGames MissionSaves => _missionSaves();

    /// <inheritdoc />
    public void StartMission(int missionId, int difficulty) => _startMission(missionId, difficulty);

    /// <inheritdoc />
    public void SetMissionConditions(MissionConditions conditions) => _setMissionConditions(conditions);

    /// <inheritdoc />
    public void ResumeMission() => _resumeMission();

    /// <inheritdoc />
    public void RestartMission() => _restartMission();

    /// <inheritdoc />
    public void AbandonMission() => _abandonMission();

    /// <inheritdoc />
    public bool SwitchTitle(string titleId) => _switchTitle(titleId);

    /// <inheritdoc />
    public void Quit() => _quit();

    /// <inheritdoc />
    public void PreviewMission(int? missionId) => _previewMission(missionId);

    /// <inheritdoc />
    public void SaveSettings() => _saveSettings();

    /// <inheritdoc />
    public void SaveProfiles() => _saveProfiles();

    /// <inheritdoc />
    public string InputBindingLabel(string action) => _inputBindingLabel(action);

    /// <inheritdoc />
    public void ResetInputBindings(PlayerProfile profile) => _resetInputBindings(profile);

    /// <inheritdoc />
    public IReadOnlyList<CommandKey> CommandKeys => _commandKeys() ?? Array.Empty<CommandKey>();

    /// <inheritdoc />
    public void BindCommandKey(string statement, KeyCode key) => _bindCommandKey(statement, key);

    /// <inheritdoc />
    public Bgra32[]? CaptureThumbnail(out int width, out int height) => _captureThumbnail(out width, out height);

    /// <inheritdoc />
    public string SettingUnavailable(string variable) => _settingUnavailable(variable) ?? string.Empty;

    /// <inheritdoc />
    public IReadOnlyList<(int Width, int Height)> DisplayResolutions() => _displayResolutions() ?? Array.Empty<(int Width, int Height)>();

    /// <inheritdoc />
    public MissionPicture? MissionPicture(int missionId) => _missionPicture?.Invoke(missionId);

    /// <inheritdoc />
    public bool TouchScreen => _touchScreen?.Invoke() ?? false;

    /// <inheritdoc />
    public void EditTouchLayout() => _editTouchLayout?.Invoke();

    /// <inheritdoc />
    public bool CanOpenEditor => _openEditor is not null;

    /// <inheritdoc />
    public void OpenEditor() => _openEditor?.Invoke();

    /// <summary>
    /// Raised when the session reports that a mission load has begun, for whatever shows the menus
    /// to make way for the loading screen.
    /// </summary>
    public event Action? LoadStarted;

    /// <summary>Reports that a mission load, or the menu's own backdrop load, has begun.</summary>
    public void ReportLoadStarted() => LoadStarted?.Invoke();
}
