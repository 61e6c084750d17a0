using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Formats;
using FentaTec.Formats.World;
using FentaTec.Game.Hosting;
using FentaTec.Game.Player;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.World;
using FentaTec.Host.Lighting;
using FentaTec.Presentation;
using FentaTec.Presentation.Cameras;
using FentaTec.Presentation.Hud;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;
using FentaTec.Scripting.Runtime;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace FentaTec.Host;

public sealed partial class GameHost
{
    /// <summary>
    /// Step 1 of loading a level: the terrain, sky, sun, colour grade and camera.
    /// </summary>
    private void MissionPicture(MissionBuild b)
    {
        if (_scene is null)
        {
            throw MissingSystem("Scene");
        }

        LoadedMission loaded = b.Loaded;
        LevelTask levelRoot = b.LevelRoot;
        int m = b.Id;
        bool promoted = b.Promoted;
        WorldScene scene = b.Scene;

        // A promoted level keeps the terrain, sky, shadow pass, sun binding, grade and camera it
        // already had; everything inside this block is rebuilt only for a fresh load.
        if (!promoted)
        {
            _terrain?.Dispose();
            _terrain = _presentation.Presenters.Create<GroundPresentationRequest, ITerrainPresenter>(new GroundPresentationRequest(_device, levelRoot, _resources, _logger));
            // The ground presenter is tried first; only when it yields nothing does a usable
            // terrain fall back to the terrain presenter, and with neither the level has no
            // terrain and later runs sunless.
            _terrain ??= loaded.Terrain is { IsUsable: true } td
                ? _presentation.Presenters.Create<TerrainPresentationRequest, ITerrainPresenter>(new TerrainPresentationRequest(_device,
                                                                                 TerrainSurface.Build(td, levelRoot, _logger),
                                                                                 _logger,
                                                                                 _detailMaps,
                                                                                 null,
                                                                                 _work))
                : null;
            _sky?.Dispose();
            _sky = _presentation.Presenters.Create<SkyPresentationRequest, ISkyPresenter>(new SkyPresentationRequest(_device, levelRoot, _fileSystem, _resources, FarPlane, _logger));
            _shadowPass = new ShadowCasterPass(_device);
            ApplyLevelConstants(levelRoot);

            if (DirectionalLightSettings.TryRead(levelRoot, out DirectionalLightSettings sun))
            {
                _timeOfDay.Sun = sun;
                _timeOfDay.BoundSun = DayNightBinding.Bind(sun, _deferredLighting);
                // After `Bind`: the cycle's base is the sun that `Bind` just bound.
                _timeOfDay.DayNight.ResetForLevel(_timeOfDay.BoundSun, ExposureCVars.TimeOfDay.Value);
                if (_deferredLighting is { Night: { } authored } lighting)
                {
                    // The authored night says which light carries the night: the moon itself, or no colour of its own.
                    _timeOfDay.DayNight.SetNightLighting(authored.SunIsMoon ? sun.Colour : null, lighting.Ambient);
                }

                // Elevation is asin of the sun direction's Z in degrees; Z is clamped to [-1, 1]
                // first so a slightly over-long vector can't make asin return NaN. A Z of 0.5 logs
                // 30.0 degrees.
                _logger.Information("Light", string.Create(CultureInfo.InvariantCulture, $"Sun at {MathF.Asin(Math.Clamp(sun.Direction.Z, -1f, 1f)) * 180f / MathF.PI:F1} degrees ")
                                             + string.Create(CultureInfo.InvariantCulture, $"elevation, time {sun.TimeOfDay:F0}, colour ({sun.Colour.X:F2}, {sun.Colour.Y:F2}, {sun.Colour.Z:F2}), ")
                                             + string.Create(CultureInfo.InvariantCulture, $"ambient ({sun.Ambient.X:F2}, {sun.Ambient.Y:F2}, {sun.Ambient.Z:F2})."));

                if (sun.IsBelowHorizon)
                {
                    _logger.Warning("Light", "This level's authored sun is below the horizon.");
                }
            }
            else
            {
                // With no authored sun the bound sun is cleared, so the day-night cycle is not
                // left holding the previous level's sun.
                _timeOfDay.BoundSun = null;
                _timeOfDay.DayNight.ResetForLevel(null, ExposureCVars.TimeOfDay.Value);
                _logger.Information("Light", "The level declares no Dirlight; the modern path will light it with a default sun.");
            }

            if (_sky is { HasSky: true } sk)
            {
                // Clear colour is built from the fog colour with Z in the first slot and X in the
                // last, so the sky's fog components are swapped into blue-green-red order; each is
                // scaled by 255 and clamped, so a fog component of 1.2 still gives 255 and -0.1
                // gives 0.
                _scheduler.ClearColour = new Bgra32((byte)Math.Clamp((int)(sk.FogColour.Z * 255), 0, 255),
                                                    (byte)Math.Clamp((int)(sk.FogColour.Y * 255), 0, 255),
                                                    (byte)Math.Clamp((int)(sk.FogColour.X * 255), 0, 255), 255);
            }

            ApplyColourLookup(m);
            _camera = _options.CameraPosition is { } cp
                      ? new FreeCamera(new Vector3d(cp.X, cp.Y, cp.Z), _options.CameraYaw, _options.CameraPitch)
                      : FreeCameraFactory.Create(scene, _options.CameraYaw, _options.CameraPitch, _options.CameraHeight);
        }

        // Set on every load, promoted or not, from whichever terrain presenter is current.
        _timeOfDay.Sunless = _terrain is null;

        if (_timeOfDay.Sunless)
        {
            _logger.Information("Light", "The level has no ground; it is lit without a sun.");
        }

        // Lamps are proposed again on a fresh load, or when a promoted level's lamps were made for
        // another mission; a promoted level whose lamps already match keeps them.
        if (_gi.LampsMissionId != m || !promoted)
        {
            // With the lamp setting at zero an empty proposal is still applied, so the last
            // level's lamps are replaced rather than kept.
            EmissiveLightProposer.Proposal proposal = LocalLightCVars.GlobalIlluminationLamps.Value != 0
                                                          ? EmissiveLightProposer.Propose(_scene, _resources, _lampManifest, m, ActiveTitle.Id, _logger, _titleRuntime.Formats)
                                                          : EmissiveLightProposer.Proposal.None;

            _gi.ApplyLamps(proposal, m);
        }

        _gi.EnsureSurfaceCache();
        // Falls back to the terrain only when nothing has set the ground yet.
        _mission.Ground ??= _mission.Terrain;
        _mission.ForgetPlayer();

        if (_titleFeatures is not null)
        {
            _titleFeatures = null;
        }

        _titleHud?.Dispose();
        _titleHud = null;
        _playerMode = false;
        _mission.StartFreshLife();
        Viewpoint?.ResetDeathView();
        _flashlight.Reset();
        EndStage("the terrain, sky, sun, grade and camera");
    }

