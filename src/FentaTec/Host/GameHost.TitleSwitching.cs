using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Titles;
using FentaTec.Engine.Configuration;
using FentaTec.Engine.Events;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Titles;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Ai;
using FentaTec.Game.Config;
using FentaTec.Game.Hosting;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Host.Content;
using FentaTec.Host.DevTools;
using FentaTec.Host.Editor;
using FentaTec.Host.Menu;
using FentaTec.Host.Multiplayer;
using FentaTec.Host.Titles;
using FentaTec.Input;
using FentaTec.Presentation;
using FentaTec.Presentation.Lighting;
using FentaTec.Rendering;

namespace FentaTec.Host;

public sealed partial class GameHost : IDisposable
{
    private void RunOneShotTools(FrameLoopState state, MenuStringTable strings)
    {
        if (!string.IsNullOrEmpty(_options.ShowcasePointDump))
        {
            DumpShowcasePoints(_options.ShowcasePointDump, strings);
            // Both tools stop the loop after they run. When both are requested, the dump runs
            // before the bake.
            state.Running = false;
        }

        if (_options.BakeAll)
        {
            IReadOnlyList<MissionDescriptor> missions = _missions.Missions;
            _logger.Information("Bake", $"Baking global illumination for {missions.Count} mission(s).");
            int baked = 0;
            foreach (MissionDescriptor mission in missions)
            {
                if (_window.IsClosing)
                {
                    break;
                }

                // The counter is advanced before logging, so it both numbers the missions 1-based
                // and counts those started. A window closing midway leaves it at the number
                // actually baked.
                _logger.Information("Bake", $"[{++baked}/{missions.Count}] mission {mission.Id} '{strings.Get(mission.Name)}'.");
                StartMission(mission.Id);
            }

            _logger.Information(
                "Bake",
                $"Baked {baked} mission(s). To ship them, copy the .giv files from {Path.Combine(SettingsPaths.GetUserDirectory(), "cache", "gi")} into " +
                "apps/FentaTec.Composition/Assets/gi.");
            state.Running = false;
        }
    }

    /// <summary>The loop's starting state, primed before the first frame.</summary>
    private void PrimeLoop(FrameLoopState state)
    {
        if (RayTracingCVars.DistanceFields.Value && _device.Capabilities.SupportsCompute)
        {
            GlobalDistanceField.ValidateShader(_device, _logger);
        }

        // Four cascades are allocated once here, before the first frame, so the frame loop reuses
        // them.
        state.CascadeStorage = new ShadowCascade[4];
        // Every "last" timestamp starts at the same instant, so the first frame measures no stale
        // interval.
        state.LastCameraMilliseconds = _loop.TimeSource.Milliseconds;
        state.LastConsoleMilliseconds = _loop.TimeSource.Milliseconds;
        state.LastShellMilliseconds = _loop.TimeSource.Milliseconds;
        state.LastMenuCameraMilliseconds = _loop.TimeSource.Milliseconds;
        _baked.StartChaseClock(_loop.TimeSource.Milliseconds);
        state.CaptureMode = _options.Lockstep;

        state.LastOutcome = FrameOutcome.Idle;
        state.TicksSinceStep = 0;
    }

    /// <summary>Where the save slots live; a folder left under the old name is moved there first.</summary>
    private string SavesDirectory()
    {
        string userData = SettingsPaths.GetUserDirectory();
        string folder = Path.Combine(userData, "saves");
        string oldFolder = Path.Combine(userData, "state.Saves");
        if (!Directory.Exists(folder) && Directory.Exists(oldFolder))
        {
            try
            {
                // The move happens only when the new folder is missing, so existing saves under
                // the new name are never overwritten.
                Directory.Move(oldFolder, folder);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.Warning("Saves", $"The save slots in '{oldFolder}' could not be moved to '{folder}': {exception.Message}");
                // When the move fails, saves stay readable from the old folder, and the move is
                // tried again on the next call.
                return oldFolder;
            }
        }

        return folder;
    }

