using FentaTec.Core.Numerics;
using FentaTec.Engine.Titles;
using FentaTec.Formats.Animation;
using FentaTec.Game.Ai;
using FentaTec.Game.Hosting;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Computer;
using FentaTec.Game.Igi1.Multiplayer;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.Rendering;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// IGI's mission state, its one own player, its mission runtime, and what its
/// interpreter means against them.
///
/// <para>A director holds one as its <see cref="MissionState"/>, its interpreter's
/// object methods answer by it, and the IGI host reads it back while it runs.</para>
/// </summary>
public sealed class MissionWorld : MissionState, IInspectableMission
{
    private readonly MineFieldWaits _mineWaits;

    public MissionWorld()
    {
        // Built here because it reads this world's mine fields at level start and reset.
        _mineWaits = new MineFieldWaits(this);
    }

    /// <summary>The level's cutscene clock.</summary>
    public CutsceneRuntime? Cutscenes { get; set; }

    /// <summary>The level's cutscene expressions, which keep their state across the level.</summary>
    public LevelExpressionRuntime? LevelExpressions => Cutscenes?.Expressions;

    /// <inheritdoc />
    public override LevelExpressionRuntime? Expressions => LevelExpressions;

    /// <summary>
    /// The objectives a level's script has announced. Absent where no start has
    /// run against it.
    /// </summary>
    public MissionObjectiveRuntime? Objectives { get; set; }

    /// <inheritdoc />
    public override IPlacementObjects? Placements => _placements ??= new Igi1PlacementObjects(this);
    private Igi1PlacementObjects? _placements;

    /// <inheritdoc />
    public override IPlacementVariant? PlacementVariants => Interactions;

    /// <inheritdoc />
    public override IMissionCutscenes? Scenes => Cutscenes;

    /// <inheritdoc />
    public override IMissionObjectives? Progress => Objectives;
    IReadOnlyList<PlacedDoor>? IInspectableMission.Doors => Doors?.Doors;
    IReadOnlyList<PlacedElevator>? IInspectableMission.Elevators => Elevators?.Elevators;
    IReadOnlyList<WorldInteraction>? IInspectableMission.Interactions => Interactions?.Items;
    IReadOnlyList<GunPickup>? IInspectableMission.GunPickups => GunPickups?.Items;
    IReadOnlyList<GenericPickup>? IInspectableMission.GenericPickups => GenericPickups?.Items;
    IReadOnlyList<AlarmSpeaker>? IInspectableMission.AlarmSpeakers => AlarmSpeakers?.Speakers;
    IReadOnlyList<SecurityCamera>? IInspectableMission.SecurityCameras => SecurityCameras?.Cameras;

    /// <summary>The level's doors.</summary>
    public DoorRegistry? Doors { get; set; }

    /// <summary>The level's elevators.</summary>
    public ElevatorRegistry? Elevators { get; set; }

    /// <summary>The level's interactions.</summary>
    public WorldInteractionRegistry? Interactions { get; set; }

    /// <summary>The guns lying in the level.</summary>
    public GunPickupRegistry? GunPickups { get; set; }

    /// <summary>The level's other pickups.</summary>
    public GenericPickupRegistry? GenericPickups { get; set; }

    /// <summary>The level's alarm speakers.</summary>
    public AlarmSpeakerRegistry? AlarmSpeakers { get; set; }

    /// <summary>The level's breakable objects.</summary>
    public DestructibleObjectRegistry? Destructibles { get; set; }

    /// <summary>The level's security cameras.</summary>
    public SecurityCameraRegistry? SecurityCameras { get; set; }

    /// <summary>The level's rotating objects.</summary>
    public RotatingObjectRegistry? RotatingObjects { get; set; }

    /// <inheritdoc />
    public override IReadOnlyList<GunPickup>? LyingGuns => GunPickups?.Items;

    /// <inheritdoc />
    public override IReadOnlyList<SecurityCamera>? StatusCameras => SecurityCameras?.Cameras;

    /// <inheritdoc />
    public override IReadOnlyList<WorldGlow> AlarmFlares(Vector3d eyeUnits, float tickFraction)
    {
        var speakers = AlarmSpeakers;
        var reflectors = speakers?.Reflectors;
        // Both speakers and their reflectors must be present and non-empty; otherwise an empty
        // list is returned, never null.
        return (reflectors is not null && reflectors.Count > 0)
            ? speakers!.ReflectorFlares(eyeUnits, tickFraction)
            : [];
    }

    /// <summary>
    /// The framed cutscene content shown now, absent while the intro skip holds
    /// it back this frame.
    /// </summary>
    /// <inheritdoc />
    public override CutsceneFrame? CutsceneFrameShown => !IntroSkipPending ? Cutscenes?.Frame : null;

