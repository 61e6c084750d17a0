using System.Numerics;
using GarnoVik.Audio.Commands;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Localization;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Core.Rendering.Contracts;
using GarnoVik.Core.Text;
using GarnoVik.Core.Vfs;
using GarnoVik.Engine.Time;
using GarnoVik.Formats.Native;
using GarnoVik.Frontend;
using GarnoVik.Frontend.Saves;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Audio.Commands;
using GarnoVik.Game.Combat.Effects;
using GarnoVik.Game.Config;
using GarnoVik.Game.Player;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.World;
using GarnoVik.Game.World.World.Natives;
using GarnoVik.Host.Assets;
using GarnoVik.Host.Configuration;
using GarnoVik.Host.Frame;
using GarnoVik.Host.Lighting;
using GarnoVik.Host.Menu;
using GarnoVik.Host.Services;
using GarnoVik.Host.Startup;
using GarnoVik.Host.Tools;
using GarnoVik.Presentation;
using GarnoVik.Presentation.Cameras;
using GarnoVik.Presentation.Fonts;
using GarnoVik.Presentation.Rendering;
using GarnoVik.Presentation.Text;
using GarnoVik.Rendering;
using GarnoVik.Rendering.Diagnostics;
using GarnoVik.Engine.Flow;
using GarnoVik.UI.Widgets;

