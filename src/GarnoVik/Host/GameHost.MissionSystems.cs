namespace GarnoVik.Host;

using System.Globalization;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Flow;
using GarnoVik.Engine.Tasks;
using GarnoVik.Formats.World;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;
using GarnoVik.Host.Lighting;
using GarnoVik.Presentation;
using GarnoVik.Presentation.Rendering;
using GarnoVik.Presentation.Cameras;
using GarnoVik.Presentation.Hud;
using GarnoVik.Rendering;
using GarnoVik.Scripting.Runtime;

/// <summary>The one owner of the host's subsystems. Nothing else mutates these fields.</summary>
public sealed partial class GameHost : IDisposable
{
    /// <summary>Make the held-weapon presenter, the same lifetime service the materials and the detail maps are.</summary>
    private IHeldWeaponPresenter? CreateHeldWeapon()
    {
        IHeldWeaponPresenter? weapon = _presentation.Presenters.Create<ViewModelPresentationRequest, IHeldWeaponPresenter>(ViewModelRequest());
        if (weapon is not null)
        {
            weapon.Materials = _materials;
        }

        return weapon;
    }

    /// <summary>Bring out the held-weapon view when the player has a view and none is there yet.</summary>
    private void ShowCheatWeapons()
    {
        // This creates the view only once: when a held weapon already exists, or the player has no
        // view, nothing happens.
        if (_heldWeapon is null && HostedPlayer?.View is not null)
        {
            _heldWeapon = _presentation.Presenters.Create<ViewModelPresentationRequest, IHeldWeaponPresenter>(ViewModelRequest());
            if (_heldWeapon is not null)
            {
                _heldWeapon.Materials = _materials;
            }
        }
    }

    /// <summary>The world effects' presentation request - the device, the resources and the log.</summary>
    private EffectsPresentationRequest EffectsRequest()
        => new(_device, _resources, _logger);

    /// <summary>The view-model presenter's request, built the same way everywhere it is made.</summary>
    private ViewModelPresentationRequest ViewModelRequest()
        => new(_device, _resources, _mission.MagicObjects, _logger, _work);

    /// <summary>Step the mission - paused on a frame that only repeats the last.</summary>
    private void TickMission(FrameLoopState state, FrameOutcome outcome)
    {
        _missionHost.State = state;
        // A frame that only repeats the last one ticks the mission as paused.
        _hosted.Tick.Run(paused: outcome == FrameOutcome.Repeated);
    }

    /// <summary>The frame's player side - the impact sounds, the effects and the bullet marks, the ballistic particles, the player's impacts, then the missile trails of the player and the vehicles.</summary>
    private void PresentPlayerImpacts()
    {
        IHostedPlayer presenter = HostedPlayer!;
        _hosted.Sounds.PlayPlayerImpacts();
        _effects.Tick();
        _hosted.Impacts.Tick();
        SpawnBallisticImpactParticles();
        _hosted.Impacts.SpawnPlayerImpacts();
        _effects.SpawnMissileTrails(presenter.Missiles, _mission.VehicleMissiles);
    }

    /// <summary>Advance the world effects - and the bullet marks behind them - one tick.</summary>
    private void StepWorldEffects()
    {
        _effects.Tick();
        _hosted.Impacts.Tick();
    }

    /// <summary>Tint the level's loose models - the gun pickups, the grenades and the missiles - by the fixed-function sun.</summary>
    private void LightLooseModels(FixedFunctionSun? sun)
    {
        if (_gunPickupRenderer is not null)
        {
            _gunPickupRenderer.Sun = sun;
        }

        if (_grenadeRenderer is not null)
        {
            _grenadeRenderer.Sun = sun;
        }

        if (_missileRenderer is not null)
        {
            _missileRenderer.Sun = sun;
        }
    }