    /// <summary>
    /// The level's alarms and breakables, which the intro skip releases.
    /// </summary>
    /// <inheritdoc />
    public override void ReleaseAlarmsAndDestructibles()
    {
        // Only these two are dropped; the remaining registries stay until the runtimes or the
        // world are released.
        AlarmSpeakers = null;
        Destructibles = null;
    }

    /// <inheritdoc />
    public override void ReleaseRuntimes()
    {
        // Objectives are released before the reference is dropped, so their own release runs once,
        // then the base class releases its part last.
        Objectives?.Release();
        Objectives = null;
        Cutscenes = null;
        SecurityCameras = null;
        base.ReleaseRuntimes();
    }

    /// <summary>
    /// The level's ambient areas, retail's ambient queue: its boxes and radii with
    /// the sounds they repeat, heard against the listener.
    /// </summary>
    public AmbientAreaRegistry? Ambience { get; set; }

    /// <summary>The listener's world position in engine units, for an ambient area's inward side.</summary>
    public Vector3d? AmbienceListener { get; set; }

    /// <inheritdoc />
    public override bool IsPlayerDead { get => PlayerLife.IsDead; set => PlayerLife.IsDead = value; }

    /// <summary>The soldier the player's aim snaps to, supplied by the host.</summary>
    public Func<SoldierEnemy>? CurrentEnemy { get; set; }

    /// <summary>The level's posted guards' shared rounds, supplied by the host that ticks them.</summary>
    public GuardRounds? GuardRounds { get; set; }

    /// <summary>A hit on a window pane at a point, supplied by the host; false where no window is hit.</summary>
    public Func<RetailGlassPane, Vector3d, bool>? TouchGlass { get; set; }

    /// <summary>The smoke the level's blowers release, advanced with the world.</summary>
    public Igi1SmokePlumes? SmokePlumes { get; set; }

    /// <inheritdoc />
    protected override IEnumerable<ILevelReset?> LevelParts =>
    [
        Elevators,
        Doors,
        Interactions,
        GunPickups,
        GenericPickups,
        AlarmSpeakers,
        Destructibles,
        SecurityCameras,
        RotatingObjects,
        Objectives,
        RetailWorld as ILevelReset,
        _mineWaits,
    ];

    // The mine fields' time-outs to their levels' authored periods, IGI's side of
    // the level restart, the way its elevator lifts and doors return.
    private sealed class MineFieldWaits(MissionWorld world) : ILevelReset
    {
        private int[] _start = [];

        /// <summary>
        /// Snapshots each field's pause at level start so a restart can put it back.
        /// </summary>
        public void MarkLevelStart() =>
            _start = [.. world.MineFields.Select(f => f.Pause)];

        public void ResetToLevelStart(ObjectCollisionIndex solids)
        {
            // Bounded by both counts, so fields added or removed since the snapshot neither throw
            // nor get a stale value.
            for (var index = 0; index < world.MineFields.Count && index < _start.Length; index++)
            {
                world.MineFields[index].Pause = _start[index];
            }
        }
    }

    /// <summary>The script's mine fields.</summary>
    public IReadOnlyList<Igi1MineFieldTask> MineFields { get; set; } = [];

    /// <summary>The scripted operations on a mine field's op-2, for the handlers the core leaves.</summary>
    public LevelExpressionRuntime? MineFieldExpressions { get; set; }

    /// <summary>The level's scripted soldiers over their routes.</summary>
    public SoldierSimulation? Soldiers { get; set; }

    /// <summary>
    /// The player task's body as a hostile's target where there is no player camera,
    /// unless it is IGI's own player body; otherwise nothing.
    /// </summary>
    public IHumanBodyState? PlayerStandIn =>
        Player is null && ((HumanTask?)PlayerTask)?.Body is { } body && body is not Igi1PlayerBody ? body : null;

    /// <summary>The level's car world, where it has one.</summary>
    public IRetailCarWorld? RetailWorld { get; set; }

    /// <summary>The player's own camera and body, absent where the level has none.</summary>
    public PlayerCamera? Player { get; set; }

    /// <summary>The player's task.</summary>
    public HumanPlayerTask? PlayerTask { get; set; }

    /// <summary>
    /// The player's own events: the rounds and harm that reach him, which a standing-in player
    /// with no task takes here. Set by the gameplay once the harm is made.
    /// </summary>
    public Igi1PlayerEvents? PlayerEvents { get; set; }

    /// <summary>
    /// Who's running the confrontation's randoms. A named stream per player is how every watcher
    /// reruns the same shots on their own tick.
    /// </summary>
    public MissileRandom MissileStream { get; } = new();