namespace GarnoVik.Host;
public sealed partial class GameHost : IDisposable
{
    void DrawScreenOverlays(FrameLoopState state, bool captured, in FrameView view, float? binocularRangeMetres, bool cameraIndoors)
    {
        Rendering.PostProcessSettings postProcess = view.PostProcess;
        bool remasterHud = view.RemasterHud, remasteredOptics = view.RemasteredOptics, showFirstPersonHud = view.ShowFirstPersonHud;
        IReadOnlyList<GarnoVik.Game.Player.EnemyOverlayBox> binocularTargets = view.BinocularTargets;
        bool tacticalMessages = view.TacticalMessages, showPlayerHud = view.ShowPlayerHud, smoothPresentation = view.SmoothPresentation;
        float tickBlend = view.TickBlend;
        bool worldInteractionPrompt = view.WorldInteractionPrompt;
        Camera3D cameraEye = view.Eye;
        float horizontalTangent = view.HorizontalTangent, aspectRatio = view.AspectRatio;
        // Stage timing brackets each render stage. When the scene was not captured, the open world
        // stage is closed here; when it was, the resolve below is timed by EndStageIfSlow instead,
        // so exactly one stage is open before the HUD stage begins.
        if (!captured)
            _device.EndStageTiming();
        if (captured)
        {
            // Order matters: the world pass and scene capture must end before the mod post passes
            // update and the resolve reads the captured scene. Clearing the local flag afterwards
            // keeps later code in this method from treating the scene as still captured.
            _device.EndPass();
            _device.EndSceneCapture();
            UpdateModPostPasses();
            _device.ResolveScene(in postProcess);
            captured = false;
            EndStageIfSlow("the resolve (tone map, bloom, depth of field, temporal)");
        }
        // Everything from here to the final EndStageTiming is counted as the HUD stage, whichever
        // overlay branches run.
        _device.BeginStageTiming(RenderStage.Hud);
        // ------------------------ BOOT TITLE ---------------------------------
        // The RetailHUD story-card panels under the banner — `boot.itx` plates
        // with white gameplay text on top (`boot.itx @0x46a99c` / `@0x46a708`,
        // painted by `FUN_0040edc0` inside the `—` banner's own begin/end).
        if (TitlePlayer is { } title && _titleHud is { } titleHud
            && _playerMode && !_computerOpen && !_entry.IsCameraActive
            && _mission.Cutscenes?.IsPlaying != true && (Viewpoint?.ShowsViewModel ?? true))
        {
            // Each 2D block sets the window projection and opens its own Begin/End pair, so a
            // block can be skipped without leaving the batch open or a 3D projection in place.
            _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
            state.Batch.Begin();
            titleHud.ShowMissionMessages(GuestMissionMessages());
            titleHud.Draw(state.Batch, title, _window.Width, _window.Height, _options.UiScale);
            state.Batch.End();
        }
        // --- The HUD/HUD.dddg dashboard widgets: ammo counter, health bar,
        // sight cursor and minimap (`FUN_00424c88` / `FUN_00425128` /
        // `FUN_004255b0` / `FUN_00425ebc`, all rendered by the single
        // `FUN_004255b0` painter off the dashboard palette `FUN_0047f1d8`).
        MissionHudFrame hudFrame = HudFrame(state, remasterHud, remasteredOptics, showFirstPersonHud, showPlayerHud, tacticalMessages, worldInteractionPrompt, binocularTargets, binocularRangeMetres);
        // The weapon HUD, binoculars, retail status and mod overlays draw before the map and
        // computer screens, so an open computer paints over them.
        _hudOverlay?.DrawWeaponHud(state.Batch, in hudFrame);
        DrawRemasteredBinoculars(state, in view, binocularRangeMetres);
        _hudOverlay?.DrawRetailStatus(state.Batch, in hudFrame);
        DrawModHudOverlays(state, in view);
        // An open Map PC replaces the in-mission view like the retail
        // `RemoteControl` pane, and the cutscene frame is hidden behind it —
        // first (world, home-terrain) composites the recovered baked-map
        // backdrop, then the panel on top of the same chrome (`FUN_0041b9c4`).
        CutsceneFrame? framing = _mission.CutsceneFrameShown;
        // The cutscene framing draws before the computer branches, so an open map or tactical
        // computer covers it.
        if (framing is not null)
            CutsceneFramingRenderer.Draw(_device, state.Batch, framing, _window.Width, _window.Height, _hud, _loop.Clock.TickCount);

        // The two computer branches exclude each other: the map computer is used only when no
        // TacticalComputer is set, and it must report ready before any of its layers draw.
        if (_computerOpen && TacticalComputer is null && _mapComputer is { IsReady: true } mapComputer)
        {
            // The scene is reassigned every frame, so the map computer follows whichever scene is
            // installed, including null after a level is forgotten.
            mapComputer.Scene = _scene; // context provider: the installed mission scene
            _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
            state.Batch.Begin();
            mapComputer.DrawBehindDevice(state.Batch, _window.Width, _window.Height);
            state.Batch.End();
            // The recovered device body (`FUN_0041bcc0`, `Computer.dac`
            // EntIDs 20..44), world-drawn into the panel's 3D pane through a
            // fixed near/far billboard projection pinned to the player's live
            // eye; only while the walking context is active (nothing draws
            // during a flythrough, or before the player exists).
            if (mapComputer.ShowsDevice && _playerMode &&
                _mapComputerDevice is { IsReady: true } renderer
                && Viewpoint?.IsDeathViewActive != true // vanilla hides the hand device during the bullet-time death fall
                && Viewpoint?.WalkingEye(smoothPresentation, tickBlend) is { } pcEye)
            {
                // The device body uses its own projection with a near plane of 1, independent of
                // the world camera's projection.
                Matrix4f deviceProjection = ViewModelProjection.Create(1f, FarPlane);
                renderer.DrawHeld(in pcEye, in deviceProjection, _world?.Shading.Sun);
                // Depth testing is switched off after the 3D device draw so the following 2D layer
                // in front of the device is not hidden by depth the device wrote.
                _device.SetDepthState(DepthState.None);
            }
            // The projection is set again because the 3D device draw replaced it between the two
            // 2D layers.
            _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
            state.Batch.Begin();
            mapComputer.DrawInFrontOfDevice(state.Batch, _window.Width, _window.Height);
            state.Batch.End();
        }
        else if (_computerOpen && TacticalComputer is { } computer && ComputerObjectives is { } objectives
            && ComputerBodyUnits is { } body)
        {
            // Retail chrome order: screen, mission content (frame `01.map`),
            // then the `02.map` foreground last so it masks the selection ring
            // beyond the body radius. Backdrop-only missions have no mission
            // frame (`FUN_0041e1e3` skips it when the frame FID is absent) and
            // the screen's own base mask covers the corners.
            _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
            state.Batch.Begin();
            // Missing soldiers or highlights become empty arrays, so the computer still draws its
            // chrome and objectives with no contacts.
            computer.Draw(state.Batch, objectives, body,
                _soldiers?.MapContacts() ?? Array.Empty<Vector3d>(),
                _computerHighlights?.Visible() ?? Array.Empty<ComputerMapHighlight>(),
                _window.Width, _window.Height,
                _computerFlight.ChromeOpacity); // flown-in chrome during intro/return/expand
            state.Batch.End();
        }

        // Washes draw after the computer screens, so they also cover an open computer.
        _hudOverlay?.DrawWashes(state.Batch, in hudFrame);
        // The remastered HUD MUST draw with the sprite batch's straight
        // NON-premultiplied blend (`SrcAlpha / InvSrcAlpha`), every element at
        // its RetailHUD `Opacity` over a sourced translucent backdrop.
        _hudOverlay?.DrawRemasteredHud(state.Batch, in hudFrame);
        // The interaction prompt (the `FID_Interaction` glyph +
        // the backdrop) is a remastered world prompt. Its glyph and
        // backdrop are VISUAL (immaterial): they always follow the
        // play-profile's resolved bound key.
        if (worldInteractionPrompt && _interactionPrompt.Visible is { } prompt
            && _remasteredHud is { IsReady: true } remasteredHud)
        {
            // The prompt draws only when the world prompt is enabled, a prompt is visible, and the
            // remastered HUD is ready; any one missing skips the whole block.
            _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
            state.Batch.Begin();
            // Anchor is divided by TitleUnitsPerMetre to turn source units into metres. If that
            // constant were 100, an anchor of 250 units would become 2.5 metres.
            var promptView = new InteractionPromptView(
                // Invariant: the prompt's actor is game state (source units);
                // the hud metre-native presenter gets metres.
                Anchor: prompt.AnchorUnits / TitleUnitsPerMetre,
                Opacity: _interactionPrompt.Opacity,
                Pop: _interactionPrompt.Pop,
                BadgeGlyph: InteractionPromptPresentation.BadgeLabel(
                    PlayerProfileInputBindings.BoundKeyName(_configuration.Active,
                        PlayerInputBindings.ConfigName(PlayerAction.Interaction))),
                Title: InteractionPromptPresentation.Title(prompt),
                Detail: InteractionPromptPresentation.Detail(prompt),
                RingProgress: InteractionPromptPresentation.RingProgress(prompt));
            remasteredHud.DrawInteractionPrompt(state.Batch, promptView, cameraEye,
                horizontalTangent, aspectRatio, SafeWindowWidth, SafeWindowHeight);
            state.Batch.End();
        }

        // The retail briefing display while the mission movie plays
        // (`aaaaa2a..e`, `FUN_00416590`, string type 0x500): Courier New white,
        // horizontally centred, one line per fragment, erased when the movie
        // ends. The remastered `CutsceneHud` strip is the live cutscene UI;
        // this is the literal retail briefing.
        if (_mission.Cutscenes?.IsPlaying == true && _mission.Objectives is { } cutsceneMissionObjectives)
        {
            _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
            state.Batch.Begin();
            // The HUD path scales by window height against 480 lines times 0.87, with a floor of
            // 1. At 1080 lines that gives about 1.96. At 480 lines it gives 0.87, which the floor
            // raises to 1.
            if (_hud is { IsReady: true } hud)
                hud.DrawStatusMessages(state.Batch, cutsceneMissionObjectives.DisplayedMessages, _window.Width, _window.Height,
                    uiScale: MathF.Max(1f, _window.Height / 480f * 0.87f));
            else if (_messages is { IsReady: true } messages)
                messages.Draw(state.Batch, cutsceneMissionObjectives.DisplayedMessages, _window.Width, _window.Height, 0f);
            state.Batch.End();
        }

        DrawTouchControls(state);

        // Movie skip ("Nope") overlay — rendered last so it sits above every
        // HUD layer, like the retail VK_ESCAPE int 0x24.
        DrawCutsceneSkip(state);

        // This is the HUD stage's only close, so every early branch above has to fall through to
        // here.
        _device.EndStageTiming(); // the hud stage closes here on every path
        // Debug overlays draw after the stage is closed, so they are not counted in the HUD
        // timing.
        _debugOverlays.Draw(state, cameraEye, cameraIndoors);
    }

