using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Ai;

internal sealed class SoldierContext
{
    public const string LogCategory = "Soldier";

    // Ground probe range above and below a queried height, in world units.
    public const double ProbeAboveInUnits = 2048.0;

    /// <summary>
    /// Together with the 2048 lift, a probe spans 18433 units from above the queried height down.
    /// </summary>
    public const double ProbeBelowInUnits = 16385.0;

    /// <summary>
    /// Keyed by the exact queried position, so only a repeat of the same coordinates reuses a
    /// result. It persists until ForgetGroundSnaps.
    /// </summary>
    private readonly Dictionary<Vector3d, double> _groundSnaps = new();

    /// <summary>
    /// Highest id seen by Register; ClearBrains resets it to 0, so the first new id is 1.
    /// </summary>
    private int _highestRuntimeId;

    public SoldierContext(IFentaTecLogger logger)
    {
        Logger = logger;
        Roster = [];
        _bodies = [];
        // A fixed seed makes AI random draws repeat across runs.
        AiRandom = new IgiRandom(1);
        Brains = new Dictionary<SoldierView, Igi1HumanAi>();
        BrainsByRuntimeId = new Dictionary<int, Igi1HumanAi>();
        GuardBehaviours = [];
        ViewsByTask = new Dictionary<HumanTask, SoldierView>();
        PlayerTarget = new AiCombatTarget("HumanPlayer");
        // A scale of 1 leaves class maximum health unchanged.
        _healthScale = 1f;
    }

    public IFentaTecLogger Logger { get; }
    public List<SoldierModelGroup> Roster { get; }

    // Every body this context keeps a reference to: the bodies the controller loop runs over, a
    // body of a group left through <see cref="RemoveBody"/>, and bodies that were given a health
    // bar. <see cref="ForgetBodyState"/> drops all of them together.
    private readonly List<SoldierView> _bodies;

    public void Keep(SoldierView view)
    {
        // Linear check keeps each body listed once, so the forget loops reset it once.
        if (!_bodies.Contains(view))
            _bodies.Add(view);
    }

    public IReadOnlyList<SoldierView> Bodies => _bodies;

    /// <summary>Every kept body's health bar.</summary>
    public IEnumerable<HumanHealth> Healths
    {
        get
        {
            foreach (SoldierView soldier in _bodies)
                if (soldier.Health is { } health)
                    yield return health;
        }
    }

    /// <summary>Drops the body references this context keeps across missions and their bodies'
    /// per-body state it owns. A mission change calls this at its unload so the next mission
    /// resolves its bodies afresh.</summary>
    public void ForgetBodyState()
    {
        foreach (SoldierView soldier in _bodies)
        {
            soldier.Health = null;
            soldier.Combat = null;
            soldier.DetectorMarkerScaleMetres = 0f;
            soldier.GoneBody = null;
        }
        _bodies.Clear();
    }

    // Drop each body's bar so the next mission builds with its own cap, as a fresh spawn does.
    public void ForgetHealth()
    {
        foreach (SoldierView soldier in _bodies)
            soldier.Health = null;
    }

    public void ForgetCombat()
    {
        foreach (SoldierView soldier in _bodies)
            soldier.Combat = null;
    }

    public void ForgetMarkerScales()
    {
        foreach (SoldierView soldier in _bodies)
            soldier.DetectorMarkerScaleMetres = 0f;
    }

    public IgiRandom AiRandom { get; set; }
    public Dictionary<SoldierView, Igi1HumanAi> Brains { get; }
    public bool PuppetsOnly { get; set; }

    /// <summary>Brains indexed by engine task id, so the per-tick pairing loop resolves the
    /// responder task from its id without scanning every brain.</summary>
    public Dictionary<int, Igi1HumanAi> BrainsByRuntimeId { get; }

    /// <summary>Next engine task id a runtime spawn receives: one past every assigned id.</summary>
    public int NewRuntimeId() => checked(_highestRuntimeId + 1);

    /// <summary>Pairs a brain with its view so the AI tick drives it, records its engine task id in
    /// the compact lookup the pairing loop reads, and attaches the shared guard behaviours every
    /// body carries.</summary>
    public void Register(SoldierView view, Igi1HumanAi brain)
    {
        BrainsVersion++;
        Brains[view] = brain;
        BrainsByRuntimeId[brain.RuntimeId] = brain;
        // Ids registered out of order still leave the next new id above every known one.
        _highestRuntimeId = Math.Max(_highestRuntimeId, brain.RuntimeId);
        foreach (var guardBehaviour in GuardBehaviours)
            brain.Attach(guardBehaviour, Logger);
    }

    public List<Func<GuardControl, IGuardBehaviour>> GuardBehaviours { get; }

    /// <summary>Drops every brain and its compact task-id record. The next mission's registration
    /// then hands out the first id again, as a fresh first load does.</summary>
    public void ClearBrains()
    {
        BrainsVersion++;
        Brains.Clear();
        BrainsByRuntimeId.Clear();
        _highestRuntimeId = 0;
    }