    /// <summary>The level's network players.</summary>
    public List<Igi1NetworkPlayer> NetworkPlayers { get; } = [];

    /// <summary>
    /// The other players shown here as bodies. Empty off a network.
    /// </summary>
    public List<Igi1NetworkPlayer> ShownPartners { get; } = [];

    /// <summary>
    /// The players shown moving: the shown partners on a watching client, the
    /// network players otherwise.
    /// </summary>
    public IReadOnlyList<Igi1NetworkPlayer> Partners => CoopClient ? ShownPartners : NetworkPlayers;

    /// <summary>Each named partner's body, for a soldier's AI to know. Null where there are none.</summary>
    public Func<IReadOnlyList<PartnerBody>>? PartnerBodies { get; set; }

    /// <summary>The player's own time in the level, on the network's clock.</summary>
    public long PlayerTicks { get; set; }

    /// <summary>Whether this client watches a network's game rather than running one.</summary>
    public bool CoopClient { get; set; }

    /// <summary>
    /// The projectiles other players fire, shown here.
    /// </summary>
    public List<ShownProjectile> ShownProjectiles { get; } = [];

    /// <summary>What shot the player, for the reaction a node set off.</summary>
    public int ImpactSource { get; set; }

    /// <summary>
    /// Another player's reaction, animating their body: their death, or the hurt
    /// they take and give back. Off a network, nothing.
    /// </summary>
    public Action<Igi1NetworkPlayer>? PartnerRan { get; set; }

    /// <summary>An E prompt waiting at the player, the host's case, absent where none is.</summary>
    public PromptOffer? OfferedPrompt { get; set; }

    /// <summary>
    /// The sources of prompts the level offers the player, each asked for the
    /// prompt it holds now.
    /// </summary>
    public List<Func<PromptOffer?>> PromptOffers { get; } = [];

    /// <summary>Work run before the player updates.</summary>
    public List<Action> BeforePlayerUpdate { get; } = [];

    /// <summary>
    /// Work run once a tick has ended.
    /// </summary>
    public List<Action> TickEnded { get; } = [];

    /// <summary>Whether a cutscene is taking the game's picture over right now.</summary>
    public ViewTakeover? ViewTakeover { get; set; }

    /// <summary>Whether the partner group's own AI ticked this frame.</summary>
    public bool PartnersTicked { get; set; }

    /// <summary>
    /// The mission computer, which takes the player's input while it is open,
    /// answering the keys of its screen against the level's own state.
    /// </summary>
    public Igi1Computer? Computer { get; set; }

    /// <summary>The level's overrides of the soldier tuning its class leaves unsaid, per mission.</summary>
    public HumanAiConfigRegistry? AiConfig { get; set; }

    /// <summary>The level's timed body overrides, the ACTIVEANIMATIONS block the AI path owns.</summary>
    public AnimTriggerRegistry? AnimationTriggers { get; set; }

    /// <summary>The level's event watch.</summary>
    internal Igi1EventWatch? EventWatch { get; set; }

    /// <summary>Clears the player's grenades, missiles and launcher rounds and the vehicles' missiles.</summary>
    public void ClearTransientProjectiles()
    {
        Player?.Grenades.Clear();
        Player?.Missiles.Clear();
        // Vehicle missiles clear even with no player; the player's own lists clear only when a
        // player exists.
        VehicleMissiles.Clear();
        Player?.M203.Clear();
    }

    /// <summary>Advances the vehicles' missiles against the world and the player's body.</summary>
    public void TickVehicleMissiles()
    {
        var player = Player;
        if (player is null)
        {
            // With no player there is no body to hit, so vehicle missiles do not advance at all
            // this tick.
            return;
        }

        var trace = Trace;
        MissileWorldTraceCast? cast;
        // The full world trace is preferred; the effect-wall ray is the fallback, and with neither
        // the missiles fly with no world cast.
        if (trace is not null)
        {
            cast = (LiveMissile missile, Vector3d from, Vector3d to, out WorldTraceHit hit) =>
            {
                var request = new WorldTraceRequest(
                    from, to, WorldTraceMask.All, missile.CollisionOwner, null, false, false, null, false);
                return trace(ref request, out hit);
            };
        }
        else if (EffectWalls is { } effectWalls)
        {
            cast = (LiveMissile missile, Vector3d from, Vector3d to, out WorldTraceHit hit) =>
            {
                var struck = effectWalls(from, to, out var rayHit);
                if (struck)
                {
                    var request = new WorldTraceRequest(
                        from, to, WorldTraceMask.All, null, null, false, false, null, false);
                    // Effect walls carry no owner or name, so the hit is reported as a plain wall.
                    hit = WorldTraceHit.FromRayHit(ref request, ref rayHit, WorldTraceHitKind.StaticObject, null, "", null);
                }
                else
                {
                    hit = default;
                }
                return struck;
            };
        }
        else
        {
            cast = null;
        }

        VehicleMissiles.TickWithMissileContext(
            cast,
            (Vector3d from, Vector3d to, out HumanHit hit) =>
            {
                hit = default;
                // A dead player can no longer be struck.
                if (PlayerLife.Health.IsDead)
                {
                    return false;
                }
                // The soldiers' body test goes first; the plain human cast runs only when it
                // misses or there are no soldiers.
                if (Soldiers?.TryHitPlayerBody(from, to, player.Body.Position, player.Body.Yaw, out hit) ?? false)
                {
                    return true;
                }
                // Facing from yaw: yaw 0 faces +Y, and a quarter turn faces -X.
                var facing = new Vector3f(-MathF.Sin(player.Body.Yaw), MathF.Cos(player.Body.Yaw), 0f);
                return HumanHitTest.TryCast(from, to, player.Body.Position, facing, null, out hit, 0d);
            });
    }

