/*
 * Sets up and tears down what a running game host needs. It attaches or detaches session file
 * handling as a multiplayer session starts or ends, wires the console and its commands, and binds
 * device settings to console variables. It also creates the time source and lighting services,
 * clears per-level and per-player state, builds the menu shell and shows the window. Change
 * handlers registered through WhenChanged are recorded so ReleaseSettingHandlers can detach them
 * later. BindDeviceVariables creates _flowHost, which WireMainMenu needs. BuildFrontEnd reads
 * _baked, so CreateClocksAndLighting must run before it.
 */
namespace FentaTec.Host;

using System.Diagnostics;
using System.Globalization;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Time;
using FentaTec.Frontend;
using FentaTec.Frontend.Saves;
using FentaTec.Game.Ai;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Host.Configuration;
using FentaTec.Host.Lighting;
using FentaTec.Host.Menu;
using FentaTec.Host.Multiplayer;
using FentaTec.Presentation.Cameras;
using FentaTec.Presentation.Text;
using FentaTec.Rendering;
using FentaTec.UI.Widgets;
using static FentaTec.Rendering.FrameCVars;
using static FentaTec.Rendering.LightingCVars;
using static FentaTec.Rendering.MaterialCVars;
using static FentaTec.Rendering.PostCVars;
using static FentaTec.Rendering.ReconstructionCVars;
using static FentaTec.Rendering.WeatherCVars;


public sealed partial class GameHost : IDisposable
{
    /// <summary>
    /// Passing null ends the session: pins and the session file sync are dropped, and withheld
    /// overrides are restored. Hosted sessions and clients get different file handling, and a
    /// client may pin files in the shared file system.
    /// </summary>
    private void AttachSessionFiles(IHostTickObserver? session)
    {
        string titleId = _titleRuntime.Title.Id;
        if (session is null)
        {
            // Checks whether any pinned path lies outside the "missions/location0/level" prefix.
            // For example, pins under "missions/location0/level3" alone give false and skip the
            // reload. With no session files the result is false.
            bool butTheyLiveInTheTitle = _sessionFiles?.Pins.Keys.Any(p => !p.StartsWith("missions/location0/level", StringComparison.Ordinal)) ?? false;
            _sessionFiles = null;
            _fileSystem.Pins = null;
            // Clearing Withheld and reapplying brings back the content-layer overrides that were
            // set aside while the session ran.
            if (_overrides is not null) { _overrides.Withheld = null; _resources.ReapplyOverrides(); }

            if (butTheyLiveInTheTitle)
            {
                _logger.Information("Files", "The session is over; the game's own tables are read again.");
                ReloadTitleTables();
            }
            return;
        }
        // Withheld stays set for the whole session, so overrides are swept only on the first
        // attachment and not on each later call.
        if (_overrides is not null && _overrides.Withheld is null)
        {
            _overrides.Withheld = WithheldInSession;
            int swept = _resources.ReapplyOverrides();
            if (swept > 0) _logger.Information("Files", $"{swept} content-layer file(s) a level plays from are set aside for the session.");
        }

        if (session is HostedSession hosted)
        {
            // A host keeps its own files object, created once with the title id. This branch
            // returns without touching _sessionFiles or the file system's pins.
            hosted.Files ??= new HostSessionFiles(_fileSystem, titleId);
            return;
        }
        if (session is SessionClient client)
        {
            // A client that is playing back gets no file sync. Otherwise the sync stored in
            // client.Files is reused, or a new one is created without pins and stored there, so a
            // later attachment reuses it.
            _sessionFiles = client.Playback is null ? client.Files ??= new SessionFileSync(new HostSessionFiles(_fileSystem, titleId, withoutPins: true), SessionFileCache, _logger) : null;

            // The sync's pins become the file system's pins, and a null sync clears them.
            _fileSystem.Pins = _sessionFiles?.Pins;
        }
    }

    /// <summary>
    /// Used as the Withheld predicate. It reads the title id on each call, so it follows whichever
    /// title is active at that moment.
    /// </summary>
    private bool WithheldInSession(string path) => GameplayFiles.IsGameplay(_titleRuntime.Title.Id, path);