    /// <summary>
    /// The team panel of a running match: its key toggles it, Escape closes it, and a
    /// number key or a click on one of its cards picks a team.
    /// </summary>
    private void UpdateTeamMenu()
    {
        MatchHud? hud = TickObserver is ISessionScoreboard && !_menuFlow.MenuMode ? CurrentMatchHud() : null;
        bool keyDown = hud != null
            && BindKeyNames.TryParse(TeamMenuCVars.Key.Value, out KeyCode key)
            && _window.Input.Keyboard.IsDown(key);
        // A toggle fires only on the frame the key goes down, so holding the key does not flip the
        // panel every frame.
        bool toggle = keyDown && !_teamKeyWasDown;
        _teamKeyWasDown = keyDown;
        // With no team data, a result in, or an aborted match, the panel is closed. The key edge
        // above is still recorded, so a press held through this state does not toggle once the
        // panel becomes possible again.
        if (hud?.Teams == null || hud.Result != null || hud.Phase == MatchPhase.Final)
        {
            CloseTeamMenu();

            return;
        }

        (object Owner, string Mode) shown = (TickObserver!, hud.Mode);
        if (!_teamMenuUp)
        {
            // Opened on the key, or unasked when the match or its mode has changed.
            bool fresh = !Equals(_teamMenuShownFor, shown);
            // The observer paired with the mode is remembered, so a mode change or a new session
            // reopens the panel once without the key. After that, only the key reopens it.
            if (toggle || fresh)
            {
                _teamMenuShownFor = shown;
                CloseBuyMenu();
                _teamMenuUp = true;
                _window.CursorLocked = false;
                _window.Input.Captured = true;
            }

            return;
        }

        if (toggle || _window.Input.Keyboard.WasPressed(KeyCode.Escape))
        {
            CloseTeamMenu();

            return;
        }

        int? team = null;

        // When several number keys land in one frame, the highest index wins because later picks
        // overwrite earlier ones.
        for (int pick = 0; pick < TeamNumberKeys.Length; pick++)
        {
            if (_window.Input.Keyboard.WasPressed(TeamNumberKeys[pick]))
            {
                team = pick;
            }
        }

        // And a click on one of the panel's cards.
        if (team == null && _window.Input.Mouse.WasPressed(MouseButton.Left)
            && _remasteredHud is { } panel)
        {
            float x = _window.Input.Mouse.X;
            float y = _window.Input.Mouse.Y;
            // Overlapping cards resolve to the last one listed. The press is taken on every hit,
            // not just the final one.
            foreach ((int index, float left, float top, float width, float height) in panel.TeamMenuCards)
            {
                if (x >= left && x <= left + width && y >= top && y <= top + height)
                {
                    team = index;

                    // Taken, so whatever reads the mouse next does not see the press.
                    _window.Input.Mouse.TakePress(MouseButton.Left);
                }
            }
        }

        if (team != null && TickObserver is ISessionTalk host)
        {
            // Closed only on a choice the match takes; a full team leaves the panel up.
            int value = team.GetValueOrDefault();
            // Team 2 is sent without checking capacity; 0 asks whether team 0 is open and 1
            // whether team 1 is. A full team leaves the choice unmade, so the panel stays up.
            if (value == 2 || hud.Teams.Open(value == 0 ? 0 : 1))
            {
                host.Say("/team " + TeamPick.Choices[value], false);
                CloseTeamMenu();
                _window.Input.Captured = true;

                return;
            }
        }

        // While the panel stays up, the cursor is freed and input captured again each frame, in
        // case something else relocked it.
        _window.CursorLocked = false;
        _window.Input.Captured = true;
    }

    private void CloseTeamMenu()
    {
        if (_teamMenuUp)
        {
            _teamMenuUp = false;
            _window.CursorLocked = true;
        }
    }

    /// <summary>The key as the HUD names it, M when none is bound.</summary>
    private static string TeamKeyName()
    {
        string key = TeamMenuCVars.Key.Value;

        return string.IsNullOrEmpty(key) ? "M" : key;
    }