    /// <summary>Adopt <see cref="MissionState.AdoptTitleServices"/> with the level's animation triggers and AI tuning.</summary>
    /// <inheritdoc />
    public override void AdoptTitleServices(IServiceCatalog services)
    {
        base.AdoptTitleServices(services);
        AnimationTriggers = services.TryGet<AnimTriggerRegistry>(out var triggers) ? triggers : null;
        AiConfig = services.TryGet<HumanAiConfigRegistry>(out var config) ? config : null;
    }

    /// <summary>The presenter of the level's soldiers, held among the world's bodies.</summary>
    public ISoldierPresenter? SoldierPresenter { get; private set; }

    /// <summary>The player's life; see <see cref="Igi1PlayerLife"/>.</summary>
    public Igi1PlayerLife PlayerLife { get; } = new Igi1PlayerLife();

    /// <summary>Adopt <see cref="MissionState.ResetPlayerLife"/> with the player's life.</summary>
    /// <inheritdoc />
    public override void ResetPlayerLife(int difficulty)
    {
        base.ResetPlayerLife(difficulty);
        PlayerLife.Reset(difficulty);
    }

    /// <summary>Starts the player's life afresh at the player's difficulty.</summary>
    /// <inheritdoc />
    public override void StartFreshLife()
    {
        base.StartFreshLife();
        PlayerLife.StartFresh(PlayerDifficulty);
    }

    /// <inheritdoc />
    public override bool HasOwnPlayer => Player is not null;

    public int MissionId { get; set; }

    /// <inheritdoc />
    public override MissileSimulation? PlayerMissiles => Player?.Missiles;

    /// <inheritdoc />
    public override void SetPlayerComputerOpen(bool open) => Player?.SetMapComputerOpen(open);

    /// <inheritdoc />
    public override void ForgetPlayer() => Player = null;

    /// <summary>A bare level's saves used and times reloaded, which the completion banner names whenever it isn't 0/0.</summary>
    public int SavesUsed { get; set; }

    /// <summary>How many times the player reloaded a save.</summary>
    public int GameLoads { get; set; }

    /// <inheritdoc />
    public override void AdoptSoldiers(ISoldierBodies bodies)
    {
        // The old presenter leaves the body list first so adopting again never leaves two
        // presenters in it.
        if (SoldierPresenter is not null)
        {
            Bodies.Remove(SoldierPresenter);
        }
        SoldierPresenter = bodies as ISoldierPresenter;

        Soldiers = SoldierPresenter?.Simulation;
        if (Soldiers is not null)
        {
            // The new simulation is handed the world's Joined value on adoption.
            Soldiers.Joined = Joined;
        }
        if (SoldierPresenter is not null)
        {
            Bodies.Add(SoldierPresenter);
        }
    }

    /// <summary>The world's, on the level reset and on its own release.</summary>
    public override void ReleaseWorld()
    {
        // on a level reset as on a leaving one.
        NetworkPlayers.Clear();
        // The network state is cleared on every release, so a reset level starts off the network
        // until joined again.
        ShownPartners.Clear();
        ShownProjectiles.Clear();
        PartnerBodies = null;
        PartnerRan = null;
        CoopClient = false;

        Soldiers = null;
        SoldierPresenter = null;

        Player = null;
        PlayerTask = null;
        Destructibles = null;

        Doors = null;
        Elevators = null;
        Interactions = null;
        GunPickups = null;
        GenericPickups = null;

        // The base release runs last, after this world's own references are dropped.
        base.ReleaseWorld();
    }
}