    /// <summary>
    /// The player: the hosted mission's rig is made on the level's solids, tuned, given the level's
    /// declared kit, tied to the soldiers and stood at the level's gameplay start; the title then makes
    /// its player over it, and the host walks as that player unless asked to fly. The HUDs, the
    /// first-person weapon and the arms are made and loaded for it. A level where no one stands is
    /// flown with the free camera.
    /// </summary>
    private void MissionPlayer(MissionBuild b)
    {
        LevelTask levelRoot = b.LevelRoot;
        WorldScene scene = b.Scene ?? throw MissingSystem("Scene");
        ObjectCollisionIndex solids = b.Solids ?? throw MissingSystem("Scene");
        BringPlayerUp(_hosted, b, _mission.Ground, _logger);

        // The title's player is made over the world as the scene stage built it.
        TitlePlayerRequest request = new(
            new WorldBuildRequest(b.Loaded, levelRoot, _resources, _mission.MagicObjects, _logger, _mission.VehiclePhysics, _title.Services),
            new WorldBuildResult(scene, 0, 0, _mission.Ground, _mission.Spins, solids, b.World?.Visibility, _mission.Models, _mission.Animators, _mission.AnimationFiles),
            _title.Services,
            EffectiveDifficulty(),
            Natives: _loop.Natives);
        ITitlePlayer? player = Gameplay?.CreatePlayer(request);
        _titleFeatures = player is null ? null : new TitlePlayerFeatures(player);
        _playerMode = player is not null && !_options.StartFlying;
        // Presentation starts from the standing player, as it does from a placed one, so frames
        // drawn before its first tick (or while a scene holds its ticks) have an eye.
        if (_titleFeatures is not null)
            _titlePresentation.Reset(_titleFeatures);

        _loadedMissionForWeapon = b.Loaded;
        HudPresentationRequest hud = new(_device, _logger);
        _hud ??= Loaded(_presentation.Presenters.Create<HudPresentationRequest, IHudPresenter>(hud), h => h.Load(_fileSystem));
        _remasteredHud ??= Loaded(_presentation.Presenters.Create<HudPresentationRequest, IRemasteredHudPresenter>(hud), h => h.Load());
        _titleHud ??= Loaded(_presentation.Presenters.Create<HudPresentationRequest, ITitleHudPresenter>(hud), h => { h.Load(_fileSystem); return true; });
        // The debug and performance panels draw in the title's own bitmap font, the computer's.
        _debugOverlay ??= TacticalComputerRenderer.ReadOwnFont(_device, _resources, _logger) is { IsFont: true } font
            ? new DebugOverlayRenderer(new BitmapTextRenderer(font))
            : null;
        // The arms are the title's own: title 1's for a player of the mission's own, title 2's
        // for its module's player. As with the cheat's weapons, only a mission with a player of
        // its own shows one in hand.
        ViewModelPresentationRequest arms = ViewModelRequest();
        if (_mission.HasOwnPlayer)
        {
            _heldWeapon ??= CreateHeldWeapon();
            _arms ??= Loaded(_presentation.Presenters.Create<ViewModelPresentationRequest, IViewModelPresenter>(arms), a => a.Load(b.Loaded));
        }
        _titleArms ??= Loaded(_presentation.Presenters.Create<ViewModelPresentationRequest, ITitleViewModelPresenter>(arms), a => a.Load(b.Loaded));

        _logger.Information("Player", player is null
            ? "No player stands in the level; flying the free camera."
            : _playerMode ? "Walking." : "Flying.");
    }

