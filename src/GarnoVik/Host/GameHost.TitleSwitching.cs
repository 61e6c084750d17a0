using System.Diagnostics;
using System.Numerics;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Configuration.Presets;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Math;
using GarnoVik.Core.Titles;
using GarnoVik.Engine.Configuration;
using GarnoVik.Engine.Flow;
using GarnoVik.Engine.IO;
using GarnoVik.Engine.Maps;
using GarnoVik.Engine.Models;
using GarnoVik.Engine.Resources;
using GarnoVik.Engine.Resources.Audio;
using GarnoVik.Engine.Titles;
using GarnoVik.Engine.Vfs;
using GarnoVik.Frontend;
using GarnoVik.Frontend.Saves;
using GarnoVik.Game;
using GarnoVik.Game.Actor;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Animation;
using GarnoVik.Game.AnimationGraph;
using GarnoVik.Game.Animation2D;
using GarnoVik.Game.Audio;
using GarnoVik.Game.Combat;
using GarnoVik.Game.Config;
using GarnoVik.Game.Contraption;
using GarnoVik.Game.Items;
using GarnoVik.Game.Objectives;
using GarnoVik.Game.Particles;
using GarnoVik.Game.Physics;
using GarnoVik.Game.Player;
using GarnoVik.Game.Skeleton;
using GarnoVik.Game.Storage;
using GarnoVik.Game.Vehicles;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.World;
using GarnoVik.Host.Audio;
using GarnoVik.Host.Content;
using GarnoVik.Host.Menu;
using GarnoVik.Host.Titles;
using GarnoVik.Input;
using GarnoVik.Platform;
using GarnoVik.Presentation;
using GarnoVik.Presentation.Cutscene;
using GarnoVik.Presentation.Debug;
using GarnoVik.Presentation.Lighting;
using GarnoVik.Presentation.Performance;
using GarnoVik.Presentation.Scene;
using GarnoVik.Rendering;
using GarnoVik.Scripting;
using GarnoVik.UI.Kit;
using GarnoVik.UI.Rhi;
using GarnoVik.UI.Screens;
using GarnoVik.UI.Shaders;
using GarnoVik.UI.Systems;
using GarnoVik.UI.Widgets;


namespace GarnoVik.Host;

/// <summary>
/// The composition root that wires an <see cref="IGraphicsDevice"/>, the Engine/Game/Presentation layers, and the operating
/// system window into a running game. <em>Only</em> this class, and the entry point that constructs it, touch
/// <see cref="Platform"/> or <see cref="Rendering"/> directly; every system below it depends only on the interfaces.
/// </summary>
public sealed partial class GameHost : IDisposable
{
    /// <summary>Shows the window once the first pass has drawn, so the user never watches an empty one load.</summary>
    private void ShowWindow(FrameLoopState state)
    {
        BeginWatchingFramePasses("Session");

        // The passes that ran while there was still nothing to draw into are cost to this machine, not to the picture -
        // and the watcher's first announcement is about the Session pass, which is exactly where they fall.
        state.PassStartedAt = Stopwatch.GetTimestamp();

        // The percentages the per-type timings below are shares of, and the split of the frame's cost between the picture
        // and the things round it. Re-created rather than reset, so the very first frame with any actor in it is never
        // folded into the averages, exactly as the passes above.
        state.FramePerformance = new FramePerformanceTracker();

        const string Render = "Render";
        _logger.Information(Render, FormattableString.Invariant(
            $"Camera effects: r_motion_blur {PostCVars.MotionBlur.Value:0.###}, r_hdr {FrameCVars.OffscreenScene.Value}, " +
            $"r_deferred {LightingCVars.Deferred.Value}, r_taa {ReconstructionCVars.TemporalFeedback.Value:0.###}, " +
            $"r_smooth {FrameCVars.SmoothPresentation.Value}, r_scale {ReconstructionCVars.RenderScale.Value:0.###}."));

        // Hooked before Show, so a close request during the first frames still stops the loop.
        _window.CloseRequested += (_, _) => state.Running = false;
        _window.Show();
        _logger.Information("Desktop", $"{_platform.Name} up on {_device.Capabilities.Renderer}; the window is on screen {SinceProcessStart():0} ms after the process started.");
    }

