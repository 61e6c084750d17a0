using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Flow;
using FentaTec.Game.Level;
using FentaTec.Game.Player;
using FentaTec.Game.Saves;

namespace FentaTec.Game.World;

// IGI's area containers acquire one capture-time criteria binding and answer
// from simulation-derived subject records.  The CRITERIA RESULT per mission:
//   1  every live human the area holds — the player, its partners and the
//      active mission soldiers;
//   the eight static teams — a team mask tested against each human's team;
//   512 = VEHICLES — the mission's vehicle occupants inside the area.
internal sealed class MissionAreaActivation
{
    private readonly GameTask _levelRoot;
    private Vector3d? _statePlayer;
    private int _stateTeam;
    private Vector3d? _stateExtraPlayer;
    private System.Func<IEnumerable<VehicleOccupant>?>? _vehicleSource;
    private System.Func<IEnumerable<HumanOccupant>?>? _soldierSource;
    private System.Func<AreaPlayer?>? _playerSource;
private readonly List<AreaActivateTask> _areas = [];
    private readonly Dictionary<int, HumanOccupant> _soldierOccupants = [];
    private readonly Dictionary<int, VehicleOccupant> _vehicleOccupants = [];
    private bool _playerAlive = true;
    public MissionAreaActivation(GameTask levelRoot) => _levelRoot = levelRoot;

    public Func<IEnumerable<AreaPlayer>>? Partners { get; set; }

    // Each area is its own saved state, keyed by its task.
    internal IEnumerable<KeyValuePair<GameTask, ISavedState>> SavedStates =>
        _areas.Select(a => new KeyValuePair<GameTask, ISavedState>(a, a));

    // IGI's SAVEGAME STATE TASK at the level net's start: the mission's saved
    // states BEFORE any player event — a level restart returns here with
    // nothing beyond the initial positions (block 0022).
    private (int[] Active, bool PlayerAlive, Vector3d? Home, int Team, Vector3d? Extra)
        _start = ([], true, null, 0, null);
/// <summary>
/// Snapshots each area's Active in list order, plus the player inputs, so ResetToLevelStart can
/// restore them by index.
/// </summary>
internal void MarkLevelStart() => _start =
        (_areas.Select(a => a.Active).ToArray(), _playerAlive, _statePlayer, _stateTeam, _stateExtraPlayer);

    // Combined level-state bag: the player's alive bool, its guarded position,
    // team and extra position; reading drops the occupant seeds.
    internal void Exchange(StateExchange exchange)
    {
        _playerAlive = exchange.Bool(_playerAlive);
        _statePlayer = exchange.Position(_statePlayer);
        _stateTeam = exchange.Int(_stateTeam);
        _stateExtraPlayer = exchange.Position(_stateExtraPlayer);
        // Only a load clears the seeds: the restored player state would not match occupants seeded
        // before the load. A write leaves them in place.
        if (exchange.IsReading)
        {
            _soldierOccupants.Clear();
            _vehicleOccupants.Clear();
        }
    }

    // Restart the standing tree in place to the mission's initial position:
    // the same net point the snapshot seeds, joining the level start`s own
    // bookkeeping (block 0022).
    internal void ResetToLevelStart()
    {
        // The loop is bounded by both lengths: areas added after MarkLevelStart keep their current
        // Active, and snapshot entries past the area count are ignored. Restoring goes by list
        // index, so it relies on areas keeping their Add order.
        for (int i = 0; i < _areas.Count && i < _start.Active.Length; i++)
            _areas[i].Active = _start.Active[i];
        (_, bool playerAlive, Vector3d? statePlayer, int stateTeam, Vector3d? stateExtraPlayer) = _start;
        _playerAlive = playerAlive;
        _statePlayer = statePlayer;
        _stateTeam = stateTeam;
        _stateExtraPlayer = stateExtraPlayer;
        // The seeds are dropped as on load, so counts fall back to the live sources, or to
        // nothing, until new seeds are set.
        _soldierOccupants.Clear();
        _vehicleOccupants.Clear();
    }
    public void Add(AreaActivateTask area) => _areas.Add(area);

    // IGI's CRITERIA ENTRY Add CALL, once per mission: result 1 every human,
    // the eight teams by mask, 512 vehicles.
    public void Register(AreaCriteria criteria)
    {
        // The result codes are 1 for all humans, Igi1AreaCriteria.Team(0..7) for the team masks,
        // and 512 for vehicles.
        criteria.Set(1, (area, _) => CountHumans(area, _ => true));
        for (int team = 0; team < 8; team++)
            criteria.Set(Igi1AreaCriteria.Team(team),
                (area, mask) => CountHumans(area, t => (Igi1AreaCriteria.Team(t) & mask) != 0));
        criteria.Set(512, (area, _) => CountVehicles(area));
    }