    /// <summary>The mission's light bakes - the baked lighting started on the mission's scene when global illumination or baked lightmaps are on, the surface cache and the distance fields dropped on a fresh start and ensured either way, then the colour lookup.</summary>
    private void MissionLightBakes(MissionBuild b)
    {
        if (_scene is null)
        {
            throw MissingSystem("Scene");
        }

        LevelTask levelRoot = b.LevelRoot;
        int id = b.Id;
        bool promoted = b.Promoted;

        // The sun, when none is standing yet: a level without one keeps the sun it already has.
        if (_timeOfDay.Sun is null && DirectionalLightSettings.TryRead(levelRoot, out DirectionalLightSettings settings))
        {
            _timeOfDay.Sun = settings;
        }

        // The bake starts when either switch is on: global illumination set, or a baked-lightmap
        // level above zero.
        if (GlobalIlluminationCVars.GlobalIllumination.Value || GlobalIlluminationCVars.BakedLightmaps.Value > 0)
        {
            // The bake's sun direction: none when there is no sun or it is below the horizon.
            Vector3f sunDirection = _timeOfDay.Sun is { IsBelowHorizon: false } sun ? sun.Direction : default;
            WorldRayCast daylight = _mission.Collision.DaylightCast ?? throw new InvalidOperationException("A mission whose world is built has its collision.");
            // The verification dump runs only when this variable names a directory; when it is
            // unset or empty, nothing is written.
            string? dumpDirectory = Environment.GetEnvironmentVariable("IGI_BAKELM_DIR");
            if (!string.IsNullOrEmpty(dumpDirectory) && _scene is not null)
            {
                DumpLightmapVerification(_scene, daylight, sunDirection, dumpDirectory);
            }

            if (_scene is not null)
            {
                _baked.Start(id, _scene, _world, _resources, _timeOfDay.Sun, daylight);
            }
        }

        // On a fresh start the last mission's surface cache and distance fields are dropped. A
        // promotion keeps the backdrop's, and in both cases the distance fields are ensured
        // afterwards.
        if (!promoted)
        {
            _gi.DiscardSurfaceCache();
            _gi.DiscardDistanceFields();
        }

        _gi.EnsureDistanceFields();
        // In lockstep the field bake is awaited here, so the rest of the build sees finished
        // fields.
        if (_options.Lockstep)
        {
            _gi.WaitForFieldBake();
        }

        _baked.Show();
        ApplyColourLookup(id);
        EndStage("starting the light bakes");
    }

