using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Threading;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Frontend;
using FentaTec.Game.Ai;
using FentaTec.Game.Hosting;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Game.Level;
using FentaTec.Host.Audio;
using FentaTec.Host.Menu;
using FentaTec.Host.Multiplayer;
using FentaTec.Host.Services;
using FentaTec.Presentation;
using FentaTec.Presentation.Cameras;
using FentaTec.Rendering;
using System.Diagnostics;

namespace FentaTec.Host;

/// <summary>
/// The bringing up of a running mission — its describing and the building of the level it touches —
/// and, with it, the cheats and two of the menu routes that lead straight to one
/// (see the main GameHost page).
/// </summary>
public sealed partial class GameHost
{
    /// <summary>
    /// Brings a running mission up, for both ways one comes into being: the build of the first
    /// frame from the descriptor, and the hand-over of an unfinished backdrop's tasks into the
    /// running one at the moment of the menu's approval.
    /// </summary>
    private void BringMissionUp(LoadedMission loaded, LevelTask levelRoot, int id, bool promoted)
    {
        BeginStage();
        PrepareArena(TickObserver, levelRoot, promoted, _logger);

        var services = new MissionBuild(new LevelUpdateWalker(levelRoot), _title.Services,
            loaded, levelRoot, id, promoted, _mission);

        // Any edits are applied to the full list, host and hosted systems alike, before anything
        // is built.
        var systems = MissionSystems();

        if (_title.Services.TryGet(out LevelSystemEdits? edits))
            edits.Apply(systems);

        // The systems run in their list order, and each one uses what the earlier systems left
        // behind.
        systems.BuildAll(services);
    }

    /// <summary>
    /// When the host is multiplayer and the level is an arena, the level's doors and switches are
    /// reworked: a switch elsewhere in the level no longer opens a door, and each player gets a
    /// switch of their own to open one with. Story-mode levels keep theirs. The dedicated server
    /// prepares its levels so too.
    /// </summary>
    internal static void PrepareArena(IHostTickObserver? observer, LevelTask levelRoot, bool promoted, IFentaTecLogger logger)
    {
        if (observer is not ISessionMode session || !ArenaLevel.IsVersus(session.Mode))
            return;

        // A promoted level has already been walked as a backdrop, so no mirrored switches are
        // made for it; the log line below says as much.
        ArenaGates.Report gates = ArenaGates.Prepare(levelRoot, mirror: !promoted);

        logger.Information("Session",
            $"An arena's gates: {gates.Toggles} door(s) now shut to their switches; " +
            $"{gates.Mirrored.Count} switch(es) made on a gate's far side" +
            $"{string.Concat(gates.Mirrored.Select(m => $" ({m.From} -> {m.To})"))}" +
            $"{(promoted ? "; none made, the level was already walked." : ".")}");

        // What the scripted systems *do* rather than have: vehicles, alarms on timers,
        // voices, messages across the screen.
        int taken = ArenaLevel.RemoveScriptedActivity(levelRoot);

        logger.Information("Session",
            $"An arena: {taken} of the level's scripted vehicles, timers, sounds and " +
            "messages taken out.");
    }

    /// <summary>
    /// The systems that build a mission's world from its descriptor, in their order, followed by
    /// the hosted mission's own.
    /// </summary>
    private LevelSystems<MissionLevelBuild> MissionSystems()
    {
        var systems = new LevelSystems<MissionLevelBuild>()
            .Add(HostSystem("Sounds", MissionSounds))
            .Add(HostSystem("TestCaptures", MissionTestCaptures))
            .Add(HostSystem("Computer", MissionComputer))
            .Add(HostSystem("Scene", MissionScene))
            .Add(HostSystem("SceneView", MissionSceneView))
            .Add(HostSystem("Soldiers", MissionSoldiers))
            .Add(HostSystem("InteractionsView", MissionInteractionsView))
            .Add(HostSystem("CamerasView", MissionCamerasView))
            .Add(HostSystem("LightBakes", MissionLightBakes))
            .Add(HostSystem("AlarmsView", MissionAlarmsView))
            .Add(HostSystem("Picture", MissionPicture))
            .Add(HostSystem("Player", MissionPlayer))
            .Add(HostSystem("Adornments", MissionAdornments));

        // The hosted title's systems are added after the host's own, so they run once the host
        // systems have finished.
        _hosted.AddMissionSystems(systems);
        return systems;
    }

