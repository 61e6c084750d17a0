using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Ai;
using FentaTec.Game.Ai;
using FentaTec.Game.Hosting;
using FentaTec.Game.Level;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Core.Graphics;

namespace FentaTec.Host;

/// <summary>
/// A module's own gameplay as the host's mission. The module makes its player and declares the
/// input routed to it; it brings no level body of the host's kind, so the world is a bare
/// <see cref="MissionState"/>; the tick hands on to the module's player, which runs the level, and
/// the soldiers, sounds, impacts and player bring-up have nothing of their own to do. The one
/// system it adds gives the level its text.
/// </summary>
internal sealed class TitleMission(IMissionHostServices services, ITitleGameplay gameplay)
    : IHostedMission, IMissionGameplay, IMissionTick, IMissionSetup, IMissionAudio, IMissionCries, IMissionImpacts,
        IPlayerBringUp
{
    private readonly ITitleGameplay _gameplay = gameplay ?? throw new ArgumentNullException(nameof(gameplay));

    public MissionState World { get; } = new();

    public IMissionTick Tick => this;
    public IMissionSetup Setup => this;
    public IMissionAudio Audio => this;
    public IMissionCries Sounds => this;
    public IMissionImpacts Impacts => this;

    /// <summary>The module's player, made by the module itself.</summary>
    public ITitlePlayer CreatePlayer(in TitlePlayerRequest request) => _gameplay.CreatePlayer(request);

    public IReadOnlyList<TitleInputBinding> InputBindings => _gameplay.InputBindings;

    public void Prefetch()
    {
    }

    /// <summary>The module stands its player up itself when it makes it, so the bring-up stands no one.</summary>
    public IPlayerBringUp NewPlayerSetup() => this;

    /// <summary>
    /// The level's text, under the name the host's scene stage waits for: the level's own string
    /// resources first, then the menu table's.
    /// </summary>
    public void AddMissionSystems(LevelSystems<MissionLevelBuild> systems)
    {
        ArgumentNullException.ThrowIfNull(systems);
        systems.InsertBefore(MissionSystemNames.TestCaptures, new LevelSystem<MissionLevelBuild>(MissionSystemNames.Cutscenes,
            b =>
            {
                var resources = ((IMissionSetupHost)services).Resources;
                b.MissionText = new MissionStringResolver(resources, new MenuStringTable(resources));
            }));
    }

    // The level body's tick: the module's player ticks its own level, once a tick.
    public void Run(bool tick)
    {
        if (!tick)
        {
            return;
        }

        World.PlayerTicked = false;
        services.TickTitlePlayer();
    }

    public void ResetReports()
    {
    }

    public void ResetClimbs()
    {
    }

    public void BreakIntoOutro()
    {
    }

    public void AttachToLevelWalk(GameTask levelRoot)
    {
    }

    public AreaPlayer AreaPlayerNow() => new(null, 0, null, false);

    // The host's own soldiers, cameras and vehicles: a module has none of the host's kind.
    public bool HasSoldiers => false;

    public void BuildInteractions(LoadedMission loaded, LevelTask levelRoot, ObjectCollisionIndex solids, IReadOnlyList<WorldPlacement>? placements = null)
    {
    }

    public WorldTraceCast BuildCameras(LevelTask levelRoot, WorldScene scene, ObjectCollisionIndex solids, TerrainData terrain)
        => (in WorldTraceRequest _, out WorldTraceHit hit) =>
        {
            hit = default;
            return false;
        };

    public Dictionary<int, GraphFile> ReadNavGraphs(LoadedMission loaded, LevelTask levelRoot, string gamePath, IReadOnlyList<WorldPlacement>? placements = null)
        => [];

    public void AnimateSoldiers(LevelTask levelRoot, WorldScene scene, WorldTraceCast worldTrace, Dictionary<int, GraphFile> graphs, AiDifficulty difficulty, string difficultySource)
    {
    }

    public void BuildVehicles(LoadedMission loaded, LevelTask levelRoot, int id, WorldScene scene, ObjectCollisionIndex solids)
    {
    }

    // The level body's sounds and impacts: the module plays its own.
    public void OnDeviceOpened()
    {
    }

    public void ResetForMission()
    {
    }

    public void ForgetAmbience()
    {
    }

    public void ForgetCameras()
    {
    }

    public void ForgetSirens()
    {
    }

    public void PlayPlayerImpacts()
    {
    }

    public void PlayRicochet(Vector3d position)
    {
    }

    public void Reset(int mistFrames)
    {
    }

    public void ConnectSoldiers()
    {
    }

    void IMissionImpacts.Tick()
    {
    }

    public void SpawnPlayerImpacts()
    {
    }

    public void Register(ConsoleSystem console, Func<Camera3D> eye, IFentaTecLogger logger)
    {
    }

    // The bring-up: the module's player is made and placed by CreatePlayer, so none is stood here.
    public WeaponTypeRegistry Weapons => World.WeaponTypes;

    public void Begin(LoadedMission loaded, LevelTask levelRoot, ObjectCollisionIndex solids, MissionStringResolver missionText)
    {
    }

    public void ArmVehicles(LoadedMission loaded, LevelTask levelRoot)
    {
    }

    public void Configure()
    {
    }

    public bool UseViewRig() => false;

    public bool CarryDeclaredLoadout(LevelTask levelRoot, out bool carried)
    {
        carried = false;
        return false;
    }

    public void ConnectSoldiers(Action<Vector3d>? deflected)
    {
    }

    public bool Stand(LevelTask levelRoot, IGroundHeightField? ground, ObjectCollisionIndex solids, Vector3d? opening, float openingYaw, out PlayerSpawnPoint spawn)
    {
        spawn = default;
        return false;
    }
}