    /// <summary>Reads the title's tables again.</summary>
    internal void ReloadTitleTables() => _pendingTitle = ActiveTitle;

    /// <summary>Runs a handler whenever the variable changes from anywhere.</summary>
    private void WhenChanged(ICVar variable, Action handler)
    {
        // The wrapper is kept because removing a handler from an event needs the exact delegate
        // that was added.
        EventHandler<CVarChangedEventArgs> handle = (_, _) => handler();
        variable.Changed += handle;
        _settingHandlers.Add((variable, handle));
    }

    private void ReleaseSettingHandlers()
    {
        // Detaches every handler added through WhenChanged, then empties the list so a second call
        // does nothing.
        foreach ((ICVar variable, EventHandler<CVarChangedEventArgs> handler) in _settingHandlers) variable.Changed -= handler;
        _settingHandlers.Clear();
    }

    /// <summary>
    /// A pinned demo target takes precedence. Otherwise there is a target only while the death view
    /// is active and the tick observer keeps a scoreboard.
    /// </summary>
    private SpectateTarget? Spectated()
    {
        if (_demoWatched is { } pinned) return pinned;
        // Resetting the pick when the death view ends (or when there is no viewpoint) makes the
        // next death view start from pick 0.
        if (Viewpoint?.IsDeathViewActive != true) { _spectatePick = 0; return null; }
        return TickObserver is ISessionScoreboard scoreboard ? scoreboard.Spectate(_spectatePick) : null;
    }