    private static LevelSystem<MissionLevelBuild> HostSystem(string name, Action<MissionBuild> build)
        => new(name, b => build((MissionBuild)b));

    /// <summary>
    /// The fault for a build stage whose prior stage did not run: a mission that is missing a
    /// piece fails here rather than play on absent.
    /// </summary>
    private static InvalidOperationException MissingSystem(string name)
        => new($"The mission system '{name}' has not run.");

    /// <summary>
    /// The difficulty the next constructed mission brain will use — the commandline's override,
    /// else the active simulation profile's difficulty.
    /// </summary>
    private AiDifficulty EffectiveDifficulty()
        => _options.Difficulty
            ?? (AiDifficulty)Math.Clamp(_configuration.Active?.Difficulty ?? 1, 0, 2);

    /// <summary>
    /// This only explains where the difficulty came from; EffectiveDifficulty makes the choice.
    /// </summary>
    private string DifficultySource => _options.Difficulty is not null
        ? "from -difficulty override."
        : $"from profile '{_configuration.Active?.Name ?? "(none)"}'.";
    private bool PromoteBackdrop(MissionPreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);

        // An unregistered id returns false before anything is changed, so the backdrop keeps
        // running as it was.
        if (!_missions.TryGet(preview.MissionId, out MissionDescriptor? descriptor))
        {
            _logger.Warning("Mission", $"Asked to promote mission {preview.MissionId}, which is not registered.");
            return false;
        }

        var stopwatch = Stopwatch.StartNew();

        // The mission's warm-up starts first.
        BeginMissionWarmUp(descriptor);

        // The loading frame is shown only when the entry loop is not running yet.
        if (!_entry.IsRunning)
            PresentLoadingFrame();

        // The simulation order and the clock it is timed by are the mission's, so they are handed
        // over first. The clock adopts the backdrop's schedule so the mission's own timers are
        // measured against the same point of time the order restarts at.
        GameLoop backdropLoop = _loop;
        // Mission timers are measured from the backdrop's schedule, so this runs before the loop
        // is swapped and before any mission task is built against the new clock.
        preview.Loop.Clock.AdoptScheduleFrom(backdropLoop.Clock);
        // From here on, _loop is the preview's loop; the backdrop's loop is reachable only through
        // backdropLoop.
        _loop = preview.Loop;
        _loop.Clock.UncappedRenders = backdropLoop.Clock.UncappedRenders;

        // The file system and resources are taken from the preview as well, so nothing later needs
        // to know which of the two the world came from.
        _resourceFileSystem = preview.FileSystem;
        _resources = preview.Resources;
        MountLanguage(_resources);
        preview.BeforePlay?.Invoke();

        _session.Begin(descriptor, preview.LevelRoot);
        UpdateBackdropProfile();

        _computerOpen = false;
        _computerFlight.Reset();

        // Whatever level tasks the backdrop ran are taken away before the mission's own systems
        // arrive.
        GameTask? backdropRoot = backdropLoop.Tasks.Root;

        if (backdropRoot is not null)
        {
            // The children are copied first because deleting a task changes the collection being
            // walked.
            foreach (GameTask task in backdropRoot.Children.ToArray())
            {
                // Only level tasks are removed, and any task already deleted is skipped, so a task
                // is never deleted twice.
                if (task is LevelTask backdropTask && !task.IsDeleted)
                    backdropLoop.Tasks.Delete(backdropTask);
            }
        }