    /// <summary>The picture - each level's ground and sky, the sun and the day-night cycle, the clear colour, the colour lookup and the free camera this level starts from. A promotion keeps what the fresh start builds here; the lamps and the player's state are set up either way.</summary>
    private void MissionPicture(MissionBuild b)
    {
        if (_scene is null)
        {
            throw MissingSystem("Scene");
        }

        LoadedMission loaded = b.Loaded;
        LevelTask levelRoot = b.LevelRoot;
        int id = b.Id;
        bool promoted = b.Promoted;
        WorldScene worldScene = b.Scene;

        // A fresh mission start only - a promotion's ground, sky, sun and camera stay the host's.
        if (!promoted)
        {
            _terrain?.Dispose();
            _terrain = _presentation.Presenters.Create<GroundPresentationRequest, ITerrainPresenter>(new GroundPresentationRequest(_device, levelRoot, _resources, _logger));

            // The terrain falls back to the loaded terrain data when the ground presenter gives
            // nothing, and stays null when that data is missing or unusable.
            if (_terrain is null)
            {
                TerrainData? terrain = loaded.Terrain;
                _terrain = terrain is not null && terrain.IsUsable
                    ? _presentation.Presenters.Create<TerrainPresentationRequest, ITerrainPresenter>(
                        new TerrainPresentationRequest(
                            _device,
                            TerrainSurface.Build(terrain, levelRoot, _logger),
                            _logger,
                            _detailMaps,
                            null))
                    : null;
            }

            _sky?.Dispose();
            _sky = _presentation.Presenters.Create<SkyPresentationRequest, ISkyPresenter>(new SkyPresentationRequest(_device, levelRoot, _fileSystem, _resources, FarPlane, _logger));

            // A new shadow caster pass is made for every fresh start.
            _shadowPass = new ShadowCasterPass(_device);

            // The level's authored tuning.
            ApplyLevelConstants(levelRoot);

            // Read the sun once and stand the day-night cycle up. No sun, nothing to bind: the cycle resets with none.
            if (DirectionalLightSettings.TryRead(levelRoot, out DirectionalLightSettings sun))
            {
                _timeOfDay.Sun = sun;
                _timeOfDay.BoundSun = DayNightBinding.Bind(sun, _deferredLighting);
                _timeOfDay.DayNight.ResetForLevel(_timeOfDay.BoundSun, ExposureCVars.TimeOfDay.Value);

                // The authored night rides the bound lighting.
                if (_deferredLighting is { Night: { } night } lighting)
                {
                    _timeOfDay.DayNight.SetNightLighting(night.SunIsMoon ? sun.Colour : null, lighting.Ambient);
                }

                _logger.Information(
                    "Light",
                    FormattableString.Invariant($"Sun at {MathF.Asin(Math.Clamp(sun.Direction.Z, -1f, 1f)) * 180f / MathF.PI:F1} degrees ") +
                    FormattableString.Invariant($"elevation, time {sun.TimeOfDay:F0}, colour ({sun.Colour.X:F2}, {sun.Colour.Y:F2}, {sun.Colour.Z:F2}), ") +
                    FormattableString.Invariant($"ambient ({sun.Ambient.X:F2}, {sun.Ambient.Y:F2}, {sun.Ambient.Z:F2})."));

                if (sun.IsBelowHorizon)
                {
                    _logger.Warning("Light", "This level's authored sun is below the horizon.");
                }
            }
            else
            {
                // With no authored sun the bound sun is cleared, so the cycle does not keep the
                // last level's sun.
                _timeOfDay.BoundSun = null;
                _timeOfDay.DayNight.ResetForLevel(null, ExposureCVars.TimeOfDay.Value);
                _logger.Information("Light", "The level declares no Dirlight; the modern path will light it with a default sun.");
            }

            // The clear colour: the sky's fog colour when the level has a sky.
            if (_sky is { HasSky: true } sky)
            {
                // Each colour byte is the fog channel scaled to 0-255 and clamped, so a fog value
                // of 0.5 gives 127 and anything above 1 gives 255; the sky's Z channel feeds the
                // first byte and X the third, matching the Bgra32 order.
                _scheduler.ClearColour = new Bgra32(
                    (byte)Math.Clamp((int)(sky.FogColour.Z * 255f), 0, 255),
                    (byte)Math.Clamp((int)(sky.FogColour.Y * 255f), 0, 255),
                    (byte)Math.Clamp((int)(sky.FogColour.X * 255f), 0, 255),
                    255);
            }

            ApplyColourLookup(id);

            // The camera: the options' position when they carry one, otherwise the factory's start in the scene.
            _camera = _options.CameraPosition is { } position
                ? new FreeCamera(new Vector3d(position.X, position.Y, position.Z), _options.CameraYaw, _options.CameraPitch)
                : FreeCameraFactory.Create(worldScene, _options.CameraYaw, _options.CameraPitch, _options.CameraHeight);
        }

        // The lamps are proposed again on a fresh start, or on a promotion whose mission id differs.
        if (_gi.LampsMissionId != id || !promoted)
        {
            _gi.ApplyLamps(
                LocalLightCVars.GlobalIlluminationLamps.Value != 0
                    ? EmissiveLightProposer.Propose(_scene, _resources, _lampManifest, id, ActiveTitle.Id, _logger)
                    : EmissiveLightProposer.Proposal.None,
                id);
        }

        _gi.EnsureSurfaceCache();

        // The scene walk's ground wins. The terrain is used only when the walk gives no ground.
        if (_mission.Ground is null)
        {
            _mission.Ground = _mission.Terrain;
        }

        // The player state below is reset on both paths, fresh start and promotion.
        _mission.ForgetPlayer();
        _titleFeatures = null;
        _titleHud?.Dispose();
        _titleHud = null;
        _playerMode = false;
        _mission.StartFreshLife();
        Viewpoint?.ResetDeathView();
        _flashlight.Reset();
        EndStage("the terrain, sky, sun, grade and camera");
    }

    /// <summary>The level's scene presenters - the forest, the water and the weather - and its task presenters, whether or not this start is a promotion.</summary>
    private void MissionAdornments(MissionBuild b)
    {
        bool promoted = b.Promoted;
        LoadedMission loaded = b.Loaded;
        LevelTask levelRoot = b.LevelRoot;
        // One request object is shared by the forest, water and weather presenters. The resolvers
        // return null when the loaded mission has no matching model or texture.
        ScenePresentationRequest request = new(
            _device,
            levelRoot,
            _resources,
            resolve: name => loaded.TryGetModel(name, out MefModel model) ? model : null,
            resolveTexture: (name, slot) => loaded.TryGetTextureName(name, slot, out string file) ? file : null,
            _logger,
            title: _title?.Services);
        // Each presenter is disposed before it is replaced, so the last mission's instance is not
        // left behind.
        _forest?.Dispose();
        _forest = _presentation.Presenters.Create<ScenePresentationRequest, IForestPresenter>(request);
        _water?.Dispose();
        _water = _presentation.Presenters.Create<ScenePresentationRequest, IWaterPresenter>(request);
        _retailWeather?.Dispose();
        _retailWeather = _presentation.Presenters.Create<ScenePresentationRequest, IWeatherPresenter>(request);
        MakeTaskPresenters(levelRoot);
        _retailMenus?.CloseScreens();
        _menuBackdrop.Clear();
        _arming = null;
        NotifyMissionBuilt();
        _logger.Information("Mission", $"{(promoted ? "Promoted" : "Loaded")} {loaded}.");
    }