    // Live sources of the area subjects; while a source is absent the seeded
    // occupants and the level-state player inputs answer instead.
    public void SetSources(Func<IEnumerable<VehicleOccupant>?> vehicles,
        Func<IEnumerable<HumanOccupant>?> soldiers, Func<AreaPlayer?> player)
    {
        _vehicleSource = vehicles;
        _soldierSource = soldiers;
        _playerSource = player;
    }

    // The player's and extra player's positions, team and alive state.  Null
    // = that player has no body to gate on.  A dead player marks the player
    // task dead.
    public void SetLevelStateInputs(Vector3d? playerPosition, int playerTeam,
        Vector3d? extraPlayerPosition, bool playerAlive)
    {
        _playerAlive = playerAlive;
        _statePlayer = playerPosition;
        _stateTeam = playerTeam;
        _stateExtraPlayer = extraPlayerPosition;
        // Only a death is pushed to the player task (id 0). Passing playerAlive true never revives
        // a task that is already dead.
        if (_levelRoot.Tree.FromId(0) is HumanPlayerTask player && !playerAlive)
            player.IsDead = true;
    }

    // The mission soldier seeds, by actor task id — transition inputs updated per snapshot:
    // position/team/dead from the pawn's tree record, offset from its
    // behaviour root (the spawn archive of a dormant soldier — its live
    // accessor entity only appears when its behaviour runs).  Soldiers
    // without a seed record stay inert — not yet reclaimed in their
    // owner's own format.
    public void SetSoldierOccupants(IEnumerable<HumanOccupant> occupants)
    {
        _soldierOccupants.Clear();
        foreach (HumanOccupant o in occupants)
        {
            _soldierOccupants[o.TaskId] = o;
            // The same rule holds for soldiers: a dead seed marks its human task dead, and a live
            // seed never clears IsDead.
            if (_levelRoot.Tree.FromId(o.TaskId) is HumanTask human && o.IsDead)
                human.IsDead = true;
        }
    }

    // Mission vehicle seeds, one per seeded vehicle task id.
    public void SetVehicleOccupants(IEnumerable<VehicleOccupant> occupants)
    {
        _vehicleOccupants.Clear();
        foreach (VehicleOccupant o in occupants)
        {
            _vehicleOccupants[o.TaskId] = o;
        }
    }

    // Humans inside the area whose team the criterion takes: the player,
    // its partners, then every live soldier whose task is active.
    private int CountHumans(AreaActivateTask area, Func<int, bool> takesTeam)
    {
        int count = 0;
        // A live player source takes precedence. Otherwise the stored level-state inputs stand in,
        // including a null position, which counts as no body.
        var player = _playerSource?.Invoke() ?? new AreaPlayer(_statePlayer, _stateTeam, _stateExtraPlayer, _playerAlive);
        // The player is counted at most once even if both of its positions are inside the area.
        // Its alive flag is not checked here.
        if (takesTeam(player.Team) && Holds(area, player)) count++;
        foreach (AreaPlayer partner in Partners?.Invoke() ?? [])
            if (takesTeam(partner.Team) && Holds(area, partner)) count++;
        // The live source takes precedence over the seeds even when it yields nothing. A null from
        // the source falls back to the seeds. A soldier counts only while its task still exists in
        // the tree, is not dead, and its task is active.
        foreach (HumanOccupant o in _soldierSource?.Invoke() ?? _soldierOccupants.Values)
            if (_levelRoot.Tree.FromId(o.TaskId) is GameTask task
                && !o.IsDead && ConditionalContainerGate.IsTaskActive(task)
                && takesTeam(o.Team) && area.IsInside(o.Position))
                count++;
        return count;
    }

    private int CountVehicles(AreaActivateTask area)
    {
        int count = 0;
        foreach (VehicleOccupant o in _vehicleSource?.Invoke() ?? _vehicleOccupants.Values)
            if (_levelRoot.Tree.FromId(o.TaskId) != null && area.IsInside(o.Position))
                count++;
        return count;
    }

    // The player counts at either of its positions; absent ones are no body.
    private static bool Holds(AreaActivateTask area, AreaPlayer player) => player switch
    {
        { Position: Vector3d at } when area.IsInside(at) => true,
        { ExtraPosition: Vector3d extraAt } when area.IsInside(extraAt) => true,
        _ => false,
    };
}