    /// <summary>Bumped by <see cref="Register"/>, <see cref="Forget"/>, and
    /// <see cref="ClearBrains"/>. The order set rebuild compares it against the version it built
    /// at, and rebuilds when they differ.</summary>
    public int BrainsVersion { get; private set; }

    /// <summary>Unpairs a removed body and its tick brain without touching the compact task-id
    /// record.</summary>
    public void Forget(SoldierView view)
    {
        BrainsVersion++;
        // The runtime id entry stays, so a responder lookup by id can still find this brain.
        Brains.Remove(view);
    }

    public Dictionary<HumanTask, SoldierView> ViewsByTask { get; }

    public int TickCount { get; set; }
    public int PlayerTeam { get; set; }
    public HumanPlayerTask PlayerTask { get; set; } = null!;

    /// <summary>The player avatar's combat target identity.</summary>
    public AiCombatTarget PlayerTarget { get; set; }

    public IGroundHeightField? Terrain { get; set; }
    public WorldRayCast? Cast { get; set; }
    public WorldRayCast? Sight { get; set; }
    public WorldTraceCast? SightTrace { get; set; }
    public WorldInteractionRegistry? Interactions { get; set; }

    /// <summary>The static collider registry shared with the player body. Per
    /// docs/PROCEDURAL-OBJECT-COLLIDERS.md.</summary>
    public ObjectCollisionIndex? Solids { get; set; }

    /// <summary>Cut scene actor marking and staging.</summary>
    public CutsceneRuntime? Cutscenes { get; set; }

    /// <summary>Clears the cache of ground heights found by <see cref="SnapToGround"/>.</summary>
    public void ForgetGroundSnaps() => _groundSnaps.Clear();

    private float _healthScale;

    public static Vector3d Stand(
        HumanSoldierTask soldier,
        SoldierModelGroup group,
        IGroundHeightField? terrain,
        WorldRayCast? cast)
    {
        Vector3d position = soldier.Position;
        double probeFromZ = position.Z + ProbeAboveInUnits;
        double groundZ = double.MinValue;
        bool found = false;
        // The probe starts 2048 units above the declared height, so a floor slightly above the
        // spawn still catches the body.
        if (cast is not null && cast(new Vector3d(position.X, position.Y, probeFromZ), new Vector3d(position.X, position.Y, position.Z - ProbeBelowInUnits), out WorldRayHit hit))
        {
            groundZ = hit.Position.Z;
            found = true;
        }
        // Terrain counts only inside the probe range; with both sources the higher ground wins, so
        // a floor over terrain holds the body.
        if (terrain is not null && terrain.TryGetGround(position.X, position.Y, probeFromZ, out TerrainGround ground)
            && ground.Height >= position.Z - ProbeBelowInUnits && ground.Height <= probeFromZ)
        {
            groundZ = found ? Math.Max(groundZ, ground.Height) : ground.Height;
            found = true;
        }
        // With no ground found the declared height is kept, so the body stays where it was placed.
        if (!found)
            groundZ = position.Z;
        // Stand the group on its feet.
        return new Vector3d(position.X / 4096.0, position.Y / 4096.0, (groundZ / 4096.0) - group.Body.LowestVertexZ);
    }

    public double SnapToGround(double x, double y, double declaredZ)
    {
        var key = new Vector3d(x, y, declaredZ);
        if (_groundSnaps.TryGetValue(key, out var cached))
            return cached;
        var probeFromZ = declaredZ + ProbeAboveInUnits;
        var groundZ = double.MinValue;
        var found = false;
        if (Cast is not null && Cast(new Vector3d(x, y, probeFromZ), new Vector3d(x, y, declaredZ - ProbeBelowInUnits), out var hit))
        {
            groundZ = hit.Position.Z;
            found = true;
        }
        if (Terrain is not null && Terrain.TryGetGround(x, y, probeFromZ, out var ground)
            && ground.Height >= declaredZ - ProbeBelowInUnits && ground.Height <= probeFromZ)
        {
            groundZ = found ? Math.Max(groundZ, ground.Height) : ground.Height;
            found = true;
        }
        var snapped = found ? groundZ : declaredZ;
        // Misses are cached too, so a position without ground is not probed again.
        _groundSnaps[key] = snapped;
        return snapped;
    }

    public Igi1HumanAi.GroundQuery? MakeGroundQuery()
    {
        IGroundHeightField? terrain = Terrain;
        WorldRayCast? cast = Cast;
        if (terrain is null && cast is null)
            return null;
        // Unlike SnapToGround, this probe starts at the queried height itself and reaches the full
        // 18433 units below it, with no cache.
        return (double x, double y, double z, out double groundZ) =>
        {
            groundZ = double.MinValue;
            var found = false;
            if (cast is not null && cast(new Vector3d(x, y, z), new Vector3d(x, y, z - ProbeBelowInUnits - ProbeAboveInUnits), out var hit))
            {
                groundZ = hit.Position.Z;
                found = true;
            }
            if (terrain is not null && terrain.TryGetGround(x, y, z, out var ground)
                && ground.Height >= z - ProbeBelowInUnits - ProbeAboveInUnits && ground.Height <= z)
            {
                // Starting from double.MinValue, the higher of cast and terrain wins.
                if (ground.Height > groundZ)
                    groundZ = ground.Height;
                found = true;
            }
            return found;
        };
    }