    /// <summary>Make this level's HUD overlays, its level presenters and one presenter per task the registry serves, after releasing the last mission's. Nothing is made when the registry serves none of them.</summary>
    private void MakeTaskPresenters(LevelTask levelRoot)
    {
        // Release comes first, so the early return below still leaves no presenters from the last
        // mission.
        ReleaseTaskPresenters();

        PresenterRegistry registry = _presentation.Presenters;
        // The early return happens only when all three counts are zero; if any one of them is
        // nonzero, the request is built and creation runs.
        if (registry.TaskTypeCount == 0 && registry.LevelPresenterCount == 0 && registry.HudOverlayCount == 0)
        {
            return;
        }

        TaskPresenterRequest request = new(_device, _resources, levelRoot, _logger);
        _hudOverlays.AddRange(registry.CreateHudOverlays(request));
        _taskPresenters.AddRange(registry.CreateForLevel(request));
        foreach (GameTask task in levelRoot.Descendants())
        {
            ITaskPresenter? presenter = registry.CreateForTask(task, request);
            if (presenter is not null)
            {
                _taskPresenters.Add(presenter);
            }
        }

        _logger.Information("Mission", $"{_taskPresenters.Count} task presenter(s) made.");
    }

    /// <summary>Dispose and drop this mission's task presenters and world overlays - each backdrop and each player start makes its own, and the registry only constructs.</summary>
    private void ReleaseTaskPresenters()
    {
        foreach (ITaskPresenter presenter in _taskPresenters)
        {
            presenter.Dispose();
        }

        _taskPresenters.Clear();
        foreach (IHudOverlay overlay in _hudOverlays)
        {
            overlay.Dispose();
        }

        _hudOverlays.Clear();
    }

    /// <summary>The mission's terrain and sounds - the terrain when it is usable, the sounds reset on a promotion, the mission's banks mounted, and the game music unless a cutscene is playing.</summary>
    private void MissionSounds(MissionBuild b)
    {
        LoadedMission loaded = b.Loaded;
        bool promoted = b.Promoted;
        TerrainData? terrain = loaded.Terrain;
        // Terrain data that is not usable is stored as null rather than kept.
        _mission.Terrain = terrain is not null && terrain.IsUsable ? terrain : null;
        if (promoted)
        {
            ResetSoundsForMission();
        }

        MountMissionSounds(loaded);
        // The music is skipped only while a cutscene is actually playing; when there is no
        // cutscene runtime, the music plays.
        if (_mission.Cutscenes?.IsPlaying != true)
        {
            _audioOut.Music?.Play("game_music");
        }
    }

    /// <summary>For test captures: write the script variables the environment names, then force the outro's level state through one tick.</summary>
    private void MissionTestCaptures(MissionBuild b)
    {
        string values = Environment.GetEnvironmentVariable("GarnoVik_TEST_OUTRO_WRITES") ?? string.Empty;
        _testOutroTickWrites = TestOutroWrites(values);

        if (_testOutroTickWrites.Count > 0)
        {
            foreach ((string name, string value) in _testOutroTickWrites)
            {
                // A value that is not a number makes double.Parse throw, which stops this stage;
                // the environment string is not checked first.
                double number = double.Parse(value, CultureInfo.InvariantCulture);
                if (number != Math.Floor(number))
                {
                    _logger.Warning(
                        "Mission",
                        $"Test capture write {name}={value} is not an integer; " +
                        "script variables carry ints, so it truncates to " +
                        $"{(int)number}.");
                }

                _logger.Information("Mission", $"Test capture write: {name}={value}.");
                // The cast drops the fraction toward zero, so 2.7 is written as 2 and -2.7 as -2;
                // a value outside the int range does not fit and gives no usable number.
                _loop.Variables.TryWrite(name, QvmValue.FromInt32((int)number));
            }

            // The order of these calls matters: the break is requested and the cutscenes ticked
            // before the level state, and the expression tick is finished only after both
            // objective ticks.
            CutsceneRuntime cutscenes = _mission.Cutscenes;
            cutscenes.RequestBreak();
            cutscenes.Tick();
            MissionObjectiveRuntime objectives = _mission.Objectives;
            objectives.TickLevelState();
            objectives.TickAfterLevelState();
            cutscenes.FinishExpressionTick();
            _logger.Information("Mission", "Test capture outro forcing active.");
        }
    }