    /// <summary>
    /// The presenter, loaded; as with the map computer, one that fails to load is disposed and
    /// dropped, so later code sees only null or a loaded one.
    /// </summary>
    private static T? Loaded<T>(T? presenter, Func<T, bool> load) where T : class, IDisposable
    {
        if (presenter is null || load(presenter))
            return presenter;
        presenter.Dispose();
        return null;
    }

    /// <summary>
    /// The player stage's bring-up, which the dedicated server runs too: the hosted mission's rig made
    /// on the level's solids, tuned, given the level's declared kit, tied to the soldiers and stood at
    /// the level's gameplay start.
    /// </summary>
    internal static void BringPlayerUp(IHostedMission hosted, MissionLevelBuild b, IGroundHeightField? ground, IFentaTecLogger logger)
    {
        LevelTask levelRoot = b.LevelRoot;
        ObjectCollisionIndex solids = b.Solids ?? throw MissingSystem("Scene");
        IPlayerBringUp bringUp = hosted.NewPlayerSetup();
        bringUp.Begin(b.Loaded, levelRoot, solids, b.MissionText ?? throw MissingSystem("Cutscenes"));
        // The vehicles' guns and the declared kit come from the mission's weapon table; a mission
        // without one arms nothing.
        if (bringUp.Weapons is not null)
            bringUp.ArmVehicles(b.Loaded, levelRoot);
        bringUp.Configure();
        bringUp.UseViewRig();
        if (bringUp.Weapons is not null)
            bringUp.CarryDeclaredLoadout(levelRoot, out _);
        // A round the player fires that comes off a surface sounds as the soldiers' do.
        bringUp.ConnectSoldiers(hosted.Sounds.PlayRicochet);
        if (!bringUp.Stand(levelRoot, ground, solids, null, 0f, out _))
            logger.Information("Player", "The level has no gameplay start of its own for the player.");
    }

