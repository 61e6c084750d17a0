using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Engine.Titles;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Player;
using GarnoVik.Game.Weapons;

namespace GarnoVik.Game.World;

/// <summary>
/// The live state of one loaded mission: its registries, collision, player life and per-tick flags,
/// released in parts by ReleaseRuntimes and ReleaseWorld.
/// </summary>
public class MissionState : IInspectableMission
{
    public DoorRegistry? Doors { get; set; }

    public ElevatorRegistry? Elevators { get; set; }

    public WorldInteractionRegistry? Interactions { get; set; }

    public GunPickupRegistry? GunPickups { get; set; }

    public GenericPickupRegistry? GenericPickups { get; set; }

    public AlarmSpeakerRegistry? AlarmSpeakers { get; set; }

    public DestructibleObjectRegistry? Destructibles { get; set; }

    public SecurityCameraRegistry? SecurityCameras { get; set; }

    public RotatingObjectRegistry? RotatingObjects { get; set; }

    /// <summary>
    /// The current intro cutscene.
    /// </summary>
    public CutsceneRuntime? Cutscenes { get; set; }

    /// <summary>
    /// A skip was requested before the first frame was shown.
    /// </summary>
    public bool IntroSkipPending { get; set; }

    /// <summary>
    /// The cutscene frame the user sees; none while an intro skip is pending.
    /// </summary>
    public CutsceneFrame? CutsceneFrameShown => IntroSkipPending ? null : Cutscenes?.Frame;

    /// <summary>
    /// The mission's objectives: the log's entries with their showing and
    /// complete booleans. Null before the runtime materialises a briefing.
    /// </summary>
    public MissionObjectiveRuntime? Objectives { get; set; }

    /// <summary>
    /// Picks the damage scale for every player health built by ResetPlayerLife and StartFreshLife.
    /// </summary>
    public int PlayerDifficulty { get; set; }

    /// <summary>
    /// What the player's bar is filled against: the difficulty scales the
    /// damage the player takes, not how much they have.
    /// </summary>
    public float PlayerMaximumHealth { get; set; }

    public HumanHealth? PlayerHealth { get; set; }

    public bool IsPlayerDead { get; set; }

    /// <summary>
    /// A tick value; compared against the tick clock, not a duration.
    /// </summary>
    public int PlayerHitQuietUntil { get; set; }

    /// <summary>
    /// Whether the Soldiers entity group was typed walk. Then the Man tasks
    /// are kept as the bodies' plans rather than run on a task of their own.
    /// </summary>
    public bool SoldiersInWalk { get; set; }

    /// <summary>
    /// Whether the Elevators entity group was typed walk, which keeps the
    /// lifts out of the preload and off the update.
    /// </summary>
    public bool ElevatorsInWalk { get; set; }

    /// <summary>
    /// Whether the Cameras entity group was typed walk, which keeps the
    /// cameras and anything they drive out of the preload and off the
    /// update.
    /// </summary>
    public bool CamerasInWalk { get; set; }

    /// <summary>
    /// Whether the Man that follows level.playerCreate's stub was typed
    /// walk. The player's update is kept as the stub's plan rather than
    /// run as a task of its own.
    /// </summary>
    public bool PlayerInWalk { get; set; }

    /// <summary>
    /// Set once a tick has driven the player, so the soldiers can tell on
    /// their own tick whether the player ran before them.
    /// </summary>
    public bool PlayerTicked { get; set; }

    /// <summary>
    /// Set once a tick has driven the interactions of the player's room,
    /// so a player running before the soldiers on a cycle leaves theirs
    /// to the player.
    /// </summary>
    public bool InteractionsTickedByPlayer { get; set; }

    /// <summary>
    /// The level's solids. Null while none are loaded, in which case nothing
    /// collides against them.
    /// </summary>
    public ObjectCollisionIndex? Solids { get; set; }

    /// <summary>
    /// The root the mission node is parented under when it loads. A class
    /// attaches tasks to it directly, so they run with the rest of the level.
    /// </summary>
    public LevelTask? LevelRoot { get; set; }

    /// <summary>
    /// The level's terrain height field, or null on a site level.
    /// </summary>
    public TerrainData? Terrain { get; set; }

    /// <summary>
    /// The level's ground height and material for anything that walks it:
    /// the terrain, or on a site level the tile it holds within.
    /// </summary>
    public IGroundHeightField? Ground { get; set; }

    /// <summary>
    /// The level's solid geometry and ground together, which is what a walk
    /// against its bounce response tests.
    /// </summary>
    public LevelCollision Collision
    {
        get
        {
            // Rebuilt only when one of its four inputs has changed, by reference or value, so
            // repeated reads reuse one instance and a swapped solid, terrain or ground set shows
            // up on the next read.
            if (!ReferenceEquals(_collision.Solids, Solids)
                || !ReferenceEquals(_collision.Terrain, Terrain)
                || !ReferenceEquals(_collision.Ground, Ground)
                || _collision.TerrainMaterialRow != TerrainMaterialRow)
                _collision = new LevelCollision(Solids, Terrain, Ground, TerrainMaterialRow);
            return _collision;
        }
    }

    private LevelCollision _collision = LevelCollision.Empty;

    /// <summary>
    /// The terrain's material row, empty when it carried none.
    /// </summary>
    public int? TerrainMaterialRow { get; set; }

    /// <summary>
    /// What a ray or a path walk hits: the level's solid geometry and ground.
    /// </summary>
    public WorldTraceCast? Trace => Collision.Trace;

    /// <summary>
    /// What a round takes its effects and bounces from: the level's solids
    /// and surfaces, without its ground.
    /// </summary>
    public WorldRayCast? EffectWalls => Collision.EffectWalls;