    /// <summary>
    /// Each subscription is recorded together with its handler so ReleaseSettingHandlers can later
    /// remove exactly that delegate. A lambda subscribed without this record could never be
    /// unsubscribed.
    /// </summary>
    void WhenChanged(ICVar variable, Action handler)
    {
        EventHandler<CVarChangedEventArgs> onChanged = (_, _) => handler();
        variable.Changed += onChanged;
        _settingHandlers.Add((variable, onChanged));
    }

    void ReleaseSettingHandlers()
    {
        // After release the list is empty, so calling this twice does no harm. Handlers must be
        // bound again for a new session.
        foreach ((ICVar variable, EventHandler<CVarChangedEventArgs> onChanged) in _settingHandlers)
            variable.Changed -= onChanged;
        _settingHandlers.Clear();
    }

    void SetUpConsole(FrameLoopState state)
    {
        // Log output is attached only when the logger is a LogRouter; any other logger leaves the
        // console without a log feed.
        if (_logger is LogRouter router)
            state.Console.AttachLog(router);
        state.Console.QuitRequested += (_, _) => state.Running = false;
        state.Console.View.ReadClipboard = () => _window.ClipboardText;
        state.Console.View.WriteClipboard = text => _window.ClipboardText = text;
        state.Console.View.AttachWorld(_inspector);
        _lamps.RegisterCommands(state.Console.System);
        _timeOfDay.RegisterCommands(state.Console.System);
        _flashlight.RegisterCommands(state.Console.System);
        RegisterTitlePlayerCommands(state.Console.System);
        _hosted.Impacts.Register(state.Console.System, () => _inspectorEye, _logger);
        RegisterCameraCommands(state.Console.System);
        RegisterRendererSwitchCommand(state.Console.System);
        _contentLayers.Register(state.Console.System);
        _memory.Register(state.Console.System);
        // Start runs after every command is registered, so startup commands and presets can refer
        // to them.
        state.Console.Start(_fileSystem, _options.StartupCommands, !_options.Lockstep, _options.FirstRunPreset, _options.LockedPreset);
        _contentLayers.Report(_overrideScan);
        WarnAboutSettingsTheBackendIgnores();
        // Default binds fill only the keys the player has not bound.
        foreach ((string key, string command) in DefaultBinds.All)
        {
            // Default binds are applied after Start has loaded the user's binds, so a key the user
            // has already bound keeps its command.
            if (!state.Console.System.Binds.ContainsKey(key))
                state.Console.System.SetBind(key, command);
        }
        // The launch option can only turn VSync off. With the option on, the configured CVar value
        // is kept.
        if (!_options.VSync)
            FrameCVars.VSync.Value = false;
    }