    /// <summary>
    /// The console tools that print and exit without rendering: the showcase point-placement dump, the global-illumination bake.
    /// </summary>
    private void RunOneShotTools(FrameLoopState state, MenuStringTable strings)
    {
        // An empty string here counts as no dump requested.
        if (_options.ShowcasePointDump is { Length: > 0 })
        {
            // A console tool: place the showcase points, print them, and exit.
            DumpShowcasePoints(_options.ShowcasePointDump, strings);
            // Only stops the loop; the bake below still runs in the same call when both tools are
            // asked for.
            state.Running = false;
        }

        if (_options.BakeAll)
        {
            // A console tool: bake global illumination for every mission, print what it produced, and exit. Closing the
            // window stops it early.
            IReadOnlyList<MissionDescriptor> missions = _missions.Missions;
            _logger.Information("Bake", $"Baking global illumination for {missions.Count} mission(s).");

            var attempted = 0;
            foreach (MissionDescriptor descriptor in missions)
            {
                // Checked before each mission, so a mission already started finishes before the
                // bake stops.
                if (_window.IsClosing)
                {
                    break;
                }

                // The counter counts missions started, so the final total leaves out any skipped
                // after the window closed.
                _logger.Information("Bake", $"[{++attempted}/{missions.Count}] mission {descriptor.Id} '{strings.Get(descriptor.Name)}'.");
                StartMission(descriptor.Id);
            }

            _logger.Information("Bake", $"Baked {attempted} mission(s). To ship them, copy the .giv files from " +
                                        $"{Path.Combine(SettingsPaths.GetUserDirectory(), "cache", "gi")} into apps/GarnoVik.Composition/Assets/gi.");
            state.Running = false;
        }
    }

    /// <summary>
    /// Validates the distance-field shader where the GPU can run it, allocates the shadow cascade storage, and primes the
    /// loop's clocks, capture mode and outcome for the first frame.
    /// </summary>
    private void PrimeLoop(FrameLoopState state)
    {
        // Only a device with compute support can build the distance-field pipeline.
        if (RayTracingCVars.DistanceFields.Value && _device.Capabilities.SupportsCompute)
        {
            // A pipeline the GPU refuses is reported once, at startup.
            GlobalDistanceField.ValidateShader(_device, _logger);
        }

        // Four cascades are allocated once here and reused every frame.
        state.CascadeStorage = new ShadowCascade[4];
        // All the clocks start from the same reading, so the first frame's elapsed times are
        // measured from here rather than from zero.
        state.LastCameraMilliseconds = _loop.TimeSource.Milliseconds;
        state.LastConsoleMilliseconds = _loop.TimeSource.Milliseconds;
        state.LastShellMilliseconds = _loop.TimeSource.Milliseconds;
        state.LastMenuCameraMilliseconds = _loop.TimeSource.Milliseconds;

        _baked.StartChaseClock(_loop.TimeSource.Milliseconds);

        // Lockstep mode is read once at startup; changing the option later does not affect a
        // running loop.
        state.CaptureMode = _options.Lockstep;

        state.LastOutcome = FrameOutcome.Running;
        state.TicksSinceStep = 0;
    }

