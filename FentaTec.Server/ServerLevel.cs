using System.Diagnostics;
using System.Globalization;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Audio;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Time;
using FentaTec.Engine.Titles;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Ai;
using FentaTec.Game.Computer;
using FentaTec.Game.Config;
using FentaTec.Game.Hosting;
using FentaTec.Game.Level;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Host;
using FentaTec.Host.Content;
using FentaTec.Host.Menu;
using FentaTec.Host.Multiplayer;
using FentaTec.Host.Titles;
using FentaTec.Input;
using FentaTec.Presentation;
using FentaTec.Rendering.Headless;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Server;

/// <summary>
/// The title's levels run without a window: the guest title the mission scan starts, over the
/// game's loose-file layers, with a mission loaded as the desktop's host brings one up minus what
/// it draws, and ticked for the hosted session. It is also the host the mission's systems ask
/// things of; a dedicated server has no player of its own, no screen and no sound, so it answers
/// as a host with none of them.
/// </summary>
internal sealed class ServerLevel : IMissionHostServices, IDisposable
{
    private const string LogCategory = "Mission";

    private readonly GuestTitle _guest;
    private readonly TitleBinding _binding;
    private readonly HostedSession _session;
    private readonly IHostedMission _hosted;
    private readonly IFentaTecLogger _logger;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    // The soldiers' bodies are the title's presenter: it is handed a device that draws nothing.
    private readonly RecordingGraphicsDevice _device = new() { IsRecording = false };
    private readonly InputState _input = new();
    private readonly PlayerProfile _profile = new();
    private int? _asked;
    private LevelTask? _level;
    private WorldScene? _scene;
    private ISoldierBodies? _soldiers;
    private ITitlePlayer? _player;
    private WorldBuildResult _built;

    private ServerLevel(GuestTitle guest, TitleBinding binding, ITitleCatalog titles, HostedSession session,
        IMissionCatalogue<MissionDescriptor> missions, IFentaTecLogger logger)
    {
        _guest = guest;
        _binding = binding;
        _session = session;
        _logger = logger;
        Missions = missions;
        // As the desktop's host binds a title: a title with gameplay of its own runs it as the
        // mission; any other, the catalogue's hosted mission.
        _hosted = binding.Gameplay is { } gameplay ? new TitleMission(this, gameplay)
            : titles.CreateHostedMission(this) ?? throw new InvalidOperationException($"{binding.Runtime.Title.DisplayName} has no hosted mission.");
        _hosted.World.AdoptTitleServices(guest.Session.Services);
    }

    /// <summary>The title's missions, as its scan found them.</summary>
    public IMissionCatalogue<MissionDescriptor> Missions { get; }