    /// <summary>
    /// Step 2: what decorates it: the forest, the water and the retail weather, all made from one scene request,
    /// then the task presenters.
    /// </summary>
    private void MissionAdornments(MissionBuild b)
    {
        bool promoted = b.Promoted;
        LoadedMission loaded = b.Loaded;
        LevelTask le = b.LevelRoot;
        // One request feeds the forest, water and weather presenters, so model and texture lookups
        // go through the same loaded mission for all three.
        ScenePresentationRequest sceneRequest = new(_device, le, _resources,
                                                    n => loaded.TryGetModel(n, out var m) ? m : null,
                                                    (n, s) => loaded.TryGetTextureName(n, s, out var t) ? t : null,
                                                    _logger, _title?.Services);

        _forest?.Dispose();
        _forest = _presentation.Presenters.Create<ScenePresentationRequest, IForestPresenter>(sceneRequest);
        _water?.Dispose();
        _water = _presentation.Presenters.Create<ScenePresentationRequest, IWaterPresenter>(sceneRequest);
        _retailWeather?.Dispose();
        _retailWeather = _presentation.Presenters.Create<ScenePresentationRequest, IWeatherPresenter>(sceneRequest);
        MakeTaskPresenters(le);
        _retailMenus?.CloseScreens();
        _menuBackdrop.Clear();
        _arming = null;
        NotifyMissionBuilt();

        _logger.Information("Mission", $"{(promoted ? "Promoted" : "Loaded")} {loaded}.");
    }

    /// <summary>Clears out the last level's task presenters, ahead of building a new level's ones.</summary>
    private void ReleaseTaskPresenters()
    {
        foreach (ITaskPresenter p in _taskPresenters)
        {
            p.Dispose();
        }

        _taskPresenters.Clear();

        foreach (IHudOverlay o in _hudOverlays)
        {
            o.Dispose();
        }

        _hudOverlays.Clear();
    }