    /// <summary>
    /// What a droplet takes its effects, bounces and blocks from: the level's
    /// solids and surfaces without its ground, and without a vehicle's body.
    /// </summary>
    public WorldRayCast? DropletWalls => Collision.DropletWalls;

    /// <summary>
    /// The vehicle a round must not report a hit on, for as long as its shot
    /// still deals damage. Null once the shot is spent, when it is cleared.
    /// </summary>
    public GameTask? VehicleRoundOwner { get; set; }

    /// <summary>
    /// Called once a round has connected, with the point struck, the entity
    /// and placement struck (null for the terrain or a wall), and the round's
    /// damage. The missions attach their damage response to this.
    /// </summary>
    public Action<Vector3d, GameTask?, WorldPlacement?, float>? RoundContact { get; set; }

    /// <summary>
    /// Collects the rotating scenery for this world.
    /// </summary>
    public IPlacementSpin? Spins { get; set; }

    /// <summary>
    /// The magic objects for this world, adopted from the title's services.
    /// </summary>
    public MagicObjectRegistry? MagicObjects { get; set; }

    /// <summary>
    /// A world-level registry adopted by reference during a title-aware load.
    /// </summary>
    public VehiclePhysicsRegistry? VehiclePhysics { get; set; }

    /// <summary>
    /// The collision materials for this world. Null until it has been built.
    /// </summary>
    public GameMaterialRegistry? Materials { get; set; }

    /// <summary>
    /// The ammo types. Null until they are loaded.
    /// </summary>
    public AmmoTypeRegistry? AmmoTypes { get; set; }

    /// <summary>
    /// Loaded player weapons. Null until they are loaded.
    /// </summary>
    public WeaponTypeRegistry? WeaponTypes { get; set; }

    /// <summary>
    /// The random source every shot's dispersion is drawn from.
    /// </summary>
    public Random? ShotRandom { get; set; }

    /// <summary>
    /// Clears the per-run state that the mission scripts built, leaving the world geometry and
    /// registries to ReleaseWorld.
    /// </summary>
    public void ReleaseRuntimes()
    {
        // Released before it is dropped so its own hold is let go first.
        Objectives?.Release();
        Objectives = null;
        Cutscenes = null;
        IntroSkipPending = false;
        SoldiersInWalk = false;
        PlayerInWalk = false;
        ElevatorsInWalk = false;
        CamerasInWalk = false;
        SecurityCameras = null;
    }

    /// <summary>
    /// A service missing from the catalogue sets its property to null, so stale registries from an
    /// earlier title never survive.
    /// </summary>
    public virtual void AdoptTitleServices(IServiceCatalog services)
    {
        ArgumentNullException.ThrowIfNull(services);
        MagicObjects = services.TryGet(out MagicObjectRegistry? magic) ? magic : null;
        VehiclePhysics = services.TryGet(out VehiclePhysicsRegistry? vehicle) ? vehicle : null;
    }

    /// <summary>
    /// Starts a new player at full health 1, fixing the difficulty that later lives reuse.
    /// </summary>
    public virtual void ResetPlayerLife(int difficulty)
    {
        PlayerDifficulty = difficulty;
        PlayerMaximumHealth = 1f;
        PlayerHealth = new HumanHealth(
            HumanHitZoneTable.Player,
            PlayerMaximumHealth) { DamageScale = HumanHealth.DifficultyDamageScale(PlayerDifficulty) };
        IsPlayerDead = false;
        DamageFlash = new HumanDamageFlash();
    }

    /// <summary>
    /// Unlike ResetPlayerLife, keeps the difficulty and maximum already set; only call after
    /// ResetPlayerLife has set them.
    /// </summary>
    public virtual void StartFreshLife()
    {
        PlayerHealth = new HumanHealth(
            HumanHitZoneTable.Player,
            PlayerMaximumHealth) { DamageScale = HumanHealth.DifficultyDamageScale(PlayerDifficulty) };
        IsPlayerDead = false;
        DamageFlash = new HumanDamageFlash();
    }

    public virtual void ForgetPlayer()
    {
    }

    public virtual void AdoptSoldiers(ISoldierBodies bodies)
    {
    }

    /// <summary>
    /// Drops the level's geometry and registries; runtime flags are left to ReleaseRuntimes.
    /// </summary>
    public virtual void ReleaseWorld()
    {
        Bodies.Clear();
        Joined.Clear();
        // Menus are turned back on here so a world released with them disabled does not leave them
        // off.
        MenusEnabled = true;
        TerrainMaterialRow = null;
        Solids = null;
        LevelRoot = null;
        Destructibles = null;
        Materials = null;
        Doors = null;
        Elevators = null;
        Interactions = null;
        GunPickups = null;
        GenericPickups = null;
        VehicleMissiles.Clear();
    }

    public float PlayerDeltaTranslationScale { get; set; } = 1.75f;

    public LevelBodies Bodies { get; } = new();

    /// <summary>
    /// The riders that have been put with their vehicles, so the walk does not
    /// ride the same one twice while no task has been mounted on it yet.
    /// </summary>
    public LevelJoiners Joined { get; } = new();

    /// <summary>
    /// Whether the menus are enabled; set again when the world is released.
    /// </summary>
    public bool MenusEnabled { get; set; } = true;

    /// <summary>
    /// The missiles a vehicle has fired, each run in turn until it is spent.
    /// </summary>
    public MissileSimulation VehicleMissiles { get; } = new();

    /// <summary>
    /// The random source for sounds, seeded with one.
    /// </summary>
    public IgiRandom SoundRandom { get; } = new(1u);

    /// <summary>
    /// Null until ResetPlayerLife or StartFreshLife first runs; reading it earlier gives null.
    /// </summary>
    public HumanDamageFlash DamageFlash { get; set; } = null!;
}
