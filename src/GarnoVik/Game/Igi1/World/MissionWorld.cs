using GarnoVik.Core.Numerics;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Igi1.Ai;
using GarnoVik.Game.Igi1.Computer;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Igi1.Weapons;
using GarnoVik.Game.Player;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Igi1.World;

/// <summary>
/// The live level: what the engine's own <see cref="MissionState"/> says a level is, plus
/// this game's player, soldiers, glass, smoke and mine fields. Exactly one per level.
/// </summary>
public sealed class MissionWorld : MissionState
{
    /// <summary>The loaded <c>AMBIENCE</c> declarations, at engine distance.</summary>
    public AmbientAreaRegistry Ambience
    {
        get;
        set;
    } = null!;

    /// <summary>Where the player stood when the ambience was last enumerated, so the bed
    /// moves with them rather than being computed once at load.</summary>
    public Vector3d? AmbienceListener
    {
        get;
        set;
    }

    /// <summary>The enemy soldier the player's weapon is on, as the host measured it at the
    /// trigger pull.</summary>
    public Func<SoldierEnemy?> CurrentEnemy
    {
        get;
        set;
    }

    /// <summary>What a live projectile does when its trace says it struck a soldier.
    /// Null outside a level whose <see cref="SoldierPresenter"/> is live.</summary>
    public GuardRounds? GuardRounds
    {
        get;
        set;
    }

    /// <summary>How a retail glass pane answers when a projectile or a foot finds it.
    /// Null outside a level.</summary>
    public Func<RetailGlassPane, Vector3d, bool>? TouchGlass
    {
        get;
        set;
    }

    /// <summary>The live smoke grenades: what a thrown <c>smgr</c> found when its fuse lapsed,
    /// tended every frame. Null until the level's simulation comes up.</summary>
    public Igi1SmokePlumes? SmokePlumes
    {
        get;
        set;
    }

    /// <summary>The expression runtime behind the mine fields' triggers and the script's
    /// detonate commands.</summary>
    public LevelExpressionRuntime? MineFieldExpressions
    {
        get;
        set;
    }

    /// <summary>The live soldier simulation beside the presenter, taken from it when the
    /// presenter is adopted. Null until then.</summary>
    public SoldierSimulation? Soldiers
    {
        get;
        set;
    }

    /// <summary>The body standing in for the player while no player camera drives one: the
    /// player task's body, unless it is the player's own. Null while a player camera is live.
    /// </summary>
    public IHumanBodyState? PlayerStandIn =>
        Player is null && ((HumanTask?)PlayerTask)?.Body is { } body && body is not Igi1PlayerBody
            ? body
            : null;

    /// <summary>The retail world the level's rigid bodies query through
    /// <c>IRetailCarWorld</c>.</summary>
    public IRetailCarWorld? RetailWorld { get; set; }

    public PlayerCamera? Player { get; set; }

    /// <summary>The level's computer, if any.</summary>
    public Igi1Computer? Computer { get; set; }

    /// <summary>The level's human AI config archive, read when each soldier is built.</summary>
    public HumanAiConfigRegistry? AiConfig { get; set; }

    /// <summary>The level's animation triggers.</summary>
    public AnimTriggerRegistry? AnimationTriggers { get; set; }

    /// <summary>The soldiers the level loaded: each on its own world task, its AI and body
    /// co-scheduled every frame. Null until <see cref="AdoptSoldiers"/> hands one over.</summary>
    public ISoldierPresenter? SoldierPresenter
    {
        get;
        private set;
    }

    /// <summary>The level's event watch, if one was opened with the player.</summary>
    internal Igi1EventWatch? EventWatch { get; set; }

    /// <summary>The player's own task.</summary>
    public HumanPlayerTask? PlayerTask { get; set; }

    /// <summary>Drops every projectile still in flight: the player's grenades, missiles and
    /// M203 rounds, and the vehicle missiles.</summary>
    public void ClearTransientProjectiles()
    {
        Player?.Grenades.Clear();
        Player?.Missiles.Clear();
        VehicleMissiles.Clear();
        Player?.M203.Clear();
    }