    /// <summary>
    /// Makes the HUD overlays and task presenters the registry recognises for the level: those of the level itself,
    /// then one for each task under its root that has a presenter.
    /// </summary>
    private void MakeTaskPresenters(LevelTask levelRoot)
    {
        // Always released first, so even when the registry knows no presenters the last level's
        // ones are gone.
        ReleaseTaskPresenters();
        PresenterRegistry registry = _presentation.Presenters;

        // With nothing registered there is nothing to create, so the level is left with no
        // presenters and no overlays.
        if (registry.TaskTypeCount == 0 && registry.LevelPresenterCount == 0 && registry.HudOverlayCount == 0)
        {
            return;
        }

        TaskPresenterRequest request = new(_device, _resources, levelRoot, _logger);
        _hudOverlays.AddRange(registry.CreateHudOverlays(request));
        _taskPresenters.AddRange(registry.CreateForLevel(request));

        // The level's own presenters and overlays come first, then one per descendant task that
        // has a presenter; tasks without one are skipped.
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

    /// <summary>
    /// Step 3: what sounds (and plays): the terrain the sounds are placed on, the mission's sounds and the music.
    /// </summary>
    private void MissionSounds(MissionBuild b)
    {
        LoadedMission loaded = b.Loaded;
        bool promoted = b.Promoted;
        _mission.Terrain = loaded.Terrain is { IsUsable: true } td ? td : null;

        // A promoted level already had its sounds; they are reset so mounting below does not add
        // them a second time.
        if (promoted)                                   // A promoted level: let it make the sounds again.
        {
            ResetSoundsForMission();
        }

        MountMissionSounds(loaded);
        _audioOut.Music?.Play("game_music");
    }

    /// <summary>
    /// Step 4: what the runner sets up for the campaign test: the script variable writes named in an
    /// environment variable, which also force the level into its outro.
    /// </summary>
    private void MissionTestCaptures(MissionBuild b)
    {
        string? outroEnv = Environment.GetEnvironmentVariable("FENTATEC_TEST_OUTRO_WRITES");
        _testOutroTickWrites = TestOutroWrites(outroEnv);

        if (_testOutroTickWrites.Count > 0)
        {
            foreach ((string name, string valueText) in _testOutroTickWrites)
            {
                // Integers are parsed as doubles so a fractional value can be reported before
                // truncation; a write of 2.7 logs a warning and stores 2, and -2.7 stores -2.
                double value = double.Parse(valueText, CultureInfo.InvariantCulture);  // a typo must throw, not capture nothing at all
                if (value != Math.Floor(value))
                {
                    // script variables carry ints (QvmValue.FromInt32), so a fractional value truncates.
                    _logger.Warning("Mission", $"Test capture write {name}={valueText} is not an integer; " +
                                               $"script variables carry ints, so it truncates to {(int)value}.");
                }

                _logger.Information("Mission", $"Test capture write: {name}={valueText}.");
                _loop.Variables.TryWrite(name, QvmValue.FromInt32((int)value));
            }

            // Runs only when at least one write was named; with the variable unset or empty the
            // level plays as normal.
            _hosted.Tick.BreakIntoOutro();
            _logger.Information("Mission", "Test capture outro forcing active.");
        }
    }

    /// <summary>`Variable=value,...`; entries with no name before an `=` are skipped. The values are parsed by
    /// <see cref="MissionTestCaptures"/>.</summary>
    private static List<(string Name, string Value)> TestOutroWrites(string? spec)
    {
        if (string.IsNullOrWhiteSpace(spec))
        {
            return [];
        }

        List<(string, string)> result = [];

        // Empty entries from doubled or trailing commas are dropped, so "a=1,,b=2," gives two
        // writes.
        foreach (string part in spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int eq = part.IndexOf('=');

            // Requires at least one character before the '=': "=5" is skipped, while "a=" is kept
            // with an empty value, which then fails to parse in the caller.
            if (eq > 0)
            {
                result.Add((part[..eq].Trim(), part[(eq + 1)..].Trim()));
            }
        }

        return result;
    }

    /// <summary>
    /// Step 5: what the scene holds: the scene walk, the world renderer and the collision index, built here or,
    /// for a promoted mission, taken from the backdrop that already built them.
    /// </summary>
    private void MissionScene(MissionBuild b)
    {
        if (b.MissionText is null)
        {
            throw MissingSystem("Cutscenes");
        }

        ObjectCollisionIndex solids;
        IWorldPresenter modern;
        WorldScene ws;

        // A promoted mission builds nothing here; each of the three must already be set, or
        // loading stops with an exception.
        if (b.Promoted)
        {
            // Everything these three hold was built by the backdrop's worker.

            solids = _mission.Solids ?? throw new InvalidOperationException("A promoted mission must arrive with the backdrop's collision index already built.");
            modern = _world ?? throw new InvalidOperationException("A promoted mission must arrive with the backdrop's world renderer already built.");
            ws = _scene ?? throw new InvalidOperationException("A promoted mission must arrive with the backdrop's scene already walked.");
        }
        else
        {
            WorldBuildResult built = BuildWorld(_worldBuilder, b, _mission, _resources, _title.Services, _logger);
            ws = built.Scene;
            _scene = ws;

            modern = _presentation.Presenters.Create<WorldPresentationRequest, IWorldPresenter>(new WorldPresentationRequest(_device, _resources, _logger))
                     ?? throw new InvalidOperationException("The title supplies no world presenter, so it cannot load a mission yet.");
            modern.Materials = _materials;
            modern.DetailMaps = _detailMaps;
            modern.Lamps = _gi.Lamps;
            modern.Spins = _mission.Spins;
            modern.Visibility = built.Visibility;
            _world = modern;
            solids = _mission.Solids;
            // Only a fresh load ends this stage; a promoted mission reuses the backdrop's work and
            // ends none here.
            EndStage("the scene walk, the world renderer and the collision index");
        }

        // Later steps read the scene, collision index and world presenter from the build,
        // whichever branch supplied them.
        b.Scene = ws;
        b.Solids = solids;
        b.World = modern;
    }

    /// <summary>
    /// The scene stage's build, which the dedicated server runs too: the title's world built over the
    /// level, and the mission given its ground, spins, models and collision index.
    /// </summary>
    internal static WorldBuildResult BuildWorld(ITitleWorldBuilder builder, MissionLevelBuild b, MissionState mission, ResourceRegistry resources,
        IServiceCatalog services, IFentaTecLogger logger)
    {
        WorldBuildResult built = builder.Build(new WorldBuildRequest(b.Loaded, b.LevelRoot, resources, mission.MagicObjects, logger, mission.VehiclePhysics, services));
        mission.Ground = built.Ground;
        mission.Spins = built.Spins;
        mission.Models = built.Models;
        mission.Animators = built.Animators;
        mission.AnimationFiles = built.AnimationFiles;

        if (built.UnresolvedCount > 0 || built.LightmappedCount > 0)
        {
            logger.Information("World", $"{built.Scene.Placements.Count} placement(s), {built.LightmappedCount} lightmapped, {built.UnresolvedCount} unresolved.");
        }

        // With no collision index from the build, an empty one stands in, so later stages never
        // see a null index.
        mission.Solids = built.Solids ?? ObjectCollisionIndex.Build(Array.Empty<WorldPlacement>());
        return built;
    }

    /// <summary>
    /// Step 6: what it looks like and how it weathers: the world presenter's placements, the rain, snow and storm,
    /// and the shelter field they fall through.
    /// </summary>
    private void MissionSceneView(MissionBuild b)
    {
        LoadedMission loaded = b.Loaded;
        LevelTask levelRoot = b.LevelRoot;

        // The presenter's placement list follows the mission's placements.
        WorldScene sceneWalk = b.Scene ?? throw MissingSystem("Scene");
        IWorldPresenter modern = b.World ?? throw MissingSystem("Scene");
        modern.Objects = _mission.Placements;

        _rain?.Dispose();
        // 1200 and 900 are the particle counts given to the rain and snow renderers.
        _rain = new RainRenderer(_device, _logger, 1200);
        _rain.ReadParams(levelRoot);
        _snow?.Dispose();
        _snow = new SnowRenderer(_device, _logger, 900);
        _snow.ReadParams(levelRoot);

        _storm?.Dispose();
        _storm = new StormRenderer(_device, _logger);

        // The shelter field is built before it is handed to the storm, which takes whatever
        // _shelterField holds at that point.
        BuildShelterField(sceneWalk, loaded);
        StartTerrainRaster();
        _storm.SetShelter(_shelterField);
        ApplyWeatherSettings();
    }

    /// <summary>
    /// Whether the loaded title has an arena layout for <paramref name="mission"/>, in its mounted content or in the
    /// assets folder beside the program.
    /// </summary>
    public bool HasArena(int mission)
    {
        // Asked about the title actually loaded: a second title has its own arena files.
        // Mounted content first; the assets folder is read straight after that.
        string title = _titleRuntime.Title.Id;
        string id = mission.ToString(CultureInfo.InvariantCulture);

        // Only existence matters here, so the opened stream is disposed at once.
        if (_fileSystem.TryOpenRead(MpLayout.ContentPath(title, id), out Stream? mounted))
        {
            mounted.Dispose();
            return true;
        }

        // The folder is beside the program, not the working directory, so the check does not
        // depend on where the program was started.
        string[] segments = [AppContext.BaseDirectory, "Assets", "multiplayer", title, id + ".json"];
        return File.Exists(Path.Combine(segments));
    }

    public IReadOnlyList<(int Id, string Description)> ArenaMissionList
    {
        get
        {
            List<(int, string)> list = [];
            // Calls HasArena once per mission, so each read of this property touches the file
            // system for every listed mission.
            list.AddRange(MissionList.Where(m => HasArena(m.Id)));
            return list.AsReadOnly();
        }
    }

    /// <summary>
    /// The arena layout of <paramref name="title"/> for <paramref name="map"/> (<see cref="MpLayout"/>), read from mounted
    /// content first and the assets folder after, or null where there is none or it can't be played: the level's own start.
    /// </summary>
    private static MpLayout? ArenaLayout(FentaTec.Engine.Vfs.VirtualFileSystem files, string title, string map, IFentaTecLogger logger)
    {
        string vpath = MpLayout.ContentPath(title, map);
        string? text = null;

        // Mounted content wins; the assets folder is read only when nothing is mounted at that
        // path.
        if (files.TryOpenRead(vpath, out Stream? mounted))
        {
            using StreamReader reader = new(mounted);
            text = reader.ReadToEnd();
        }
        else
        {
            string? path = Path.Combine(AppContext.BaseDirectory, "Assets", "multiplayer", title, map + ".json");
            if (path is not null && File.Exists(path))
            {
                text = File.ReadAllText(path);
            }
        }

        if (text is null)
        {
            logger.Information("Session", $"No layout for {title} map {map}; the level's own start is used.");
            return null;
        }

        // A layout that fails to parse is logged with its reason and null is returned, the same
        // result as no layout at all.
        MpLayout? layout = MpLayout.Parse(text, out string? why);

        if (layout is null)
        {
            logger.Warning("Session", $"The layout {vpath} can't be played: {why}.");
        }

        return layout;
    }
}