        // The mission is built exactly as one started as a game would build it, from that same
        // descriptor and the same task root.
        BringMissionUp(preview.Mission, preview.LevelRoot, preview.MissionId, promoted: true);

        _logger.Information("Mission",
            $"Promoted the backdrop for mission {preview.MissionId} in {stopwatch.Elapsed.TotalMilliseconds:F1} ms " +
            "on the render thread.");

        return true;
    }

    private void ReleasePlayedMission()
    {
        // The task presenters are released before the level's tasks are deleted.
        ReleaseTaskPresenters();
        // The worlds baked for this mission are taken off with it.
        _baked.Abandon();
        _computerOpen = false;
        _computerFlight.Reset();
        _session.ResetOutcome();

        // The level's computers and messages are handed back first.
        ((IDisposable?)_mapComputer)?.Dispose();
        _mapComputer = null;
        _mapComputerDevice?.Dispose();
        _mapComputerDevice = null;
        ((IDisposable?)_tacticalComputer)?.Dispose();
        _tacticalComputer = null;
        _messages?.Dispose();
        _messages = null;
        _computerHighlights = null;

        // The mission's runtimes go when the mission does.
        _mission.ReleaseRuntimes();

        // The cameras the audio listens from and the cutscene sounds go with the level.
        _hosted.Audio.ForgetCameras();
        _cutsceneSounds.StopAll();

        _session.Mission = null;
        _timeOfDay.Sun = null;
        _timeOfDay.EffectiveSun = null;
        _timeOfDay.Sunless = false;
        _earCamera = null;

        // The level's own deferred lighting goes the way the level's own lighting does.
        _deferredLighting = null;
        _timeOfDay.BoundSun = null;

        // The level's world on the device goes too.
        _device.ReleaseWorld();
        _arming = null;

        ((IDisposable?)_sky)?.Dispose();
        ((IDisposable?)_terrain)?.Dispose();
        ((IDisposable?)_world)?.Dispose();

        ((IDisposable?)_soldiers)?.Dispose();
        DisposeModePoints();
        _menuBackdrop.ReleaseSoldiers();
        ((IDisposable?)_heldWeapon)?.Dispose();
        WorldView?.ReleaseLevel();
        ((IDisposable?)_hud)?.Dispose();
        ((IDisposable?)_remasteredHud)?.Dispose();
        _debugOverlay?.Dispose();
        _effects.Release();
        _modelGlows?.Dispose();
        ((IDisposable?)_arms)?.Dispose();
        ((IDisposable?)_titleArms)?.Dispose();
        _sky = null;
        _rain?.Dispose();
        _rain = null;
        _storm?.Dispose();
        _storm = null;
        _snow?.Dispose();
        _snow = null;
        ReleaseShelterField();
        // These references are cleared only after the objects they held have been disposed above.
        _terrain = null;
        _world = null;
        _soldiers = null;
        _heldWeapon = null;
        _hud = null;
        _remasteredHud = null;
        _debugOverlay = null;
        _modelGlows = null;
        _arms = null;
        _titleFeatures = null;
        _titleArms = null;
        _playerMode = false;
        _scene = null;
        _loadedMissionForWeapon = null;
        _vehicleSounds?.StopAll();
        _vehicleSounds = null;
        ReleaseLevel(_mission, _loop, _session.LevelRoot);

        // Cleared in both cases, so the next build never sees a root that was already deleted.
        _session.LevelRoot = null;

        _audioOut.Sounds?.StopAll();
        // Once the mission is gone the menu music takes over.
        _audioOut.Music?.Play("menu_music");
    }

    /// <summary>
    /// What a played level leaves in the simulation, let go (the dedicated server lets it go too):
    /// the mission's terrain, ground and models, its world, and the level's tasks.
    /// </summary>
    internal static void ReleaseLevel(MissionState mission, GameLoop loop, LevelTask? levelRoot)
    {
        mission.Terrain = null;
        mission.Ground = null;
        mission.Models = null;
        mission.Animators = null;
        mission.AnimationFiles = null;

        mission.ReleaseWorld();

        // The level's tasks, and everything hung beneath them, go too: once the descriptor
        // is forgotten, the next build must find none of this still running.
        if (levelRoot is not null && !levelRoot.IsDeleted)
        {
            // Exports are removed before the tree is deleted, while its tasks can still be found.
            loop.Variables.UnexportTree(levelRoot);
            loop.Tasks.Delete(levelRoot);
        }
    }

    private IHeldWeaponPresenter? CreateHeldWeapon()
    {
        ViewModelPresentationRequest request = ViewModelRequest();
        var presenter = _presentation.Presenters.Create<ViewModelPresentationRequest, IHeldWeaponPresenter>(
            ref request);

        // A missing presenter is passed back as null, with no materials set on it.
        if (presenter is not null)
            presenter.Materials = _materials;

        return presenter;
    }

    /// <summary>
    /// Shows the first-person weapon for the cheat that drops in mid-mission without having gone
    /// through a build. One that has a weapon already shown — or no player of its own — changes
    /// nothing.
    /// </summary>
    private void ShowCheatWeapons()
    {
        // If a weapon is already shown, or the mission has no player of its own, the call changes
        // nothing, so running it twice adds no second weapon.
        if (_heldWeapon is not null || !_mission.HasOwnPlayer)
            return;

        ViewModelPresentationRequest request = ViewModelRequest();
        // If the factory returns no presenter, _heldWeapon stays null and this can be tried again
        // later.
        if (_presentation.Presenters.Create<ViewModelPresentationRequest, IHeldWeaponPresenter>(
            ref request) is { } presenter)
        {
            presenter.Materials = _materials;
            _heldWeapon = presenter;
        }
    }

    private EffectsPresentationRequest EffectsRequest()
        => new(_device, _resources, _logger);

    private WorldObjectsRequest WorldObjects(LoadedMission loaded)
        => new(_presentation.Presenters, ViewModelRequest(), EffectsRequest(), loaded, _materials);

    private ViewModelPresentationRequest ViewModelRequest() => new(
        _device,
        _resources,
        _mission.MagicObjects,
        _logger,
        _work);

    /// <summary>
    /// One simulation frame of the hosted mission.
    /// </summary>
    private void TickMission(FrameLoopState state, FentaTec.Engine.Flow.FrameOutcome outcome)
    {
        _missionHost.State = state;

        // An advancing tick of a replicated title is bracketed by the observer, and the demo is
        // followed after it.
        bool replicated = outcome == FentaTec.Engine.Flow.FrameOutcome.Tick
            && _hosted is IReplicatedTitle && TickObserver is not null;

        if (replicated)
            TickObserver!.BeforeTitleTick(_hosted);

        _hosted.Tick.Run(outcome == FentaTec.Engine.Flow.FrameOutcome.Tick);

        if (replicated)
        {
            TickObserver!.AfterTitleTick(_hosted);
            // The demo follows only after the observer has seen the finished tick.
            FollowInDemo();
        }
    }

    /// <summary>
    /// The player's impact sounds, the world's effects and impacts for this step, the player's
    /// own impacts, and the trails of the missiles in flight.
    /// </summary>
    private void PresentPlayerImpacts()
    {
        _hosted.Sounds.PlayPlayerImpacts();
        _effects.Tick();
        _hosted.Impacts.Tick();
        _hosted.Impacts.SpawnPlayerImpacts();

        // The player's own missiles trail alongside the vehicles', when there are any.
        FentaTec.Game.Weapons.MissileSimulation? playerMissiles = _mission.PlayerMissiles;
        // With a player missile simulation, both sets of trails are spawned in a single call;
        // without one, only the vehicles' trails are.
        if (playerMissiles is not null)
            _effects.SpawnMissileTrails(playerMissiles, _mission.VehicleMissiles);
        else
            _effects.SpawnMissileTrails(_mission.VehicleMissiles);
    }

    /// <summary>
    /// The world's effects and impacts for one step, with none of the player's impacts around it.
    /// </summary>
    private void StepWorldEffects()
    {
        _effects.Tick();
        _hosted.Impacts.Tick();
    }

    private void LightLooseModels(FixedFunctionSun? sun)
    {
        _bombSun = sun;
        WorldView?.Light(sun);
    }

    private void OpenOverMission(Shell shell, Action<Shell> page)
    {
        // The computer is closed before the menu's screens come up.
        _computerOpen = false;
        _computerFlight.Reset();
        _mission.SetPlayerComputerOpen(false);
        // Both flags are set before the page callback runs, so the page sees the pause menu mode.
        _menuFlow.MenuMode = true;
        _menuFlow.PauseMenu = true;
        page(shell);
        // The cursor is hidden after the page has been shown.
        _window.CursorVisible = false;
        (TitlePlayer as ITitleMatchPlayer)?.HoldStill();
        // The cursor is released for the menu.
        _window.CursorLocked = false;
    }
    // ===== build systems, each consuming what the previous left =====
    private void MissionLightBakes(MissionBuild b)
    {
        // This stage depends on the Scene stage having run before it.
        if (_scene is null) throw MissingSystem("Scene");
        var levelRoot = b.LevelRoot; int id = b.Id; bool promoted = b.Promoted;

        // The sun — the level's own when it has one and none is set yet.
        var itemsSun = new DirectionalLightSettings();
        // An existing sun is kept; the level's sun is read only when none is set yet.
        if (_timeOfDay.Sun is null && DirectionalLightSettings.TryRead(levelRoot, out itemsSun))
            _timeOfDay.Sun = itemsSun;

        // The bakes run only when global illumination or baked lightmaps are on.
        if (GlobalIlluminationCVars.GlobalIllumination.Value || GlobalIlluminationCVars.BakedLightmaps.Value > 0)
        {
            // The sun's direction when it is above the horizon, and the world's collision for the
            // bake's daylight casts. IGI_BAKELM_DIR, when set, asks for a verification dump.
            Vector3f casterDir = _timeOfDay.Sun?.IsBelowHorizon is false
                ? _timeOfDay.Sun.Value.Direction
                : default;
            WorldRayCast daylightCast = _mission.Collision.DaylightCast
                ?? throw new InvalidOperationException("A mission whose world is built has its collision.");

            string? bakeDir = Environment.GetEnvironmentVariable("IGI_BAKELM_DIR");
            // The dump runs only when the variable is set to a non-empty value.
            if (!string.IsNullOrEmpty(bakeDir) && _scene is { } bakeScene)
            {
                DumpLightmapVerification(bakeScene, daylightCast, casterDir, bakeDir);
            }

            if (_scene is { } s) _baked.Start(id, s, _world, _resources, _timeOfDay.Sun, daylightCast);
        }

        // A promoted mission keeps the backdrop's surface cache and distance fields.
        if (!promoted)
        {
            // A mission built from scratch drops the previous surface cache and distance fields.
            _gi.DiscardSurfaceCache();
            _gi.DiscardDistanceFields();
        }
        // This runs every time, so distance fields exist whichever path was taken above.
        _gi.EnsureDistanceFields();

        // In lockstep the field bake is waited for.
        if (_options.Lockstep)
        {
            // Lockstep waits here, so the field bake is finished before the stage ends.
            _gi.WaitForFieldBake();
        }

        _baked.Show();

        // Coloured after the model set is built.
        ApplyColourLookup(id);
        // Closes the stage opened by BeginStage in BringMissionUp.
        EndStage("starting the light bakes");
    }
}