    /// <summary>Hangs the console off the engine surface and wires it to the mission and quit hooks.</summary>
    private void SetUpConsole(FrameLoopState state)
    {
        if (_logger is LogRouter router) state.Console.AttachLog(router);
        // Quitting from the console only clears Running, so the frame loop ends on its own.
        state.Console.QuitRequested += (_, _) => state.Running = false;
        state.Console.System.Commands.Add(
            "mission",
            "Starts a mission by its id, or the one being played again; a co-op room's players follow.",
            context =>
            {
                // With no argument, the mission being played is used. An argument that is not an
                // integer yields null. For example, "mission abc" and "mission" outside a mission
                // both end in "No such mission.".
                int? missionId =
                    context.Count > 0
                        ? int.TryParse(context[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
                            ? parsed
                            : null
                        : _session.Mission?.Id;
                // The id must also be known to the mission table before the mission is entered.
                if (missionId is not int id || !_missions.TryGet(id, out _))
                {
                    context.Error("No such mission.");
                    return;
                }

                GoIntoMission(state, id);
            },
            "[id]");
        state.Console.View.ReadClipboard = () => _window.ClipboardText;
        state.Console.View.WriteClipboard = text => _window.ClipboardText = text;
        state.Console.View.AttachWorld(_inspector);
        _lamps.RegisterCommands(state.Console.System);
        RegisterCoopTalk(state.Console.System);
        RegisterMpMapShot(state.Console.System);
        _timeOfDay.RegisterCommands(state.Console.System);
        _flashlight.RegisterCommands(state.Console.System);
        RegisterTitlePlayerCommands(state.Console.System);
        RegisterDemoCommands(state.Console.System);
        RegisterInviteCommand(state.Console.System);
        RegisterPartyCommands(state.Console.System);
        // Keeps the console's command system for later mission-related registration.
        _missionConsole = state.Console.System;
        _hosted.Impacts.Register(state.Console.System, () => _inspectorEye, _logger);
        RegisterCameraCommands(state.Console.System);
        RegisterBlastCommands(state.Console.System);
        RegisterSaveCommands(state.Console.System);
        RegisterTouchLayoutEditor(state);
        RegisterEditorCommands(state.Console.System);
        RegisterRendererSwitchCommand(state.Console.System);
        _contentLayers.Register(state.Console.System);
        _memory.Register(state.Console.System);
        // Lockstep runs ignore saved settings, so they start from startup commands and presets
        // alone.
        state.Console.Start(
            _fileSystem,
            _options.StartupCommands,
            useSavedSettings: !_options.Lockstep,
            firstRunPreset: _options.FirstRunPreset,
            lockedPreset: _options.LockedPreset);
        // The content-layer report is written only after the console is running.
        _contentLayers.Report(_overrideScan);
        WarnAboutSettingsTheBackendIgnores();
        DefaultBinds.Apply(state.Console.System);
        // This runs after Start, so a disabled VSync option overrides whatever value Start
        // applied.
        if (!_options.VSync) VSync.Value = false;
    }

    /// <summary>
    /// Each device setting is pushed once with its current value and then again on every change.
    /// All six weather variables share one handler that reapplies weather as a whole.
    /// </summary>
    private void BindDeviceVariables()
    {
        _device.SetTextureQuality(Anisotropy.Value);
        WhenChanged(Anisotropy, () => _device.SetTextureQuality(Anisotropy.Value));
        _device.SetPointMips(PointMips.Value);
        WhenChanged(PointMips, () => _device.SetPointMips(PointMips.Value));
        _device.VSyncEnabled = VSync.Value;
        WhenChanged(VSync, () => _device.VSyncEnabled = VSync.Value);
        ApplyDisplaySettings();
        WatchLanguage();
        WhenChanged(WeatherEnabled, ApplyWeatherSettings);
        WhenChanged(WeatherStyle, ApplyWeatherSettings);
        WhenChanged(WeatherSpeed, ApplyWeatherSettings);
        WhenChanged(WeatherForce, ApplyWeatherSettings);
        WhenChanged(Storm, ApplyWeatherSettings);
        WhenChanged(StormIntensity, ApplyWeatherSettings);
        _device.SetStageTiming(PerformanceLog.Value);
        WhenChanged(PerformanceLog, () => _device.SetStageTiming(PerformanceLog.Value));
        _flowHost = new HostFlowHost(_logger);
    }

    private void CreateClocksAndLighting(FrameLoopState state)
    {
        _scheduler = new HostRenderScheduler(_device, _pacing);
        // Lockstep runs get a manually advanced clock in place of the system clock, and the manual
        // clock is also kept in the loop state.
        state.LockstepClock = _options.Lockstep ? new ManualTimeSource() : null;
        GameHost gameHost = this;
        ITimeSource timeSource = state.LockstepClock;
        timeSource ??= new SystemTimeSource();
        gameHost._timeSource = timeSource;
        // Bake caches read shipped data under Assets and write to a cache folder in the user
        // directory.
        GiBakeCache giBakeCache = GiBakeCache.Create(
            Path.Combine(AppContext.BaseDirectory, "Assets", "gi"),
            Path.Combine(SettingsPaths.GetUserDirectory(), "cache", "gi"),
            _logger);
        _sdfCache = DistanceFieldCache.Create(
            Path.Combine(AppContext.BaseDirectory, "Assets", "sdf"),
            Path.Combine(SettingsPaths.GetUserDirectory(), "cache", "sdf"),
            _logger);
        _gi = new Services.GlobalIllumination(
            _device, _logger, _work, _options.Lockstep, new GlobalIlluminationHost(this));
        // The lightmap cache is built over the same two gi folders as the GI bake cache.
        _baked = new Services.BakedLighting(_device, _logger, _work, _options.Lockstep, giBakeCache, LightmapBakeCache.Create(Path.Combine(AppContext.BaseDirectory, "Assets", "gi"), Path.Combine(SettingsPaths.GetUserDirectory(), "cache", "gi"), _logger));
        _missionState = new GameMissionState();
    }

    private void ResetPlayerAndCaptures(FrameLoopState state)
    {
        state.ReportedWorld = false;
        _hosted.Tick.ResetReports();
        // A difficulty option wins over the configuration. Otherwise the configured value is
        // clamped to 0–2, defaulting to 1; a configured 5 becomes 2, and no configuration gives 1.
        _mission.ResetPlayerLife((int?)_options.Difficulty ?? Math.Clamp(_configuration.Active?.Difficulty ?? 1, 0, 2));
        _flashlight.Reset();
        _viewpoint?.Renew();
        _hosted.Tick.ResetClimbs();
        state.TemporalFrame = 0;
        // Cutscene capture is driven by environment variables and is on only when a capture
        // directory is given.
        state.CutsceneCaptureDirectory = Environment.GetEnvironmentVariable("FENTATEC_CUTSCENE_CAPTURE_DIR");
        state.CutsceneCaptureScene = 0;
        state.CaptureCutscene = state.CutsceneCaptureDirectory is not null;
        // A missing or unparsable scene leaves captureScene at 0.
        _ = int.TryParse(Environment.GetEnvironmentVariable("FENTATEC_CUTSCENE_CAPTURE_SCENE"), out int captureScene);
        state.CutsceneCaptureScene = captureScene;
        // The start tick and the interval each default to 90 when unset or unparsable, and
        // negative values clamp to 0. For example, "-5" gives 0.
        state.CutsceneCaptureTick = int.TryParse(Environment.GetEnvironmentVariable("FENTATEC_CUTSCENE_CAPTURE_START_TICK"), out int captureTick) ? Math.Max(0, captureTick) : 90;
        state.CutsceneCaptureEvery = int.TryParse(Environment.GetEnvironmentVariable("FENTATEC_CUTSCENE_CAPTURE_EVERY"), out int captureEvery) ? Math.Max(0, captureEvery) : 90;
        state.CutsceneCaptureCount = 0;
        state.CutsceneCaptureStartTick = state.CutsceneCaptureTick;
        state.PreviousCapturedScene = null;
        // A capture count of zero, a negative count or an unparsable count falls back to 5.
        state.CutsceneCaptureLimit = int.TryParse(Environment.GetEnvironmentVariable("FENTATEC_CUTSCENE_CAPTURE_COUNT"), out int captureLimit) && captureLimit > 0 ? captureLimit : 5;
        state.FlightStarted = false;
        state.FlightStartPos = default;
        state.FlightStartYaw = 0f;
        state.FlightStartPitch = 0f;
        state.FlightFrame = 0;
        _baked.Forget();
        _gi.Forget();
        state.CardLightingDumped = false;
        state.ScreenGiDumped = false;
        state.ScreenGi = new ScreenGiHistory();
        // A fixed seed makes shot randomness repeat the same way each time the player's life is
        // reset.
        _mission.ShotRandom = new Random(20_000_101);
        // Dropping the scene, world, terrain, sky and shadow pass forces them to be created again
        // for the next level.
        _scene = null;
        _world = null;
        _terrain = null;
        _sky = null;
        _shadowPass = null;
        state.FogPresets = FogPresets.Load(Path.Combine(AppContext.BaseDirectory, "Assets", "fog-presets.json"), _logger);
    }

    private void LoadSharedRenderData()
    {
        _materials = MaterialLibrary.Load(Path.Combine(AppContext.BaseDirectory, "Assets", "materials.json"), _logger);
        _lampManifest = LampManifest.Load(Path.Combine(AppContext.BaseDirectory, "Assets", "lamps.json"), _logger);
        _detailMaps = new MaterialDetailPack(_device, _work, _logger, cacheDirectory: Path.Combine(SettingsPaths.GetUserDirectory(), "cache", "detail"));
        // Detail derivation is chosen once from MaterialDetail at load. Unlike the other settings,
        // it gets no change handler here.
        _detailMaps.DeriveMissing = MaterialDetail.Value > 0f;
        _detailMaps.Enabled = _detailMaps.DeriveMissing;
        RebuildPreviewContext();
        _hosted.Prefetch();
        // The preview context depends on the colour lookup table, so it is rebuilt whenever that
        // variable changes.
        WhenChanged(PostCVars.ColourLookupTable, RebuildPreviewContext);
    }

    /// <summary>
    /// Drops every reference to the loaded level, so the next mission load starts with no player,
    /// weapon, HUD, models, terrain or solids.
    /// </summary>
    private void ForgetLevel(FrameLoopState state)
    {
        _timeOfDay.Sun = null;
        _camera = null;
        _mission.ForgetPlayer();
        _heldWeapon = null;
        _hud = null;
        _debugOverlay = null;
        _effects.Forget();
        WorldView?.ReleaseLevel();
        _modelGlows = null;
        _loadedMissionForWeapon = null;
        _arms = null;
        _soldiers = null;
        _mission.AdoptSoldiers(null);
        _mission.ObjectsInWalk = false;
        _mission.PlayerInWalk = false;
        _mission.Terrain = null;
        _mission.Ground = null;
        _mission.Models = null;
        _mission.Animators = null;
        _mission.AnimationFiles = null;
        _mission.Materials = null;
        _mission.AmmoTypes = null;
        _mission.WeaponTypes = null;
        _mission.ReleaseAlarmsAndDestructibles();
        _hosted.Audio.ForgetSirens();
        _playerMode = false;
        _mission.Solids = null;
        state.ShowDebug = false;
    }

    /// <summary>
    /// Installs the callback the flow host runs when the main menu loads; _flowHost must already
    /// exist.
    /// </summary>
    private void WireMainMenu(FrameLoopState state, GameMusicNatives? musicNatives) =>
        _flowHost.LoadMainMenu = () =>
        {
            state.ShowDebug = false;
            // Shot randomness is seeded from the current mission id, or 0 when there is none.
            _mission.ShotRandom = new Random(_session.Mission?.Id ?? 0);
            HoldPlayerStill();

            _menuFlow.MenuMode = true;
            _timeOfDay.Sun = null;
            _heldWeapon = null;
            _hud = null;
            musicNatives?.Register(_loop.Natives);
            _audioOut.Music?.Stop();
            _menuFlow.PauseMenu = false;
            // The backdrop mission comes from the configuration's active mission when present.
            _menuFlow.CurrentShowcaseMissionId = _configuration.Active?.ActiveMission ?? ShowcaseMissionId;
            state.Shell?.Open();
            // Without the cinematic shell the main menu is the title's retail one.
            if (state.Shell is null) _retailMenus ??= StartRetailMenus(state);
            state.ShellHost?.ReportLoadStarted();
            // Asks for the backdrop of the chosen showcase mission, which loads as the menu's
            // background scene.
            RequestBackdrop(state.PreviewLoader, _menuFlow.CurrentShowcaseMissionId);
        };

    private void ResetFrontEndState(FrameLoopState state)
    {
        state.Shell = null;
        _showcaseCamera = null;
        state.MissionWarmer = null;
        state.PreviewLoader = null;
        _menuCameras = MenuCameraLibrary.Empty;
        state.ShellTypography = null;
        state.ShellHost = null;
        state.Saves = null;
        // Puts the menu flow back to its starting state before the front end is built again.
        _menuFlow.Reset(1);
        state.FirstFrameReported = false;
        state.EntryCamPending = false;
        state.EntryTimeChosenAt = -1L;
        state.ShellHostForEntryCam = null;
        state.LastEntryMilliseconds = 0;
        state.LastComputerMilliseconds = 0;
        state.MenuPacer = _platform.CreateFramePacer();
        state.LastPassRendered = false;
    }

    /// <summary>
    /// Bake-all runs build no front end.
    /// </summary>
    private void BuildFrontEnd(FrameLoopState state)
    {
        if (!_options.BakeAll)
        {
            // The vanilla menu without a start mission only asks the flow for the main menu.
            // State.Shell stays null, so the main-menu callback starts the retail menus.
            if (_options.VanillaMenu && _options.StartMission <= 0)
            {
                _loop.Flow.Request(FlowEvent.MainMenu);
            }
            else
            {
                _menuCameras = MenuCameraLibrary.Load(Path.Combine(AppContext.BaseDirectory, "Assets", "menu-cameras.json"), _logger);
                state.MissionWarmer = new MissionWarmer(_gamePath, _missions, _logger, _work);
                state.PreviewLoader = new MissionPreviewLoader(_gamePath, _missions, _mission.MagicObjects, _baked.ProbeCache, _menuCameras, _previewContext, _logger, _work);
                state.ShellTypography = UiFontLibrary.Typography(_device);
                UiTheme shellTheme = state.ShellTypography.CreateTheme();
                _shellType = state.ShellTypography;
                state.Saves = new SaveSlotStore(SavesDirectory());
                // The co-op object is created once and reused when the front end is rebuilt.
                if (_coop == null) _coop = CreateCoop();
                _resumeMission = () => { state.ShellHost?.ReportLoadStarted(); RequestMission(_session.Mission?.Id); };
                // Restart differs from resume only by clearing _resumeCampaignLocation before the
                // same mission is requested.
                _restartMission = () => { state.ShellHost?.ReportLoadStarted(); _resumeCampaignLocation = false; RequestMission(_session.Mission?.Id); };
                // The shell reaches the host only through these callbacks. New-game, resume and
                // restart all report a load start first.
                ShellHost shellHost = state.ShellHost = new(
                    (missionId, difficulty) => { state.ShellHost?.ReportLoadStarted(); ResumeConditions(); StartNewMission(state, missionId, difficulty); },
                    SetMissionConditions,
                    _resumeMission,
                    _restartMission,
                    () => ExitShellToMenu(state),
                    () => state.Running = false,
                    RequestTitle,
                    previewMission: id => RequestBackdrop(state.PreviewLoader, id ?? _menuFlow.CurrentShowcaseMissionId),
                    saveSettings: () => state.Console.SaveSettings(),
                    saveProfiles: SaveProfiles,
                    captureThumbnail: CaptureSaveThumbnail,
                    settingUnavailable: SettingUnavailable,
                    missionSaves: () => MissionSaveGames,
                    commandKeys: () => CurrentCommands(state),
                    bindCommandKey: (command, key) =>
                    {
                        // Rebinding goes to the console system's binds, so the new key takes
                        // effect there.
                        DefaultBinds.Rebind(state.Console.System, command, DevTools.BindKeyNames.NameOf(key));
                    },
                    displayResolutions: DisplayResolutions,
                    playedMods: AddOnEntries,
                    coop: _coop,
                    openEditor: EditorFactory is null ? null : RequestEditor,
                    party: _coop is null ? null : new PartyPanel(this),
                    missionPicture: id => (_missionPictures ??= new MissionPictures(_device)).Get(ActiveTitle.Id, id));
                state.ShellHostForEntryCam = shellHost;
                // Co-op needs the shell host to drive the menu from room events.
                if (_coop is not null) _coop.Shell = shellHost;
                state.Shell = new Shell(BuildShellContext(shellHost, shellTheme, state.Saves));
                // An unknown section name is logged, and the shell stays on its main menu.
                if (_options.ShellTab is { Length: > 0 } section && !state.Shell.OpenOn(section))
                    _logger.Warning("Menu", $"-shelltab '{section}' is not a section; opening on the main menu.");
                // A start mission skips the menu and launches once the mission can be read.
                if (_options.StartMission > 0)
                {
                    ResumeConditions();
                    StartMissionWhenReadable(_options.StartMission);
                }
                else
                {
                    _menuFlow.MenuMode = true;
                    // The entry-cam mission doubles as the showcase; otherwise mission 1 is used.
                    int showcase = _options.EntryCamMission > 0 ? _options.EntryCamMission : 1;
                    _menuFlow.CurrentShowcaseMissionId = showcase;
                    if (state.PreviewLoader is { } showcaseLoader) RequestBackdrop(showcaseLoader, showcase);
                    else _menuFlow.ShowcasePending = true;

                    // An entry-cam mission also opens the campaign section and marks the entry
                    // camera as pending.
                    if (_options.EntryCamMission > 0)
                    {
                        state.Shell.OpenOn("campaign");
                        state.EntryCamPending = true;
                    }
                }
            }
        }
    }

    private void ShowWindow(FrameLoopState state)
    {
        BeginWatchingFramePasses("Session");
        // Marks when the first frame pass began, for frame timing.
        state.PassStartedAt = Stopwatch.GetTimestamp();
        state.FramePerformance = new FramePerformanceTracker();
        // Logged with the invariant culture so decimals look the same on every locale.
        _logger.Information("Render", string.Create(CultureInfo.InvariantCulture, $"Camera effects: r_motion_blur {MotionBlur.Value:0.###}, r_hdr {OffscreenScene.Value}, r_deferred {Deferred.Value}, r_taa {TemporalFeedback.Value:0.###}, r_smooth {SmoothPresentation.Value}, r_scale {RenderScale.Value:0.###}."));
        // Closing the window stops the loop the same way the console's quit does.
        _window.CloseRequested += (_, _) => state.Running = false;
        _window.Show();
        // Reports the time from process start until the window is shown.
        _logger.Information("Desktop", $"{_platform.Name} up on {_device.Capabilities.Renderer}; the window is on screen {SinceProcessStart():0} ms after the process started.");
    }
}