    public SoldierModelGroup? FindRoster(SoldierView view)
    {
        foreach (var group in Roster)
            foreach (var agent in group.Agents)
                if (ReferenceEquals(agent.View, view))
                    return group;
        return null;
    }

    public SoldierAgent? FindAgent(SoldierView view)
    {
        foreach (var group in Roster)
            foreach (var agent in group.Agents)
                if (ReferenceEquals(agent.View, view))
                    return agent;
        return null;
    }

    /// <summary>Fired once a removed body has left its roster group. The tick brain stays paired
    /// with the view; only its compact task id is dropped.</summary>
    public Action<SoldierAgent>? BodyRemoved { get; set; }

    public void RemoveBody(SoldierView view)
    {
        SoldierAgent? agent = FindAgent(view);
        // A body not in the roster is left untouched, including its brain and world state.
        if (agent is null)
            return;
        SoldierModelGroup? group = FindRoster(view);
        if (group is null)
            return;
        group.Remove(agent);
        // Forget the matching tick brain's compact task id.
        if (Brains.TryGetValue(view, out var brain))
            BrainsByRuntimeId.Remove(brain.RuntimeId);
        // Take the body task out of the world so the scheduler stops ticking it.
        view.Soldier.IsOutOfWorld = true;
        // Remember where the body came from so the removal can be reversed.
        view.GoneBody = (agent, group);
        // Kept so ForgetBodyState later clears GoneBody with the rest.
        Keep(view);
        BodyRemoved?.Invoke(agent);
    }

    public static HumanAiTask? FindMind(SoldierView view)
    {
        foreach (GameTask child in view.Soldier.Children)
            if (child is HumanAiTask hat)
                return hat;
        return null;
    }

    public static Vector3d OccupantOrigin(SoldierView view)
    {
        var position = view.Position;
        return new Vector3d(position.X, position.Y, position.Z + view.RootSample.Z);
    }

    // The eye rides the body's root sample height plus the stance's head height, lower while
    // crouched, offset by the guard's senses when it has them.
    public static Vector3d ViewPosition(SoldierView view, Igi1HumanAi brain)
    {
        var position = brain.Position;
        double bodyOriginZ = position.Z + view.RootSample.Z;
        // The two heights are the crouched and standing eye lift, in world units, above the root
        // sample height.
        var eye = new Vector3d(position.X, position.Y, bodyOriginZ + (brain.Body.CrouchByte ? 1433.6 : 2867.24));
        var behaviours = brain.Behaviours;
        if (behaviours is null || !behaviours.HasSenses)
            return eye;
        return eye + behaviours.EyeOffset;
    }

    public bool GunStandsAside(GameTask owner, int looker, int seen)
    {
        var gun = Interactions?.FindStationaryGun(owner.Id);
        object? occupant = gun?.Occupant;
        // Either looker or seen being on the owner's gun makes the gun stand aside; with no gun or
        // occupant it never does.
        return occupant is not null && (IsOn(occupant, owner.Id, looker) || IsOn(occupant, owner.Id, seen));
    }

    /// <summary>
    /// An id of -1 stands for the player, checked through the interaction registry rather than the
    /// brains.
    /// </summary>
    private bool IsOn(object user, int gunTaskId, int human) => human != -1
        ? Brains.Any(pair => pair.Key.Soldier.Id == human && ReferenceEquals(pair.Value, user))
        : Interactions?.IsPlayerOnStationaryGun(gunTaskId) == true;

    /// <summary>The body's health bar, created at its first request.</summary>
    public HumanHealth HealthOf(SoldierView soldier)
    {
        if (soldier.Health is null)
        {
            soldier.Health = NewHealth(soldier);
            // Keep lets HealthScale and the forget calls reach this bar.
            Keep(soldier);
        }
        return soldier.Health;
    }

    /// <summary>A fresh bar for a body with no record, from its class hit zones and the combat cap
    /// its spawn activated.</summary>
    public HumanHealth NewHealth(SoldierView soldier)
    {
        IReadOnlyList<HumanHitZone> zones = soldier.Soldier.Class.HitZones;
        // With no combat record the cap falls back to 1.
        var health = new HumanHealth(zones, soldier.Combat?.MaximumHealth ?? 1f);
        health.RescaleMaximumHealth(health.BaseMaximumHealth * _healthScale);
        return health;
    }

    /// <summary>The scale applied to every soldier's maximum health.</summary>
    public float HealthScale
    {
        get => _healthScale;
        set
        {
            // Zero and negative scales are ignored, and an unchanged value skips a rescale pass.
            if (value <= 0f || value == _healthScale)
                return;
            _healthScale = value;
            // Rescale the bars already built; a dead body keeps its own so later combat cannot
            // resurrect it.
            for (int i = 0; i < _bodies.Count; i++)
                if (_bodies[i].Health is { IsDead: false } health)
                    health.RescaleMaximumHealth(health.BaseMaximumHealth * value);
        }
    }
}
