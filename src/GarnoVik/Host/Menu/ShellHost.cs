/*
 * Implements the shell's host interface by forwarding each member to a delegate supplied at
 * construction. Eleven delegates are required: the mission, title, quit, preview, save and
 * thumbnail callbacks. The rest are optional and fall back to fixed getters, no-op setters, an
 * identity label or a profile-level binding reset. No values are kept here: each property get or
 * set and each method call goes through its delegate every time, so the caller owns all state.
 */
using System;
using System.Collections.Generic;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Content;
using GarnoVik.Frontend;
using GarnoVik.Game.Config;
using GarnoVik.Game.Input;
using GarnoVik.Game.Player;
using GarnoVik.Rendering;

namespace GarnoVik.Host.Menu;

/// <summary>The host's side of the seam the shell drives.</summary>
public sealed class ShellHost : IShellHost
{
    /// <summary>
    /// Required delegates are stored as given with no null check, so a null one only shows up when
    /// its member is called.
    /// </summary>
    private Action<int,int> startMission;
    private Action<MissionConditions> setMissionConditions;
    private Action resumeMission;
    private Action restartMission;
    private Action abandonMission;
    private Func<string,bool> switchTitle;
    private readonly Action customizeTouch;
    private Action quit;
    private Action<int?> previewMission;
    private Action saveSettingsAction;
    private Action saveProfilesAction;
    /// <summary>
    /// Its out parameters pass straight back through CaptureThumbnail, so the caller's delegate
    /// alone sets the reported width and height.
    /// </summary>
    private CaptureThumbnail captureThumbnail;
    private readonly Func<string,string> unavailable;
    /// <summary>
    /// When no provider is given, MissionSaves returns null despite its non-nullable type.
    /// </summary>
    private readonly Func<ITitleSaveGames> saves;
    private readonly Func<string,string> bindingLabel;
    private readonly Action<PlayerProfile> resetBindings;
    private readonly Func<IReadOnlyList<(int Width,int Height)>> resolutions;
    private readonly Func<IReadOnlyList<ModReference>> mods;
    private readonly Func<float> getTouchOpacity;
    private readonly Action<float> setTouchOpacity;
    private readonly Func<int> getRenderScale;
    private readonly Action<int> setRenderScale;
    private readonly Func<float> getTouchSensitivity;
    private readonly Action<float> setTouchSensitivity;

    public ShellHost(Action<int,int> startMission, Action<MissionConditions> setMissionConditions,
        Action resumeMission, Action restartMission, Action abandonMission, Action quit,
        Func<string,bool> switchTitle, Action<int?> previewMission, Action saveSettings,
        Action saveProfiles, CaptureThumbnail captureThumbnail,
        Func<string,string>? settingUnavailable = null, Func<ITitleSaveGames>? missionSaves = null,
        Func<string,string>? inputBindingLabel = null, Action<PlayerProfile>? resetInputBindings = null,
        Func<IReadOnlyList<(int Width,int Height)>>? displayResolutions = null,
        Func<IReadOnlyList<ModReference>>? playedMods = null,
        Action? customizeTouchControls = null, Func<float>? getTouchOpacity = null,
        Action<float>? setTouchOpacity = null, Func<int>? getRenderScale = null,
        Action<int>? setRenderScale = null, Func<float>? getTouchSensitivity = null,
        Action<float>? setTouchSensitivity = null)
    {
        // The optional parameters are reordered relative to the fields; each is matched by name,
        // not by position.
        this.startMission = startMission; this.setMissionConditions = setMissionConditions;
        this.resumeMission = resumeMission; this.restartMission = restartMission;
        this.abandonMission = abandonMission; this.switchTitle = switchTitle;
        // With no callback given, CustomizeTouchControls does nothing.
        this.customizeTouch = customizeTouchControls ?? (static () => { });
        this.quit = quit; this.previewMission = previewMission;
        this.saveSettingsAction = saveSettings; this.saveProfilesAction = saveProfiles;
        this.captureThumbnail = captureThumbnail;
        this.unavailable = settingUnavailable ?? (static _ => string.Empty);
        this.saves = missionSaves ?? (static () => null!);
        // The default label is the action name itself; for example, "fire" is shown as "fire".
        this.bindingLabel = inputBindingLabel ?? (action => action);
        // The default reset delegates to the profile's own ResetBindingsToDefaults.
        this.resetBindings = resetInputBindings ?? (static profile => profile.ResetBindingsToDefaults());
        this.resolutions = displayResolutions ?? (() => Array.Empty<(int Width,int Height)>());
        this.mods = playedMods ?? (() => Array.Empty<ModReference>());
        // With the default pairs, the getter is fixed and the setter discards: setting
        // TouchOpacity to 0.5 and reading it back still gives 0.75.
        this.getTouchOpacity = getTouchOpacity ?? (static () => 0.75f);
        this.setTouchOpacity = setTouchOpacity ?? (static _ => { });
        // The default render-scale getter always returns 0, whatever was last set.
        this.getRenderScale = getRenderScale ?? (static () => 0);
        this.setRenderScale = setRenderScale ?? (static _ => { });
        // Sensitivity follows the same pattern: it reads 1 until a real getter and setter pair is
        // provided.
        this.getTouchSensitivity = getTouchSensitivity ?? (static () => 1f);
        this.setTouchSensitivity = setTouchSensitivity ?? (static _ => { });
    }
    public void CustomizeTouchControls() => customizeTouch();
    /// <summary>
    /// No backing field: every access calls the delegate, so a value set here is visible only if
    /// the caller's getter reflects it.
    /// </summary>
    public float TouchOpacity { get => getTouchOpacity(); set => setTouchOpacity(value); }
    public float TouchSensitivity { get => getTouchSensitivity(); set => setTouchSensitivity(value); }
    public int RenderScaleMode { get => getRenderScale(); set => setRenderScale(value); }
    public IReadOnlyList<ModReference> PlayedMods => mods();
    /// <summary>
    /// Calls the provider on every access, so each read can return a different object.
    /// </summary>
    public ITitleSaveGames MissionSaves => saves();
    public void StartMission(int missionId, int difficulty) => startMission(missionId, difficulty);
    public void SetMissionConditions(MissionConditions conditions) => setMissionConditions(conditions);
    public void ResumeMission() => resumeMission();
    public void RestartMission() => restartMission();
    public void AbandonMission() => abandonMission();
    public bool SwitchTitle(string titleId) => switchTitle(titleId);
    public void Quit() => quit();
    public void PreviewMission(int? missionId) => previewMission(missionId);
    public void SaveSettings() => saveSettingsAction();
    public void SaveProfiles() => saveProfilesAction();
    public string InputBindingLabel(string action) => bindingLabel(action);
    public void ResetInputBindings(PlayerProfile profile) => resetBindings(profile);
    public Bgra32[] CaptureThumbnail(out int width, out int height) => captureThumbnail(out width, out height);
    public string SettingUnavailable(string variable) => unavailable(variable);
    /// <summary>
    /// Without a provider, this returns an empty list, never null.
    /// </summary>
    public IReadOnlyList<(int Width,int Height)> DisplayResolutions() => resolutions();
}