    /// <summary>
    /// Starts building the terrain's height raster on a worker, over the shelter field's
    /// extent plus a margin.
    /// </summary>
    private void StartTerrainRaster()
    {
        // Releasing first cancels any build still running and frees the old texture, so a restart
        // never leaves two rasters alive.
        ReleaseTerrainRaster();
        TerrainData? terrain = _mission.Terrain;
        // A build is started only when a worker pool runs concurrently. Otherwise, and with no
        // terrain or an empty shelter field, no raster is built and the previous one stays
        // released.
        if (terrain == null || _shelterField.IsEmpty || !_work.IsConcurrent)
        {
            return;
        }

        ShelterHeightField surface = _shelterField;
        // The bounds are copied into locals before the worker starts, so the build reads a fixed
        // extent even if _shelterField is replaced meanwhile. For a field at origin 100 with 50
        // cells of 2 m and a margin of 10, x spans 90..210.
        double minX = surface.OriginX - TerrainRasterMargin;
        double minY = surface.OriginY - TerrainRasterMargin;
        double maxX = surface.OriginX + surface.Width * surface.CellMetres + TerrainRasterMargin;
        double maxY = surface.OriginY + surface.Depth * surface.CellMetres + TerrainRasterMargin;
        double lowZ = surface.LowestZ;
        double highZ = surface.HighestZ;

        // The source is kept in a field so ReleaseTerrainRaster can cancel a build that has not
        // finished.
        var cancel = new CancellationTokenSource();
        _terrainRasterCancel = cancel;
        _terrainRasterStarted = _loop.TimeSource.Milliseconds;
        _terrainRasterTask = _work.Run(() =>
            TerrainHeightRaster.Build(_work, terrain, minX, minY, maxX, maxY, lowZ, highZ, 1d, cancel.Token), cancel.Token);
    }

    /// <summary>Lands the raster's texture the frame after it is built -- the GPU copy is main-thread work.</summary>
    private void UpdateTerrainRaster()
    {
        Task<ShelterHeightField>? raster = _terrainRasterTask;
        // A faulted, cancelled or empty build is dropped without a texture. The task field is
        // still cleared, so it is inspected only once.
        if (raster != null && raster.IsCompleted)
        {
            _terrainRasterTask = null;
            if (raster.IsCompletedSuccessfully && !raster.Result.IsEmpty)
            {
                ShelterHeightField built = raster.Result;
                Bgra32[] texels = built.Encode(out float scale);
                _terrainHeights = _device.CreateTexture(new TextureDescription(built.Width, built.Depth)
                    { HoldsData = true }, texels);
                _terrainRaster = built;
                _terrainHeightScale = scale;
                // Clearing the recipient makes the block below hand the new texture to the current
                // lighting path within the same call.
                _terrainHeightsGivenTo = null;
                _logger.Information(
                    "Terrain",
                    string.Create(
                        CultureInfo.InvariantCulture,
                        $"height raster {built.Width}x{built.Depth} at {built.CellMetres:0.0} m, z {built.LowestZ:0.0}..{built.HighestZ:0.0}, built in {_loop.TimeSource.Milliseconds - _terrainRasterStarted} ms"));
            }
        }

        // Handed to whichever lighting path is current, and re-handed when it changes.
        if (_gi.CardLighting is { } lighting && !ReferenceEquals(lighting, _terrainHeightsGivenTo))
        {
            lighting.SetTerrainHeights(_terrainHeights, _terrainRaster, _terrainHeightScale);
            lighting.SetRoofs(_shelterMap, _giRoofTransform);
            _terrainHeightsGivenTo = lighting;
        }
    }

    /// <summary>Lets the raster go, cancelling a build still on the worker.</summary>
    private void ReleaseTerrainRaster()
    {
        _terrainRasterCancel?.Cancel();
        _terrainRasterCancel?.Dispose();
        _terrainRasterCancel = null;
        // The task is dropped without waiting for it. Once cancelled, its result is never read
        // because UpdateTerrainRaster sees a null task.
        _terrainRasterTask = null;
        _terrainRaster = null;
        // The lighting path is unhooked before the texture is destroyed, so it is never left
        // holding a handle that has been freed.
        _gi.CardLighting?.SetTerrainHeights(TextureHandle.None, null, 1f);
        _gi.CardLighting?.SetRoofs(TextureHandle.None, ShelterMapTransform.None);
        _terrainHeightsGivenTo = null;
        if (_terrainHeights.IsValid)
        {
            _device.DestroyTexture(_terrainHeights);
            _terrainHeights = TextureHandle.None;
        }
    }