    /// <summary>
    /// Starts the title on its game folder as the game does without a window: its data and the
    /// loose-file layers over it, its mission catalogue registered and scanned, its tables read.
    /// Null where the title cannot start or its missions cannot be read.
    /// </summary>
    public static ServerLevel? Start(ITitleCatalog titles, TitleBinding binding, string root, HostedSession session, IFentaTecLogger logger)
    {
        IMissionCatalogue<MissionDescriptor> missions = binding.Missions(logger);
        try
        {
            GuestTitle guest = GuestTitle.Start(binding.Runtime, root, logger);
            ResourceOverrides overrides = new(ContentLayers.Resolve(binding.Runtime.Title.Id, root,
                Environment.GetEnvironmentVariable("FENTATEC_CONTENT_PROFILE"), [], Environment.GetEnvironmentVariable(ContentLayers.LegacyVariable),
                logger, binding.Runtime.ContentFolders), logger);
            guest.Resources.Overrides = overrides;
            overrides.Rescan();
            missions.Register(guest.Loop.Natives);
            missions.Scan(guest.FileSystem, guest.Resources, guest.Loop.Natives);
            guest.Session.LoadTables(guest.Loop, guest.FileSystem, guest.Resources, logger);
            return new ServerLevel(guest, binding, titles, session, missions, logger);
        }
        catch (EngineFatalException ex)
        {
            logger.Warning(LogCategory, $"The mission scan of {root} failed, so no mission can be played: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// As the game's GoToMission: a mission the catalogue does not hold is refused; one it holds is
    /// recorded, and played from the next pass, never inside the caller.
    /// </summary>
    public bool GoToMission(int mission)
    {
        if (!Missions.TryGet(mission, out _))
            return false;
        _asked = mission;
        return true;
    }

    /// <summary>
    /// One pass of the server's loop: the mission asked for brought up, the game loop's frames
    /// until one does not tick (so the level keeps the loop's rate however long a pass takes),
    /// then the session's connections.
    /// </summary>
    public void Pass()
    {
        if (_asked is int asked)
        {
            // Cleared first, so a load that fails is not tried again on every pass.
            _asked = null;
            StartMission(asked);
        }

        ((ManualTimeSource)_guest.Loop.TimeSource).Milliseconds = (int)_clock.ElapsedMilliseconds;
        while (RunFrame())
        {
        }

        _session.Poll();
        _session.Pump(Title);
    }

    /// <summary>Title 1 is replicated as its hosted mission, title 2 as its player.</summary>
    private object Title => (object?)_player ?? _hosted;

    /// <summary>
    /// One frame of the game loop, as the game's TickMission and TickTitlePlayer run it: a ticking
    /// frame's title tick between the session's receiving and its snapshot. Whether it ticked.
    /// </summary>
    private bool RunFrame()
    {
        bool tick = _guest.Loop.RunFrame() == FrameOutcome.Tick;
        if (_level is null)
            return tick;
        bool replicated = tick && Title is IReplicatedTitle;
        if (replicated)
            _session.BeforeTitleTick(Title);
        _hosted.Tick.Run(tick);
        if (replicated)
            _session.AfterTitleTick(Title);
        return tick;
    }

    /// <summary>As the game's StartMission: the players told, the level played before let go, this one loaded.</summary>
    private void StartMission(int id)
    {
        if (!Missions.TryGet(id, out MissionDescriptor? descriptor))
            return;
        _session.AnnounceGoing(id.ToString(CultureInfo.InvariantCulture));
        ReleasePlayedMission();
        _logger.Information(LogCategory, $"Starting {descriptor}.");
        try
        {
            GameLoop loop = _guest.Loop;
            LoadedMission loaded = MissionPreviewLoader.LoadLevel(loop, Missions, _guest.FileSystem, _guest.Resources, _binding.Runtime.Formats, id, _logger,
                out _level, out _);
            LevelTask level = _level;
            GameHost.PrepareArena(_session, level, false, _logger);

            MissionLevelBuild build = new(new LevelUpdateWalker(level), _guest.Session.Services, loaded, level, id, false, _hosted.World);
            LevelSystems<MissionLevelBuild> systems = MissionSystems();
            if (_guest.Session.Services.TryGet(out LevelSystemEdits? edits))
                edits.Apply(systems);
            systems.BuildAll(build);

            // A title with a player of its own makes it over the world the scene stage built.
            _player = _binding.Gameplay?.CreatePlayer(new TitlePlayerRequest(
                new WorldBuildRequest(loaded, level, _guest.Resources, _hosted.World.MagicObjects, _logger, _hosted.World.VehiclePhysics, _guest.Session.Services),
                _built, _guest.Session.Services, Difficulty, Natives: loop.Natives));
            _logger.Information(LogCategory, $"Mission {id} ({descriptor.Name}) runs.");
        }
        catch (Exception ex) when (ex is EngineFatalException or IOException or InvalidDataException)
        {
            _logger.Warning(LogCategory, $"Mission {id} could not be loaded: {ex.Message}");
            ReleasePlayedMission();
        }
    }

    /// <summary>
    /// The host's mission systems by their names, which the title's own are placed among: here
    /// only what they do to the simulation, the scene, its soldiers and the player's bring-up;
    /// what they draw or sound is left out.
    /// </summary>
    private LevelSystems<MissionLevelBuild> MissionSystems()
    {
        MissionState world = _hosted.World;
        LevelSystems<MissionLevelBuild> systems = new LevelSystems<MissionLevelBuild>()
            .Add(HostSystem(MissionSystemNames.Sounds, b => world.Terrain = b.Loaded.Terrain is { IsUsable: true } terrain ? terrain : null!))
            .Add(HostSystem(MissionSystemNames.TestCaptures))
            .Add(HostSystem(MissionSystemNames.Computer))
            .Add(HostSystem(MissionSystemNames.Scene, MissionScene))
            .Add(HostSystem(MissionSystemNames.SceneView))
            .Add(HostSystem(MissionSystemNames.Soldiers, MissionSoldiers))
            .Add(HostSystem(MissionSystemNames.InteractionsView))
            .Add(HostSystem(MissionSystemNames.CamerasView))
            .Add(HostSystem(MissionSystemNames.LightBakes))
            .Add(HostSystem(MissionSystemNames.AlarmsView))
            .Add(HostSystem(MissionSystemNames.Picture, _ =>
            {
                world.Ground ??= world.Terrain;
                world.ForgetPlayer();
                world.StartFreshLife();
            }))
            .Add(HostSystem(MissionSystemNames.Player, b => GameHost.BringPlayerUp(_hosted, b, world.Ground, _logger)))
            .Add(HostSystem(MissionSystemNames.Adornments));
        _hosted.AddMissionSystems(systems);
        return systems;
    }

    private static LevelSystem<MissionLevelBuild> HostSystem(string name, Action<MissionLevelBuild>? build = null) => new(name, build ?? (_ => { }));

    private void MissionScene(MissionLevelBuild b)
    {
        _built = GameHost.BuildWorld(_binding.WorldBuilder, b, _hosted.World, _guest.Resources, _guest.Session.Services, _logger);
        _scene = b.Scene = _built.Scene;
        b.Solids = _hosted.World.Solids;
    }

    private void MissionSoldiers(MissionLevelBuild b)
    {
        MissionState world = _hosted.World;
        GameHost.TakeArenaSoldiers(_session, _guest.FileSystem, _binding.Runtime.Title.Id, b.Loaded, b.LevelRoot, _logger);
        _soldiers?.Dispose();
        SoldierPresentationRequest request = new(_device, _guest.Resources, _logger, world.MagicObjects);
        _soldiers = _binding.Presentation.Presenters.Create<SoldierPresentationRequest, ISoldierBodies>(in request);
        world.AdoptSoldiers(_soldiers!);
        _soldiers?.Load(b.Loaded, b.LevelRoot, world.Ground ?? world.Terrain, b.Solids!.Caster());
    }

    /// <summary>As the game's ReleasePlayedMission, for what a level leaves in the simulation.</summary>
    private void ReleasePlayedMission()
    {
        MissionState world = _hosted.World;
        world.ReleaseRuntimes();
        _hosted.Audio.ForgetCameras();
        _soldiers?.Dispose();
        _soldiers = null;
        _player = null;
        _scene = null;
        _built = default;
        GameHost.ReleaseLevel(world, _guest.Loop, _level);
        _level = null;
    }

    public void Dispose()
    {
        ReleasePlayedMission();
        _device.Dispose();
    }

    // ===== what the mission asks of its host: a host with no player, screen or sound =====
    public IFentaTecLogger Logger => _logger;
    public GameLoop Game => _guest.Loop;
    public VirtualFileSystem FileSystem => _guest.FileSystem;
    public ResourceRegistry Resources => _guest.Resources;
    public TerrainData Terrain => _hosted.World.Terrain;
    public WorldScene Scene => _scene!;
    public IGroundHeightField Ground => _hosted.World.Ground;
    public string GamePath => _binding.DataRoot;
    public int ScriptDifficulty => (int)Difficulty;
    public AiDifficulty Difficulty => AiDifficulty.Normal;
    public string DifficultySource => "from the server's default.";
    public bool PlayCutscenes => false;
    public bool PlayerMode => false;
    public Vector3d? FreeCameraPosition => null;
    public InputState ViewInput => _input;
    public InputState Input => _input;
    public PlayerProfile InputProfile => _profile;
    public bool FailedMenu => false;
    public bool ComputerOpen => false;
    public bool MissionComputer => false;
    public bool MapComputerEnabled => false;
    public (int Width, int Height) ComputerDisplay => (0, 0);
    public bool BodyFollowAllowed => false;
    public bool IsInteractionViewActive => false;
    public bool IsRaining => false;
    public SoundSystem? SoundOutput => null;
    public bool ImpactEffectsWanted => false;
    public bool BloodWanted => false;

    /// <summary>Title 2's mission hands its tick on here: the player, who runs the level, takes it with no input.</summary>
    public bool TickTitlePlayer()
    {
        if (_player is null)
            return false;
        _player.Tick(default);
        return true;
    }

    public ComputerPointerInput TakeComputerInput() => default;
    public QvmValue? HostNative(string name, ScriptArguments arguments) => null;
    public bool IsKeyDown(KeyCode key) => false;
    public void TerrainRowRead(int? row) => _hosted.World.TerrainMaterialRow = row;
    public void EndStage(string what) { }
    public void StopCutsceneSounds() { }
    public void CutsceneSound(CutsceneSoundEvent sound) { }
    public void StepWeather() { }
    public void SoundVehicles(IEnumerable<VehicleSoundSource> engines, IEnumerable<VehicleGunSound> guns) { }
    public void ComputerChanged(bool open) { }
    public void CheatWeaponsGranted() { }
    public void PresentPlayerImpacts() { }
    public void StepWorldEffects() { }
    public void StepScreen() { }
    public void ApplyTestWrites() { }
    public void FollowCorpse(Vector3d centre) { }
    public void FollowTeammate(Vector3d eye, float yaw, float pitch) { }
    public void BeginInteractionView(Vector3d origin, float facing, WorldRayCast? walls) { }
    public void FollowInteractionView(Vector3d origin) { }
    public void TickInteractionView() { }
    public void ResetInteractionView() { }
    public void CloseTick() { }
    public void WeaponDropped(LoadedMission loaded, GunPickup pickup) { }
    public void PlayDefinition(string name, Vector3d? positionInUnits = null, int priority = 0) { }
    public void PlayDefinition(string name, Vector3d positionInUnits, int priority) { }
    public void BeginDeathCamera(Vector3d position, float facing, WorldRayCast? walls) { }
    public void GlassShatter(WorldPlacement placement, Vector3d atUnits) { }
    public void SpawnImpactBurst(in WorldRayHit hit) { }
}