    /// <summary>Steps projectiles fired from vehicle mounted guns.</summary>
    public void TickVehicleMissiles()
    {
        // Missiles are stepped only while a player camera is live; the human-hit callback below
        // reads this local so it always sees the same player body.
        var player = Player;
        if (player is null)
        {
            return;
        }

        // The full world trace is preferred. Effect walls are only a fallback when no trace is
        // installed, and with neither, the cast stays null.
        WorldTraceCast? trace = Trace;
        MissileWorldTraceCast? cast = null;
        if (trace is not null)
        {
            // The missile's collision owner goes into the request so the trace can leave out
            // whoever fired it.
            cast = (LiveMissile missile, Vector3d from, Vector3d to, out WorldTraceHit hit) =>
            {
                var request = new WorldTraceRequest(from, to,
                    WorldTraceMask.StaticWorld | WorldTraceMask.Entities | WorldTraceMask.Humans,
                    missile.CollisionOwner);
                return trace(ref request, out hit);
            };
        }
        else if (EffectWalls is { } walls)
        {
            cast = (LiveMissile missile, Vector3d from, Vector3d to, out WorldTraceHit hit) =>
            {
                WorldRayHit rayHit = default;
                bool struck = walls(from, to, ref rayHit);
                if (!struck)
                {
                    // A miss leaves the hit zeroed so the out parameter is always assigned.
                    hit = default;
                }
                else
                {
                    // The wall fallback knows no owner and no struck entity, so the hit is built
                    // as a plain wall with an empty name.
                    var request = new WorldTraceRequest(from, to,
                        WorldTraceMask.StaticWorld | WorldTraceMask.Entities | WorldTraceMask.Humans,
                        owner: null);
                    hit = WorldTraceHit.FromRayHit(ref request, ref rayHit, WorldTraceHitKind.Wall, null, "", null);
                }

                return struck;
            };
        }

        VehicleMissiles.TickWithMissileContext(cast,
            (HumanRayCast)((Vector3d from, Vector3d to, out HumanHit hit) =>
            {
                hit = default;
                // A dead player no longer stops missiles, so they fly on past the corpse.
                if (PlayerHealth.IsDead)
                {
                    return false;
                }

                // The soldier simulation's body test gets the first answer. Only when it reports
                // no hit, or no simulation is live, is the generic human test tried.
                if (Soldiers?.TryHitPlayerBody(
                    from, to,
                    player.Body.Position, player.Body.Yaw,
                    out hit) == true)
                {
                    return true;
                }

                // Yaw 0 faces +Y. For example, yaw pi/2 gives facing (-1, 0, 0), a
                // counter-clockwise turn about Z.
                var facing = new Vector3f(
                    -MathF.Sin(player.Body.Yaw),
                    MathF.Cos(player.Body.Yaw),
                    0f);
                return HumanHitTest.TryCast(
                    from, to,
                    player.Body.Position, facing,
                    pose: null,
                    ref hit);
            }));
    }

    /// <summary>The flashbang's sting: renewed with each life, so a flashbang thrown before
    /// a restart does not linger past it.</summary>
    public FlashbangScreenFlash? FlashbangFlash
    {
        get;
        set;
    }

    /// <summary>Adopts the title's services, and with them the level's animation triggers
    /// and AI config archive when the catalog holds them.</summary>
    public override void AdoptTitleServices(GarnoVik.Engine.Titles.IServiceCatalog services)
    {
        base.AdoptTitleServices(services);
        AnimationTriggers = services.TryGet<AnimTriggerRegistry>(out var anim) ? anim : null;
        AiConfig = services.TryGet<HumanAiConfigRegistry>(out var config) ? config : null;
    }

    /// <summary>A fresh life's per-world state: the engine reset plus the fence dose and a
    /// new flashbang sting.</summary>
    public override void ResetPlayerLife(int difficulty)
    {
        base.ResetPlayerLife(difficulty);
        // The fence dose goes back to half with every life, matching the property's initial value.
        ElectricFenceDose = 0.5f;
        // A fresh sting object for each life drops any flash still running from a flashbang thrown
        // before the restart.
        FlashbangFlash = new FlashbangScreenFlash();
    }

    /// <summary>A level's fresh start: the base's records and simulation plus a new
    /// flashbang sting.</summary>
    public override void StartFreshLife()
    {
        base.StartFreshLife();
        FlashbangFlash = new FlashbangScreenFlash();
    }

    /// <summary>A presentation layer released its task graph: the player camera goes with
    /// it, so a fresh player joins clean.</summary>
    public override void ForgetPlayer()
    {
        Player = null;
    }

    /// <summary>Retires the presenter before the generic soldier-body adoption. Retained
    /// patrol sets propagate alert changes by publishing new states and enumerating joined
    /// soldiers, so keeping a removed presenter joined would retarget stale sets.</summary>
    public override void AdoptSoldiers(ISoldierBodies? bodies)
    {
        if (SoldierPresenter is not null)
        {
            // The old presenter must leave the bodies before the new one is added. Otherwise a
            // retired presenter stays joined and alert changes reach its stale patrol sets.
            Bodies.Remove(SoldierPresenter);
        }

        base.AdoptSoldiers(bodies);

        // A bodies object that is not a presenter leaves both the presenter and the simulation
        // null, so nothing joins.
        SoldierPresenter = bodies as ISoldierPresenter;
        Soldiers = SoldierPresenter?.Simulation;
        if (Soldiers is not null)
        {
            // The simulation shares the world's join list, so soldiers enumerate the same joined
            // set the world publishes.
            Soldiers.Joined = Joined;
        }

        if (SoldierPresenter is not null)
        {
            Bodies.Add(SoldierPresenter);
        }
    }

    /// <summary>A world release also releases the Igi1 soldier tasks, simulation and player.</summary>
    public override void ReleaseWorld()
    {
        // These Igi1 references are cleared before the base release runs, so nothing the base
        // tears down is still reachable through them.
        Soldiers = null;
        SoldierPresenter = null;
        Player = null;
        PlayerTask = null;
        base.ReleaseWorld();
    }

    /// <summary>The level's mine fields. Empty for a level that authored none.</summary>
    public IReadOnlyList<Igi1MineField> MineFields
    {
        get;
        set;
    } = Array.Empty<Igi1MineField>();

    /// <summary>The retail electric-fence dose (<c>[0,1]</c>): 0 = no hurt, 1 = lethal.
    /// Half at the start of each life.</summary>
    public float ElectricFenceDose
    {
        get;
        set;
    } = 0.5f;

    /// <summary>The random stream the launchers draw their missile spread from.</summary>
    public MissileRandom MissileStream
    {
        get;
    } = new();
}