    /// <summary>
    /// The folder the player's own save slots belong in. A folder still holding slots under the older name is moved there
    /// once; after it the old folder is simply absent.
    /// </summary>
    private string SavesDirectory()
    {
        var user = SettingsPaths.GetUserDirectory();
        var directory = Path.Combine(user, "saves");
        var legacy = Path.Combine(user, SettingsPaths.StateDirectoryName, "Saves");

        // The move happens only when the new folder does not exist yet, so an existing new folder
        // is never overwritten by the old one.
        if (!Directory.Exists(directory) && Directory.Exists(legacy))
        {
            try
            {
                Directory.Move(legacy, directory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Saves are the one thing a move is not entitled to lose, so a failure keeps reading them where they are.
                _logger.Warning("Saves", $"The save slots in '{legacy}' could not be moved to '{directory}': {ex.Message}");
                // Returning the old path keeps the saves readable this run; the move is tried
                // again on the next call.
                return legacy;
            }
        }

        return directory;
    }

    /// <summary>
    /// Starts building the play area's terrain height field in the background, over the shelter field's extent plus a margin.
    /// A mission with no terrain or no shelter, and a worker that cannot run concurrently, simply get no raster.
    /// </summary>
    private void StartTerrainRaster()
    {
        // Any earlier raster is cancelled and released first, so two builds never run at once and
        // an old mission's heights are never adopted.
        ReleaseTerrainRaster();

        TerrainData? terrain = _mission.Terrain;
        if (terrain is null || _shelterField.IsEmpty || !_work.IsConcurrent)
        {
            return;
        }

        ShelterHeightField shelter = _shelterField;
        // The margin widens the box on every side: a shelter field at origin (0, 0) with 100 cells
        // of 2 m and a margin of 50 gives x from -50 to 250.
        double Margin = TerrainRasterMargin;
        double minX = shelter.OriginX - Margin, minY = shelter.OriginY - Margin;
        double maxX = shelter.OriginX + shelter.Width * shelter.CellMetres + Margin;
        double maxY = shelter.OriginY + shelter.Depth * shelter.CellMetres + Margin;
        double lowZ = shelter.LowestZ, highZ = shelter.HighestZ;

        // The source is kept in a field so ReleaseTerrainRaster can cancel a build still in flight
        // when the mission changes.
        var cancel = new CancellationTokenSource();
        _terrainRasterCancel = cancel;
        _terrainRasterStarted = _loop.TimeSource.Milliseconds;

        _terrainRasterTask = _work.Run(
            () => TerrainHeightRaster.Build(_work, terrain, minX, minY, maxX, maxY, lowZ, highZ, 1d,
                cancel.Token),
            cancel.Token);
    }

    /// <summary>
    /// Adopts a finished terrain raster: creates its GPU height texture and hands it, with the roofs, to the lighting system
    /// that has not received it yet. An unfinished task, or one that did not succeed, is left alone.
    /// </summary>
    private void UpdateTerrainRaster()
    {
        if (_terrainRasterTask is { IsCompleted: true } task)
        {
            // Cleared whether the task succeeded, failed or was cancelled, so a finished task is
            // looked at only once.
            _terrainRasterTask = null;

            if (task.IsCompletedSuccessfully && !task.Result.IsEmpty)
            {
                ShelterHeightField raster = task.Result;
                Bgra32[] encoded = raster.Encode(out float scale);
                _terrainHeights = _device.CreateTexture(new TextureDescription(raster.Width, raster.Depth, 1,
                    TextureFilter.Linear, TextureAddressMode.ClampToEdge) { HoldsData = true }, encoded);
                _terrainRaster = raster;
                _terrainHeightScale = scale;
                // Resetting the recipient makes the check below hand the new texture to the
                // lighting system on this same frame.
                _terrainHeightsGivenTo = null;
                _logger.Information("Terrain", FormattableString.Invariant(
                    $"height raster {raster.Width}x{raster.Depth} at {raster.CellMetres:0.0} m, " +
                    $"z {raster.LowestZ:0.0}..{raster.HighestZ:0.0}, built in {_loop.TimeSource.Milliseconds - _terrainRasterStarted} ms"));
            }
        }

        // Checked every frame: a lighting system that has not yet received the current heights gets them, so one created
        // after the raster finished still receives it.
        if (_gi.CardLighting is { } terrainConsumer && terrainConsumer != _terrainHeightsGivenTo)
        {
            terrainConsumer.SetTerrainHeights(_terrainHeights, _terrainRaster, _terrainHeightScale);

            // The roofs go to the same system, alongside the terrain heights.
            terrainConsumer.SetRoofs(_shelterMap, _giRoofTransform);
            _terrainHeightsGivenTo = terrainConsumer;
        }
    }

    /// <summary>Cancels an in-flight raster and releases the one already adopted.</summary>
    private void ReleaseTerrainRaster()
    {
        // Cancelled before disposal so the worker sees the request; the task reference is then
        // dropped without waiting for it.
        _terrainRasterCancel?.Cancel();
        _terrainRasterCancel?.Dispose();
        _terrainRasterCancel = null;
        _terrainRasterTask = null;
        _terrainRaster = null;
        // The lighting system is cleared before the texture is destroyed, so it never keeps a
        // handle to a freed texture.
        _gi.CardLighting?.SetTerrainHeights(TextureHandle.None, null, 1f);

        // A mission change replaces the shelter map, so the roofs are reset along with the height texture they project into.
        _gi.CardLighting?.SetRoofs(TextureHandle.None, ShelterMapTransform.None);
        _terrainHeightsGivenTo = null;

        if (_terrainHeights.IsValid)
        {
            _device.DestroyTexture(_terrainHeights);
            _terrainHeights = TextureHandle.None;
        }
    }

    /// <summary>The engine game loop, for tests.</summary>
    internal GameLoop LoopForTesting => _loop;

    /// <summary>
    /// The mission as play has changed it: the doors that have opened, the items taken and the pickups gathered.
    /// </summary>
    internal MissionState MissionForTesting => _mission;

    /// <summary>The determinism and inspection contract over the per-third-person-body model proxies: their bones, transforms, op streams and buffer identities per body.</summary>
    internal ISoldierBodies SoldiersForTesting => _soldiers;

    /// <summary>The committed scene, for determinism tests.</summary>
    internal WorldScene SceneForTesting => _scene;

    /// <summary>The world this mission's frame was built from, for profiling tests that need the per-frame breakdown it was folded into.</summary>
    internal IWorldPresenter WorldForTesting => _world;

    /// <summary>Whether the map-computer overlay is on offer, for tests.</summary>
    internal bool MapComputerAvailableForTesting() => MapComputerAvailable();

    // The loaded game and everything rendered from it - the title runtime, its resources, presentation, and the
    // mission's own content. Changed together and only at a state boundary, by SwitchTitleIfDue.
    #region Session

    /// <summary>The game the loaded session belongs to.</summary>
    public GameTitle ActiveTitle => _titleRuntime.Title;

    /// <summary>
    /// Asks for the game to run next.
    /// </summary>
    public bool RequestTitle(string titleId)
    {
        // A blank id is rejected without a warning, unlike an id matching no title.
        if (string.IsNullOrWhiteSpace(titleId))
        {
            return false;
        }

        foreach (GameTitle title in _titles.Titles)
        {
            // Matched ignoring case and surrounding spaces, so " IGI2 " and "igi2" name the same
            // title.
            if (!string.Equals(title.Id, titleId.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Asking for the running game does nothing and reports no switch.
            if (title == ActiveTitle)
            {
                return false;
            }

            if (!_titles.TryResolve(title, out TitleBinding binding) || !binding.IsInstalled)
            {
                _logger.Warning(TitleLogCategory, $"{title.DisplayName} is not installed where this build looks for it, so it cannot be run.");
                return false;
            }

            // Only recorded here; SwitchTitleIfDue carries out the switch at a state boundary, and
            // a later request before then replaces this one.
            _pendingTitle = title;
            return true;
        }

        _logger.Warning(TitleLogCategory, $"'{titleId}' is not a game this build runs.");
        return false;
    }

    /// <summary>
    /// Asks for the game after the current one in the catalogue, skipping any that is not installed; nothing is asked for
    /// when no other game is installed.
    /// </summary>
    private void RequestNextInstalledTitle()
    {
        IReadOnlyList<GameTitle> titles = _titles.Titles;
        var active = 0;

        for (var i = 0; i < titles.Count; i++)
        {
            if (titles[i] == ActiveTitle)
            {
                active = i;
                break;
            }
        }

        // The loop runs titles.Count steps, so the last candidate is the active title again; when
        // no other title is installed, nothing is requested.
        for (var step = 1; step <= titles.Count; step++)
        {
            // Visits every other title once in catalogue order, wrapping round: with four titles
            // and the active one at index 2, the candidates are 3, 0, 1 and finally 2 itself,
            // which the candidate check skips. If the active title is not in the list, the search
            // starts after index 0.
            GameTitle candidate = titles[(active + step) % titles.Count];

            if (candidate != ActiveTitle && _titles.TryResolve(candidate, out TitleBinding binding) && binding.IsInstalled)
            {
                RequestTitle(candidate.Id);
                return;
            }
        }
    }

    /// <summary>
    /// Re-reads the gameplay, menu and console bindings from the loaded game's runtime.
    /// </summary>
    private void RestoreTitleInputBindings()
    {
        // A session binds its own controls, so the captures are re-read from the session being loaded now. The captures are
        // only the baseline a clear returns to; a session's remappings live in its own bindings.
        _gameplayController.Bindings = _titleRuntime.InputBindings;
        _gameplayController.Axes.TransferDefaultsFrom(_gameInputAxes);
        // A UI controller exists only once the menu has created one; it is rebuilt on the new
        // bindings but keeps its own axes and screen.
        _uiController = _uiController is null
            ? null
            : new InputController(_titleRuntime.InputBindings, _uiController.Axes, _input, _uiController.Screen);
        // The menu falls back to the gameplay axes when no UI controller exists yet.
        _menuNavigation = PlatformMenuNavigation.FromBindings(_titleRuntime.InputBindings, _uiController?.Axes ?? _gameInputAxes);

        const string T = "Title";
        Input.IInputDevice keyboard = _input.Keyboard;
        var b = _titleRuntime.InputBindings;
        // The console is rebuilt so its action names match the key bindings of the game now
        // loaded.
        _console = new Console.DeveloperConsole(_consoleBuffer,
            key => keyboard.IsKeyPressed(key),
            key => keyboard.IsKeyDown(key), new Console.ConsoleActionReferences(b.BindingNameFor(T, "quickload"),
                b.BindingNameFor(T, "quicksave"), b.BindingNameFor(T, "bump_mode"), b.BindingNameFor(T, "start_mission"),
                b.BindingNameFor(T, "ai_grenade"), b.BindingNameFor(GameHost.FreeLookAction.Context, GameHost.FreeLookAction.Name)));
    }

    private bool SwitchTitleIfDue()
    {
        GameTitle? requested = _pendingTitle;

        if (requested is null)
        {
            return false;
        }

        // Cleared before the resolve check, so a request that fails to resolve is dropped rather
        // than retried every frame.
        _pendingTitle = null;

        // Resolve before anything is torn down: a requested title with nothing behind it leaves the running one exactly as it
        // was, rather than leaving nothing.
        if (!_titles.TryResolve(requested, out TitleBinding binding))
        {
            _logger.Warning(TitleLogCategory, $"'{requested.Id}' resolved to nothing between the request and the switch.");
            return false;
        }

        var switchTimer = Stopwatch.StartNew();
        _logger.Information(TitleLogCategory, $"Switching to {requested.DisplayName}.");

        // The mission being played goes before anything it borrows, then the presentation it was built on, and only then the
        // runtime - so nothing here is read from a host no longer running a game.
        ReleasePlayedMission();
        ReleaseTitleScopedPresentation();

        // Everything from here reads the new binding, so no step below may run before the releases
        // above.
        _titleRuntime = binding.Runtime;
        _presentation = binding.Presentation;

        // The overlay and the views are rebuilt for the new game, so none is left pointing at a dead world.
        _hudOverlay = null;
        _firstPerson = null;
        _worldView = null;
        _viewpoint = null;
        _worldBuilder = binding.WorldBuilder;
        _gameplay = binding.Gameplay;
        RestoreTitleInputBindings();
        _missionCatalogue = binding.Missions;
        _gamePath = binding.DataRoot;

        // Re-keyed to the new game before anything it starts builds content.
        ForgetSharedAnimations();

        // The data tree comes first: the mods below are mounted over it, and the mission the player came to is loaded from the
        // resulting tree - never from one whose root still belongs to the game that was running a moment ago.
        _fileSystem.RegisterDevice(new LocalFileDevice(_gamePath, "LOCAL"));
        // The layout's config file is read from the new game root; when it is missing the defaults
        // are used.
        FileSystemConfig.LoadOrDefault(Path.Combine(_gamePath, "filesys.cfg"), _titleRuntime.Layout).ApplyTo(_fileSystem);
        // Resources go before the session, because the session's scan and tables read through the
        // registry and overrides built here.
        LoadTitleResources();
        _contentLayers.Report(_overrideScan);
        LoadTitleSession();
        ResetSoundsForTitle();
        // LoadTitleSession already rebuilds the preview context; this second rebuild picks up
        // anything the sound reset or the override report changed.
        RebuildPreviewContext();

        _logger.Information(TitleLogCategory, $"{requested.DisplayName} is up in {switchTimer.Elapsed.TotalMilliseconds:F0} " +
                                  $"ms: {_missions.Count} mission(s).");
        return true;
    }

    /// <summary>
    /// Reads the loaded game's resources from the game root, with the content a mod supplies over them.
    /// </summary>
    private void LoadTitleResources()
    {
        // Nothing archived for the previous game is playable by the next, so its archives leave with it - the same moment the
        // loader and its caches are released.
        _sessionArchives.Clear();
        _resourceFileSystem = _fileSystem;
        _resources = new ResourceRegistry(_resourceFileSystem, _logger);
        _overrides = new ResourceOverrides(
            ContentLayers.Resolve(_titleRuntime.Title.Id, (_fileSystem.TryGetDevice("LOCAL", out IFileDevice? device) ? device as LocalFileDevice : null)?.RootDirectory, _options, _logger, _titleRuntime.ContentFolders),
            _logger)
        {
            // Overrides are built whether applied or not, so switching them on later needs no
            // rescan of content.
            Bypassed = !_overridesApplied,
        };
        _resources.Overrides = _overrides;
        _overrideScan = _overrides.Rescan();
        _textResources = _resources;
        _menuStrings = new MenuStringTable(_resources, "english");
        MountLanguage();
    }

    /// <summary>
    /// Starts the loaded game's session: a new game loop, the mission catalogue the menu offers, the session's services and
    /// mod post-passes, and the mission scan.
    /// </summary>
    private void LoadTitleSession()
    {
        // The old loop is kept only long enough to carry its clock schedule across, so timers
        // already scheduled survive the switch.
        GameLoop? previous = _loop;
        _loop = new GameLoop(_timeSource, _flowHost, scheduler: _scheduler, logger: _logger,
            structuralTaskTypes: _titleRuntime.Layout.StructuralTaskTypes);

        if (previous is not null)
        {
            _loop.Clock.AdoptScheduleFrom(previous.Clock);
        }

        // The active side campaign takes the campaign's place while the player is in one, with that campaign's own length and missions.
        IMissionCatalogue<MissionDescriptor> titleMissions = _missionCatalogue(_logger);
        // With no side campaigns the plain catalogue is offered, and ShellMissions then lists no
        // side-campaign entries.
        _sideCampaigns = _titleRuntime.Campaigns.Count > 0
            ? new SideCampaignMissionCatalogue(titleMissions, _titleRuntime.Campaigns)
            : null;

        IMissionCatalogue<MissionDescriptor> offered = _sideCampaigns ?? titleMissions;
        // The campaign limit wraps whichever catalogue is offered, so a side campaign is limited
        // as well.
        CampaignLimitedMissionCatalogue? limited = _options.CampaignMissionLimit is { } limit
            ? new CampaignLimitedMissionCatalogue(offered, limit)
            : null;
        _missions = limited ?? offered;
        _missions.Register(_loop.Natives);
        _missionState.Register(_loop.Natives);

        if (_audioOut.Music is not null)
        {
            new GameMusicNatives(_audioOut.Music).Register(_loop.Natives);
        }

        var session = new ServiceCatalog();
        session.Provide<ITitleDataLocator>(new InstalledTitles(_titles));
        session.Provide<ITitleAudioMixer>(new GuestAudioMixer(_audioOut, _logger));

        session.Provide(new PlayedMods(_titleRuntime.Mods));
        _title = TitleSession.Start(_titleRuntime.Modules, _loop, _fileSystem, _resources, _logger, requested: false, session);
        LoadModPostPasses();
        _mission.AdoptTitleServices(_title.Services);

        try
        {
            _missions.Scan(_fileSystem, _resources, _loop.Natives);

            // The session's own tables go behind its scan's startup run, reading anything that scan declared.
            _title.LoadTables(_loop, _fileSystem, _resources, _logger);
            // Set only after the scan and tables succeed; a failed scan leaves the menu's previous
            // list in place.
            _menuMissions = _missions;

            if (limited is not null)
            {
                _logger.Information("Mission", $"This build offers the first {limited.Limit} mission(s) of the campaign; {limited.Count} are available.");

                foreach (PlayerProfile profile in _configuration.Profiles)
                {
                    // Each profile's active mission is pulled back inside the offered range, so a
                    // profile saved with a later mission does not point past the limit.
                    profile.ActiveMission = limited.ClampToOffered(profile.ActiveMission);
                }
            }
        }
        catch (EngineFatalException ex)
        {
            _logger.Warning("Mission", $"The mission scan failed, so no missions are selectable: {ex.Message}");
        }

        RebuildPreviewContext();
    }

    /// <summary>
    /// Refreshes what the system-map preview loads missions with after a title switch: the preview serves the
    /// <i>active</i> game's missions and archives, from its own copy of the session's archives.
    /// </summary>
    private void RebuildPreviewContext()
    {
        _previewContext = new MissionPreviewContext(_timeSource, _flowHost, _scheduler, _missionState, _detailMaps,
            new Dictionary<string, byte[]>(_sessionArchives), _overrides, _lampManifest, _sdfCache, _title.Services,
            _titleRuntime.Modules, _titleRuntime.Layout.StructuralTaskTypes, _titleRuntime.Formats, _worldBuilder,
            _device.Capabilities.SupportsCompute, _titleRuntime.Title.Id,
            _device.Capabilities.SupportsBlockCompression);
    }

    /// <summary>
    /// The menu's list of the <i>active</i> title's missions, followed by those of its side campaigns while one is active.
    /// </summary>
    private List<MissionInfo> ShellMissions()
    {
        var missions = new List<MissionInfo>();
        var number = 1;

        // The campaign's own order, not the catalogue's.
        foreach (MissionDescriptor descriptor in _missions.InProgressionOrder())
        {
            missions.Add(ShellMission(descriptor, number++, campaign: null));
        }

        // Side campaigns are listed only while the side-campaign catalogue is the one offered; a
        // campaign limit wraps it, so the reference check fails and they are left out.
        if (_sideCampaigns is { } side && ReferenceEquals(_missions, side))
        {
            foreach (TitleCampaign campaign in side.Campaigns)
            {
                // Numbering restarts at 1 for each side campaign, while the main campaign's
                // missions run on from 1 in progression order.
                number = 1;

                foreach (MissionDescriptor descriptor in side.InSideCampaignOrder(campaign))
                {
                    missions.Add(ShellMission(descriptor, number++, campaign.Name));
                }
            }
        }

        _shellMissions = missions;
        return missions;
    }

    private MissionInfo ShellMission(MissionDescriptor descriptor, int number, string? campaign) => new(
        descriptor.Id, number, _menuStrings?.Get(descriptor.Name) ?? descriptor.Name,
        _menuStrings?.Get(descriptor.Description) ?? descriptor.Description, descriptor.BriefingSprite, campaign);

    /// <summary>The shell's view of the host: progress, missions, launches, and quit.</summary>
    private ShellContext BuildShellContext(IShellHost host, UiTheme theme, SaveSlotStore saves) => new(theme, host,
        new ScreenStack { Sounds = new ShellSounds(this) }, TitleCatalogue(), ActiveTitle.Id,
        ShellMissions(), CVarRegistry.Default,
        GraphicsPresetRegistry.Default, _configuration, saves);
    /// <summary>Releases the loaded game's own presentation: its terrain renderer and water model are one-shot (their content was built once), and the retail weather reads the running mission.</summary>
    private void ReleaseTitleScopedPresentation()
    {
        _forest?.Dispose();
        _forest = null;
        _water?.Dispose();
        _water = null;
        _retailWeather?.Dispose();
        _retailWeather = null;
        _shadowPass = null;
        _showcaseCamera = null;
    }
    #endregion
}