    /// <summary>Parse write assignments in "name=value" pairs separated by commas, with whitespace trimmed.</summary>
    private static List<(string Name, string Value)> TestOutroWrites(string spec)
    {
        if (string.IsNullOrWhiteSpace(spec))
        {
            return [];
        }

        List<(string, string)> writes = [];
        // Empty entries are removed and the rest are trimmed, so "a=1,,b=2 " gives two pairs,
        // ("a","1") and ("b","2").
        string[] assignments = spec.Split(
            [','],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (string assignment in assignments)
        {
            // A separator at index 0 means an empty name, so "=5" is dropped; an entry with no "="
            // at all is dropped too, and everything after the first "=" becomes the value.
            int separator = assignment.IndexOf('=');
            if (separator > 0)
            {
                writes.Add(
                    (assignment[..separator].Trim(),
                     assignment[(separator + 1)..].Trim()));
            }
        }

        return writes;
    }

    /// <summary>The world - the scene walk, the placement collision index, and the world renderer (the title's services run the walk).</summary>
    private void MissionScene(MissionBuild b)
    {
        if (_mission.Cutscenes is null)
        {
            throw MissingSystem("Cutscenes");
        }

        LoadedMission loaded = b.Loaded;
        LevelTask levelRoot = b.LevelRoot;
        ObjectCollisionIndex solids;
        IWorldPresenter world;
        WorldScene scene;
        // A promotion reuses the backdrop's collision index, renderer and scene. When any of them
        // is missing, the build throws instead of walking again.
        if (b.Promoted)
        {
            // The backdrop is already built: its collision index, its renderer, its scene.
            solids = _mission.Solids ?? throw new InvalidOperationException("A promoted mission must arrive with the backdrop's collision index already built.");
            world = _world ?? throw new InvalidOperationException("A promoted mission must arrive with the backdrop's world renderer already built.");
            scene = _scene ?? throw new InvalidOperationException("A promoted mission must arrive with the backdrop's scene already walked.");
        }
        else
        {
            // The scene walk, with the title's services.
            WorldBuildResult built = _worldBuilder.Build(new WorldBuildRequest(loaded, levelRoot, _resources, _mission.MagicObjects, _logger, _mission.VehiclePhysics, _title.Services));
            scene = built.Scene;
            // The scene is stored before the world presenter is created, so a failure creating the
            // presenter leaves _scene set while _world is not.
            _scene = scene;

            // The ground - after the scene walk, which is when it first becomes knowable.
            _mission.Ground = built.Ground;
            _mission.Spins = built.Spins;
            if (built.UnresolvedCount > 0 || built.LightmappedCount > 0)
            {
                _logger.Information("World", $"{scene.Placements.Count} placement(s), {built.LightmappedCount} lightmapped, {built.UnresolvedCount} unresolved.");
            }

            world = _presentation.Presenters.Create<WorldPresentationRequest, IWorldPresenter>(new WorldPresentationRequest(_device, _resources, _logger))
                ?? throw new InvalidOperationException("The title supplies no world presenter, so it cannot load a mission yet.");
            world.Materials = _materials;
            world.DetailMaps = _detailMaps;
            world.Lamps = _gi.Lamps;
            world.Spins = _mission.Spins;
            world.Visibility = built.Visibility;
            _world = world;
            // When the walk gives no collision index, an empty one is built, so Solids is never
            // null after this stage.
            solids = built.Solids ?? ObjectCollisionIndex.Build([]);
            _mission.Solids = solids;
            EndStage("the scene walk, the world renderer and the collision index");
        }

        // The results are written back to the build on both paths for the stages that follow.
        b.Scene = scene;
        b.Solids = solids;
        b.World = world;
    }
}