    /// <summary>
    /// Applies a changed display-family variable now, then keeps applying it:
    /// the console (<c>set</c>/<c>toggle</c>), <c>host.cfg</c> persistence and
    /// the pause menu. Every CVar-backed display control routes through here.
    /// </summary>
    void BindDeviceVariables(FrameLoopState state)
    {
        // Each device setting follows the same pattern: apply the current value now, then
        // subscribe, so later changes are applied too.
        _device.SetTextureQuality(MaterialCVars.Anisotropy.Value);
        WhenChanged(MaterialCVars.Anisotropy, () => _device.SetTextureQuality(MaterialCVars.Anisotropy.Value));
        _device.SetPointMips(MaterialCVars.PointMips.Value);
        WhenChanged(MaterialCVars.PointMips, () => _device.SetPointMips(MaterialCVars.PointMips.Value));
        _device.VSyncEnabled = FrameCVars.VSync.Value;
        WhenChanged(FrameCVars.VSync, () => _device.VSyncEnabled = FrameCVars.VSync.Value);
        // Display settings are applied after the VSync and texture bindings are in place.
        ApplyDisplaySettings(); // Borderless/Windowed/Fullscreen + the chosen resolution, after the CVar re-point.
        WatchLanguage(); // Present localised copy live; the retail reread is a language switch.
        // Renewing the ambient storm (enable / style / speed / force) takes
        // effect immediately, not on the next loaded map.
        void WeatherChanged()
        {
            ApplyWeatherSettings();
        }

        WhenChanged(WeatherCVars.WeatherEnabled, WeatherChanged);
        WhenChanged(WeatherCVars.WeatherStyle, WeatherChanged);
        WhenChanged(WeatherCVars.WeatherSpeed, WeatherChanged);
        WhenChanged(WeatherCVars.WeatherForce, WeatherChanged);
        WhenChanged(WeatherCVars.Storm, WeatherChanged);
        WhenChanged(WeatherCVars.StormIntensity, WeatherChanged);
        _device.SetStageTiming(FrameCVars.PerformanceLog.Value);
        WhenChanged(FrameCVars.PerformanceLog, () => _device.SetStageTiming(FrameCVars.PerformanceLog.Value));
        // The flow host is created last; WireMainMenu assigns to it, so it must run after this
        // method.
        _flowHost = new HostFlowHost(_logger);
    }
    void CreateClocksAndLighting(FrameLoopState state)
    {
        _scheduler = new HostRenderScheduler(_device, _pacing);
        // Lockstep runs use a manual clock starting at 0 so frame timing is deterministic.
        // Otherwise the system clock is used.
        state.LockstepClock = _options.Lockstep ? new ManualTimeSource(0) : null;
        _timeSource = state.LockstepClock ?? (GarnoVik.Engine.Time.ITimeSource)new SystemTimeSource();
        // Both the GI bake cache and the lightmap cache use the same bundled and user "gi"
        // folders.
        GiBakeCache giCache = GiBakeCache.Create(
            bundleDirectory: Path.Combine(AppContext.BaseDirectory, "Assets", "gi"),
            userDirectory: Path.Combine(SettingsPaths.GetUserDirectory(), "cache", "gi"),
            logger: _logger);
        _sdfCache = DistanceFieldCache.Create(
            bundleDirectory: Path.Combine(AppContext.BaseDirectory, "Assets", "sdf"),
            userDirectory: Path.Combine(SettingsPaths.GetUserDirectory(), "cache", "sdf"),
            logger: _logger);
        _gi = new GlobalIllumination(_device, _logger, _work, _options.Lockstep, new GlobalIlluminationHost(this));
        LightmapBakeCache lightmapCache = LightmapBakeCache.Create(
            bundleDirectory: Path.Combine(AppContext.BaseDirectory, "Assets", "gi"),
            userDirectory: Path.Combine(SettingsPaths.GetUserDirectory(), "cache", "gi"),
            logger: _logger);
        // Baked lighting is given the same lockstep flag as global illumination.
        _baked = new BakedLighting(_device, _logger, _work, _options.Lockstep, giCache, lightmapCache);
        _missionState = new GameMissionState();
    }
    void ResetPlayerAndCaptures(FrameLoopState state)
    {
        state.ReportedWorld = false; // a fresh world earns one sighting line
        _hosted.Tick.ResetReports();
        // An explicit difficulty option takes priority. Otherwise the profile value is used,
        // defaulting to 1 and clamped to the range 0 to 2.
        _mission.ResetPlayerLife(_options.Difficulty is { } difficulty ? (int)difficulty : Math.Clamp(
            _configuration.Active?.Difficulty ?? 1,
            0,
            2));
        _flashlight.Reset(); // the torch belongs to the body the player just respawned
        _viewpoint?.Renew(); // the respawn puts the player back on their feet
        _hosted.Tick.ResetClimbs();
        state.TemporalFrame = 0;
        // Cutscene frame capture — replays every cutscene once the player is in
        // walk mode (env: GarnoVik_CUTSCENE_CAPTURE_DIR, _SCENE, _START_TICK,
        // _EVERY, _COUNT).
        state.CutsceneCaptureDirectory = Environment.GetEnvironmentVariable("GarnoVik_CUTSCENE_CAPTURE_DIR");
        // Setting the scene to 0 before TryParse is redundant, because a failed parse already
        // writes 0 to the out value.
        state.CutsceneCaptureScene = 0; // a wrong int parse keeps the default: the FIRST scene
        state.CaptureCutscene = state.CutsceneCaptureDirectory is not null;
        int.TryParse(Environment.GetEnvironmentVariable("GarnoVik_CUTSCENE_CAPTURE_SCENE"),
            out int captureScene);
        state.CutsceneCaptureScene = captureScene;
        // A start tick that fails to parse defaults to 90; negative values are clamped to 0. The
        // interval follows the same rule.
        state.CutsceneCaptureTick = int.TryParse(Environment.GetEnvironmentVariable("GarnoVik_CUTSCENE_CAPTURE_START_TICK"),
            out int captureStart) ? Math.Max(0, captureStart) : 90;
        state.CutsceneCaptureEvery = int.TryParse(Environment.GetEnvironmentVariable("GarnoVik_CUTSCENE_CAPTURE_EVERY"),
            out int captureStep) ? Math.Max(0, captureStep) : 90;
        state.CutsceneCaptureCount = 0;
        // The start tick is copied so capture can begin at the configured tick while
        // CutsceneCaptureTick moves forward.
        state.CutsceneCaptureStartTick = state.CutsceneCaptureTick;
        state.PreviousCapturedScene = null;
        // The capture count must be positive; zero, a negative number or unparsable text falls
        // back to 5.
        state.CutsceneCaptureLimit = int.TryParse(Environment.GetEnvironmentVariable("GarnoVik_CUTSCENE_CAPTURE_COUNT"),
            out int captureCount) && captureCount > 0 ? captureCount : 5;

        state.FlightStarted = false;
        state.FlightStartPos = default;
        state.FlightStartYaw = 0f;
        state.FlightStartPitch = 0f;
        state.FlightFrame = 0;
        _baked.Forget();     // per-mission prebake + probe grid; remount and rebake
        _gi.Forget();        // runtime bounce cache; the world's gone
        state.CardLightingDumped = false; // the probe grid was rebaked — dump it again
        state.ScreenGiDumped = false;     // a fresh world rightly earns a fresh flood sample
        state.ScreenGi = new ScreenGiHistory();
        // A fixed seed gives every mission the same sequence of shot checks.
        _mission.ShotRandom = new Random(20000101); // fresh mission, fresh shot-check stream
        // These world references are cleared so nothing from the previous level is drawn or
        // queried until the new one is installed.
        _scene = null;
        _world = null;
        _terrain = null;
        _sky = null;
        _shadowPass = null;
        state.FogPresets = FogPresets.Load( // `RenderScreenCardsC` fog presets (`HOST_FOGCOLOR`/`HOST_FOGEND`); absent file = no HOST_FOG* and nothing to say
            Path.Combine(AppContext.BaseDirectory, "Assets", "fog-presets.json"), _logger);
    }
    void LoadSharedRenderData(FrameLoopState state)
    {
        _materials = MaterialLibrary.Load(
            Path.Combine(AppContext.BaseDirectory, "Assets", "materials.json"), _logger);
        _lampManifest = LampManifest.Load(
            Path.Combine(AppContext.BaseDirectory, "Assets", "lamps.json"), _logger);
        _detailMaps = new MaterialDetailPack(
            _device, _work, _logger,
            cacheDirectory: Path.Combine(SettingsPaths.GetUserDirectory(), "cache", "detail"));
        // Detail maps are enabled and derived only when the MaterialDetail setting is above zero;
        // this is read once here, not re-applied on change.
        _detailMaps.DeriveMissing = MaterialCVars.MaterialDetail.Value > 0f; // Off ⇒ no derivation pass (a real asset still registers).
        _detailMaps.Enabled = _detailMaps.DeriveMissing;
        RebuildPreviewContext();
        BeginReadingSharedAnimations();
        WhenChanged(PostCVars.ColourLookupTable, RefreshColourLookupTableResource);
    }
    void ForgetLevel(FrameLoopState state)
    {
        _timeOfDay.Sun = null;  // restores the fixed-function sun (dappled only on a lit map)
        _camera = null;         // its rig belongs to the mission entity — re-acquire per mission
        _mission.ForgetPlayer(); // wait the new mission's spawn out again
        _heldWeapon = null;     // closes its own GPU session, if one opened
        _hud = null;            // HUD glyphs + message font are per-D3D-generation artwork
        _debugOverlay = null;   // dev-overlay glyph session likewise
        _marks = null;          // impact surfaces close with the device's session
        _tracers = null;        // and the beam streaks
        _effects.Forget();       // impact sparks + muzzle flashes + blood, and their models
        _cameraStatusLights = null; // the lit camera's glow bulb, per-mission
        _grenadeRenderer = null; // the projectile's bound VB/IB belongs to that device
        _missileRenderer = null;
        _loadedMissionForWeapon = null;
        _arms = null;           // the arms rig's device objects belong to it
        _soldiers = null;
        // Every mission-owned registry is set to null, so a half-loaded next mission cannot reach
        // the previous one's data.
        _mission.AdoptSoldiers((GarnoVik.Game.Ai.ISoldierBodies?)null);
        _mission.SoldiersInWalk = false;
        _mission.PlayerInWalk = false;
        _mission.Terrain = (TerrainData?)null;
        _mission.Ground = (IGroundHeightField?)null;
        _mission.Materials = (GameMaterialRegistry?)null;
        _mission.AmmoTypes = (AmmoTypeRegistry?)null;
        _mission.WeaponTypes = (WeaponTypeRegistry?)null;
        _mission.AlarmSpeakers = (AlarmSpeakerRegistry?)null;
        _mission.Destructibles = (DestructibleObjectRegistry?)null;
        _hosted.Audio.ForgetSirens();
        _playerMode = false;    // new mission: adopt `cnstWalk` again
        _mission.Solids = (ObjectCollisionIndex?)null; // new world: adopt its object map in walk mode
        state.ShowDebug = false;
    }
    void WireMainMenu(FrameLoopState state, GameMusicNatives musicNatives)
    {
        _flowHost.LoadMainMenu = () =>
        {
            // Cold launch coming up on the main menu loads the
            // menu's music FIRST (`MainMenu_Create -> FUN_0045a320` -> /bbbb).
            if (_loadedMission is null && _menuFlow.MenuMode)
                EnsureBackgroundMusic(musicNatives);
            // The vanilla menu loads the selected mission fresh; otherwise the selected level is
            // remounted.
            if (_options.VanillaMenu) LoadSelectedMission();
            // A remount is the mission entity switching back to its `Walking` context, so
            // `cnstWalk` takes over input again — exactly what
            // `FUN_0042a050`'s remount hook relies on when it resumes.
            else RemountSelectedLevel();
        };
    }
    void ResetFrontEndState(FrameLoopState state)
    {
        state.Shell = null;           // rebuilt against the rebound device in BuildFrontEnd
        _showcaseCamera = null;       // borrows the (now null) renderer above
        // The menu flight is authored from live GroundModel terrain
        // itself (`MissionPreviewLoader.cs`), so the library has no explicit
        // owner. See `MenuCameraLibrary.cs`.
        _menuCameras = MenuCameraLibrary.Empty;
        state.MissionWarmer = null;
        state.PreviewLoader = null;
        state.ShellTypography = null; // a device object like every other GPU session
        state.ShellHost = null;       // its CVar wiring is per-mission
        state.Saves = null;
        // Resets the menu flow to stage 1.
        _menuFlow.Reset(1);
        state.FirstFrameReported = false;
        state.EntryCamPending = false; // a re-rendered engine restarts the chain (the Create lost its focus too)
        // -1 means no entry time has been chosen yet.
        state.EntryTimeChosenAt = -1L;
        state.ShellHostForEntryCam = null;
        state.LastEntryMilliseconds = 0; // this leg's; the spectate leg keeps its own
        state.LastComputerMilliseconds = 0;
        state.MenuPacer = _platform.CreateFramePacer(); // its own clock — kept On through the restart like the console's
        state.LastPassRendered = false; // the world's device session closed; the transit plates build a fresh one
    }
    void BuildFrontEnd(FrameLoopState state)
    {
        // Bake-all runs build no front end, so Shell stays null after ResetFrontEndState.
        if (!_options.BakeAll)
        {
            _menuCameras = MenuCameraLibrary.Load(
                Path.Combine(AppContext.BaseDirectory, "Assets", "menu-cameras.json"), _logger);
            state.MissionWarmer = new MissionWarmer(_gamePath, _missions, _logger, _work);
            state.PreviewLoader = new MissionPreviewLoader(
                _gamePath, _missions, _mission.MagicObjects, _baked.ProbeCache,
                _menuCameras, _previewContext, _logger, _work);

            state.ShellTypography = UiFontLibrary.Typography(_device);
            UiTheme shellTheme = state.ShellTypography.CreateTheme();
            _shellBodyFont = state.ShellTypography.Body;
            _shellType = state.ShellTypography;

            state.Saves = new SaveSlotStore(SavesDirectory());
            state.ShellHost = new ShellHost(
                startCampaign: LoadMission,
                startFreeMission: conditions =>
                {
                    // A pick from Multiplayer/Bonus/Cheat is a FREE mission (conditions,
                    // stats-gated commando rewards) and completes on the ENDGAME screen
                    // (`FUN_00437378` -> skirmish `mode 4` -> `EndGameScreen`); nothing
                    // advances to a next campaign mission.
                    _missionFreeMode = true;
                    // Tutorial mode is taken from the condition flags; every free mission also
                    // turns on the narrow frame.
                    _missionTutorialMode = (conditions & MissionConditions.Tutorial) != 0;
                    // `SOLO`'s small-map rendering gate (`entity + 0x10c0`): a
                    // free-play mission might not ship the wide-screen (880x480)
                    // frame the CAMPAIGN screen does, so the CE draws its own on
                    // a 640x360 surface. Campaign keeps the native frame.
                    state.NarrowCampaignFrame = true;
                },
                cancelResume: () => state.ResumableSave = null,
                requestNewCampaign: () => _menuFlow.Stage = MenuStage.CampaignAnim,
                requestNationMap: () => _menuFlow.Stage = MenuStage.NationMapAnim,
                requestMapComputer: OpenMapComputer,
                requestTitle: RequestTitle,
                resume: missionId => ResumeCampaign(missionId, state.ResumableSave),
                permitSquadHandoff: () => _menuFlow.SquadHandoffPermitted = true,
                requestSpectate: () => _menuFlow.ShowcasePending = true,
                captureThumbnail: CaptureSaveThumbnail,
                optionUnavailable: SettingUnavailable,
                saves: () => state.Saves,
                profileNameFor: _configuration.Manager.ProfileNameFor,
                profileActivated: PlayerProfileActivated,
                displayResolutions: DisplayResolutions,
                mods: () => _contentLayers.AvailableMods,
                utilityChanged: RefreshMapComputerToolset,
                // The on-screen controls overlay. Live state lives on
                // GarnoVik.Presentation.Hud.Remastered.Touch.TouchControls; rebuild of the shell on change is not
                // required because TouchControls is drawn every frame by DrawTouchControls.
                touchOpacity: () => GarnoVik.Presentation.Hud.Remastered.Touch.TouchControls.GlobalOpacity,
                setTouchOpacity: opacity => { GarnoVik.Presentation.Hud.Remastered.Touch.TouchControls.GlobalOpacity = opacity; },
                touchSensitivity: () => GarnoVik.Presentation.Hud.Remastered.Touch.TouchControls.TouchSensitivity,
                setTouchSensitivity: sens => { GarnoVik.Presentation.Hud.Remastered.Touch.TouchControls.TouchSensitivity = sens; GarnoVik.Presentation.Hud.Remastered.Touch.TouchControls.SaveLayout(); },
                idleReturn: () => GarnoVik.Host.Configuration.BindEvaluationComposition.TargetIdleReturnTicks(
                    _configuration.Active, _configuration.Platform),
                setIdleReturn: value => _configuration.Commit(profile =>
                    GarnoVik.Host.Configuration.BindEvaluationComposition.SetTargetIdleReturnTicks(
                        profile, _configuration.Platform, value)));
            // The entry camera keeps its own reference to the shell host, separate from ShellHost,
            // so each can be cleared on its own.
            state.ShellHostForEntryCam = state.ShellHost;

            // Reference-resolution layout: anchors and the vanilla
            // gutter stay fixed while pages reflow their queues underneath.
            state.Shell = new Shell(BuildShellContext(state.ShellHost, shellTheme, state.Saves));
            // An unknown -shelltab value only produces a warning; the shell stays on its main
            // menu.
            if (_options.ShellTab is { Length: > 0 } shellTab && !state.Shell.OpenOn(shellTab))
                _logger.Warning("Menu", $"-shelltab '{shellTab}' is not a section; opening on the main menu.");
            // A direct mission start takes priority over both the vanilla menu and the menu-mode
            // idle screen.
            if (_options.StartMission > 0)
            {
                // A harness headless the campaign past puzzle/cutscene missions
                // by launching a target directly (`-mission N`): reset the
                // campaign, start mission N (single mission, same path demos
                // drive), and resume the pipeline.
                ResumeConditions();
                StartMissionWhenReadable(_options.StartMission);
            }
            else if (_options.VanillaMenu) _loop.Flow.Request(FlowEvent.StartRequested); // straight to the mission, v2.1 look
            else
            {
                // Bring the engine up on its idle screen — the demo playback
                // the retail game opens on after the logos — with the mission-
                // select menu up over it (`MenuMode`). Click the menu away to
                // WATCH; launching a mission clears the mode (see the menu
                // click wiring). The per-mission picture list loads in the
                // background; the shell takes over the moment it is ready.
                _menuFlow.MenuMode = true;
                // `theme.seg` is the campaign ROUTE's own picture (FUN_0043c740
                // loads it by the route's cursor), so idle spectating must
                // start on the campaign's picture, not a wide-map desert: the
                // campaign can never reach desert-map missions — the bus speeds
                // out of reach within a mission — so a non-campaign picture is
                // wrong content, not a cold one. A harness entering a target
                // straight (-entrycam M) shows that mission's picture instead —
                // it IS what will sit behind the resumed state.
                int firstPicture = _options.EntryCamMission > 0 ? _options.EntryCamMission : 1;
                // Without an entry-camera mission, the backdrop defaults to mission 1.
                _menuFlow.CurrentShowcaseMissionId = firstPicture; // the backdrop is that mission's
                // With no preview loader, the showcase is marked pending instead of requesting a
                // backdrop.
                if (state.PreviewLoader is { } previewLoader) RequestBackdrop(previewLoader, firstPicture);
                else _menuFlow.ShowcasePending = true; // no preview worker
                // The entryCam leg: don't hide the title behind the shell for a
                // few frames and drop the shot; hold on it until the
                // unattended settle pre-pass has warmed the map, then let
                // EnterGame run the capture (see the settle loop).
                if (_options.EntryCamMission > 0)
                {
                    state.Shell.OpenOn("campaign"); // campaign shows WIDE; title stays visible
                    state.EntryCamPending = true;
                }
            }
        }
    }
}