    // ---- introspection, for the host's tests ------
    internal GameLoop LoopForTesting => _loop;
    internal MissionState MissionForTesting => _mission;
    internal ITitleSaveGames SaveGamesForTesting => MissionSaveGames;

    internal ISoldierBodies SoldiersForTesting => _soldiers;
    internal WorldScene SceneForTesting => _scene;
    internal IWorldPresenter WorldForTesting => _world;
    internal IHostedMission HostedForTesting => _hosted;
    internal GameEvents? EventsForTesting => _title?.Services.TryGet<GameEvents>(out GameEvents? events) == true ? events : null;

    /// <summary>Whether the map computer is available, for the tests.</summary>
    internal bool MapComputerAvailableForTesting() => MapComputerAvailable();

    /// <summary>The game this run is playing.</summary>
    public GameTitle ActiveTitle => _titleRuntime.Title;

    /// <summary>
    /// Asks to play one of the games this build runs, changing to it between two frames.
    /// </summary>
    /// <param name="titleId">The title's id, matched case-insensitively.</param>
    /// <returns><see langword="true"/> when the switch was queued; a game already being played is not.</returns>
    public bool RequestTitle(string titleId)
    {
        if (string.IsNullOrWhiteSpace(titleId))
        {
            return false;
        }

        foreach (GameTitle title in _titles.Titles)
        {
            // Both the request and the ids are compared after trimming and without regard to case,
            // so " Igi2 " matches "igi2".
            if (!string.Equals(title.Id, titleId.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Asking for the game already running is refused silently, without a warning.
            if (title == ActiveTitle)
            {
                return false;
            }

            // Refused while its data is not installed where the build looks for it.
            if (!_titles.TryResolve(title, out TitleBinding? binding) || !binding.IsInstalled)
            {
                _logger.Warning(TitleLogCategory, $"{title.DisplayName} is not installed where this build looks for it, so it cannot be run.");

                return false;
            }

            _pendingTitle = title;

            return true;
        }

        _logger.Warning(TitleLogCategory, $"'{titleId}' is not a game this build runs.");

        return false;
    }

    /// <summary>
    /// Switches to the next installed game along from the one being played.  With nowhere
    /// to go, nothing happens.
    /// </summary>
    private void RequestNextInstalledTitle()
    {
        IReadOnlyList<GameTitle> titles = _titles.Titles;
        // When the active title is not in the list, the walk starts from index 0. An empty list
        // skips both loops and nothing happens.
        int current = 0;
        for (int i = 0; i < titles.Count; i++)
        {
            if (titles[i] == ActiveTitle)
            {
                current = i;

                break;
            }
        }

        for (int step = 1; step <= titles.Count; step++)
        {
            // The walk starts one past the current title and wraps, so the last title steps to the
            // first. After Count steps it returns to the current title, which the ActiveTitle
            // check skips. With three titles and the second active, the order tried is 2, 0, 1.
            GameTitle candidate = titles[(current + step) % titles.Count];
            if (candidate != ActiveTitle && _titles.TryResolve(candidate, out TitleBinding? binding) && binding.IsInstalled)
            {
                RequestTitle(candidate.Id);

                return;
            }
        }
    }

    /// <summary>
    /// Performs a queued title switch, if there is one, and reports whether it did.
    /// </summary>
    private bool SwitchTitleIfDue()
    {
        GameTitle? request = _pendingTitle;
        if (request == null)
        {
            return false;
        }

        // The request is cleared before resolving, so a failed switch is not retried every frame.
        _pendingTitle = null;
        if (!_titles.TryResolve(request, out TitleBinding? binding))
        {
            _logger.Warning(TitleLogCategory, $"'{request.Id}' resolved to nothing between the request and the switch.");

            return false;
        }

        Stopwatch timing = Stopwatch.StartNew();
        _logger.Information(TitleLogCategory, $"Switching to {request.DisplayName}.");

        // Everything the previous title owns goes first.
        ReleasePlayedMission();
        ReleaseTitleScopedPresentation();
        _titleRuntime = binding.Runtime;
        _presentation = binding.Presentation;

        // The overlay belongs to the title that was being played, so it is recreated.
        _hudOverlay = null;

        _firstPerson = null;

        (_worldView as IDisposable)?.Dispose();
        _worldView = null;
        _viewpoint = null;

        _worldBuilder = binding.WorldBuilder;
        BindMission(_titles, binding);
        RestoreTitleInputBindings();
        _missionCatalogue = binding.Missions;
        _gamePath = binding.DataRoot;
        _hosted.Prefetch();

        // The data folder is registered as LOCAL before filesys.cfg is applied and resources are
        // loaded, because LoadTitleResources looks up the LOCAL device to find the game root.
        _fileSystem.RegisterDevice(new LocalFileDevice(_gamePath, "LOCAL"));

        // The game's own filesys.cfg, read once its folder is reachable.
        FileSystemConfig.LoadOrDefault(Path.Combine(_gamePath, "filesys.cfg"), _titleRuntime.Layout).ApplyTo(_fileSystem);
        LoadTitleResources();
        _contentLayers.Report(_overrideScan);
        LoadTitleSession();
        ResetSoundsForTitle();
        // LoadTitleSession already rebuilds the preview context. This second call rebuilds it
        // after the sounds are reset.
        RebuildPreviewContext();

        double milliseconds = timing.Elapsed.TotalMilliseconds;
        _logger.Information(
            TitleLogCategory,
            $"{request.DisplayName} is up in {milliseconds:F0} ms: {_missions.Count} mission(s).");

        return true;
    }

    /// <summary>
    /// The session's resource store over the file system, with the title's overrides
    /// mounted over it.  Rebuilt on a title switch.
    /// </summary>
    private void LoadTitleResources()
    {
        // Archives from the previous title are cleared, so the preview context copies only this
        // session's archives.
        _sessionArchives.Clear();
        _resourceFileSystem = _fileSystem;
        _resources = new ResourceRegistry(_resourceFileSystem, _logger);

        // Overrides are mounted over the packed tree, so a name they answer resolves to
        // the file while every other name still reaches the archive it was packed in.
        string? gameRoot = _resourceFileSystem.TryGetDevice("LOCAL", out IFileDevice? device) && device is LocalFileDevice local
            ? local.RootDirectory
            : null;
        _overrides = new ResourceOverrides(ContentLayers.Resolve(_titleRuntime.Title.Id, gameRoot, _options, _logger, _titleRuntime.ContentFolders), _logger)
        {
            Bypassed = !_overridesApplied,
        };
        _resources.Overrides = _overrides;
        if (_tickObserver != null)
        {
            // In a session, what the menus mount is withheld from the match.
            _overrides.Withheld = WithheldInSession;
        }
        // The rescan runs after Withheld is set, so the first scan already respects the session's
        // withholding.
        _overrideScan = _overrides.Rescan();

        // The editor's Play project, mounted above the others when enabled and present.
        string editorRoot = EditorProjects.DefaultFiles(_titleRuntime.Title.Id);
        if (EditorCVars.PlayProject.Value && Directory.Exists(editorRoot))
        {
            // The editor layer's scan result replaces the earlier one.
            _overrideScan = _overrides.Mount(new OverrideLayer("editor-default", "Editor project", editorRoot, true));
        }
        _textResources = _resources;
        _menuStrings = new MenuStringTable(_resources, "english");
        MountLanguage();
    }

    /// <summary>
    /// The session's program state: a new loop over the previous one's schedule, the
    /// title's mission catalogue and its session services.  Also rebuilt on a switch.
    /// </summary>
    private void LoadTitleSession()
    {
        GameLoop previousLoop = _loop;
        // The new loop takes over the old clock's schedule, so scheduled work survives a title
        // switch. The old loop is null only on the first load.
        _loop = new GameLoop(_timeSource, _flowHost, null, _scheduler, _logger, _titleRuntime.Layout.StructuralTaskTypes);
        // The host paces its own presentation (FrameRateCap, tick blending, the benchmark's four
        // frames a tick), so the loop renders between ticks as often as it is stepped.
        _loop.Clock.UncappedRenders = true;
        if (previousLoop != null)
        {
            _loop.Clock.AdoptScheduleFrom(previousLoop.Clock);
        }

        // The title's mission list, with its side campaigns over it when it has any.
        IMissionCatalogue<MissionDescriptor> titleMissions = _missionCatalogue(_logger);
        _sideCampaigns = _titleRuntime.Campaigns.Count > 0
            ? new SideCampaignMissionCatalogue(titleMissions, _titleRuntime.Campaigns)
            : null;

        // The campaign limit, when the run has one, applies across both.
        IMissionCatalogue<MissionDescriptor> chain = _sideCampaigns ?? titleMissions;
        // The limit wraps the side campaigns as well, so it counts across the combined list.
        CampaignLimitedMissionCatalogue? limited = _options.CampaignMissionLimit is { } offered
            ? new CampaignLimitedMissionCatalogue(chain, offered)
            : null;
        _missions = limited ?? chain;
        _missions.Register(_loop.Natives);
        _missionState.Register(_loop.Natives);

        if (_audioOut.Music is { } music)
        {
            new GameMusicNatives(music).Register(_loop.Natives);
        }

        ServiceCatalog services = new ServiceCatalog();
        services.Provide<ITitleDataLocator>(new InstalledTitles(_titles, ActiveTitle, _gamePath));

        // The title's way into the audio device.
        services.Provide<Game.Player.ITitleAudioMixer>(new Host.Audio.GuestAudioMixer(_audioOut, _logger));

        // The mods this run was launched with.
        services.Provide(new PlayedMods(_titleRuntime.Mods));
        _title = TitleSession.Start(_titleRuntime.Modules, _loop, _fileSystem, _resources, _logger, false, services);
        LoadModPostPasses();

        // Title services are adopted before the scan, because the scan relies on the modules'
        // registered types.
        _mission.AdoptTitleServices(_title.Services);
        try
        {
            // Runs after the modules' own types are registered.
            _missions.Scan(_fileSystem, _resources, _loop.Natives);

            _title.LoadTables(_loop, _fileSystem, _resources, _logger);

            // The menus' mission index.
            _menuMissions = _missions;
            if (limited is { } offer)
            {
                _logger.Information("Mission", $"This build offers the first {offer.Limit} mission(s) of the campaign; {offer.Count} are available.");
                foreach (PlayerProfile profile in _configuration.Profiles)
                {
                    // Profiles pointing past the offered range are pulled back inside it, so a
                    // saved selection cannot name a mission that is not offered.
                    profile.ActiveMission = offer.ClampToOffered(profile.ActiveMission);
                }
            }
        }
        catch (EngineFatalException exception)
        {
            // A failed scan is only logged and the host carries on. It can leave _menuMissions
            // unset by this call.
            _logger.Warning("Mission", $"The mission scan failed, so no missions are selectable: {exception.Message}");
        }

        RebuildPreviewContext();
    }

    /// <summary>The live-switch preview tab's inputs, kept for a title switch to rebuild.</summary>
    private void RebuildPreviewContext() =>
        _previewContext = new MissionPreviewContext(_timeSource, _flowHost, _scheduler, _missionState, _detailMaps, new Dictionary<string, byte[]>(_sessionArchives), _overrides, _lampManifest, _sdfCache, _title.Services, this._titleRuntime.Modules, this._titleRuntime.Layout.StructuralTaskTypes, this._titleRuntime.Formats, _worldBuilder, this._device.Capabilities.SupportsCompute, _titleRuntime.Title.Id, this._device.Capabilities.SupportsBlockCompression);
}
