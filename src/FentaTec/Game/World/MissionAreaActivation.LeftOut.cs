using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Player;

namespace FentaTec.Game.World;

/// <summary>
/// Mission side of <see cref="AreaActivation"/> — everything the area
/// synchroniser needs from the running mission (MissionAreaActive's
/// synchronisation of area tasks with world state, in mission.lua).
///
/// The synchroniser reads the player and the live entity registries through
/// this object; the host wires them in the same way it supplies the level's
/// other dependencies.  The walker's per-frame pass then only refreshes each
/// area's LuaEvent count from those reads — it carries no positions or team
/// numbers of its own.
/// </summary>
internal sealed class MissionAreaActivation
{
    private readonly GameTask _levelRoot;
    private readonly List<AreaActivation> _areaActivations = new();
    private readonly Dictionary<int, HumanOccupant> _soldierOccupants = new();
    private readonly Dictionary<int, VehicleOccupant> _vehicleOccupants = new();
    private bool _playerAlive = true;
    private (int[] ActiveCounts, bool PlayerAlive, Vector3d? PlayerPosition,
        int PlayerTeam, Vector3d? ExtraPlayerPosition) _start =
        ([], true, null, 0, null);

    /// <summary>The level root whose task tree holds the area and actor tasks.</summary>
    public MissionAreaActivation(GameTask levelRoot) => _levelRoot = levelRoot;

    /// <summary>
    /// The squad-mates' own sources — each is updated exactly like the
    /// player, since the areas look at whoever is currently controlled.
    /// </summary>
    public Func<IEnumerable<AreaPlayer>>? Partners { get; set; }

    /// <summary>
    /// Every area activation declares a LuaEvent data object
    /// (mission_SetupAreaActivation).  Its nActive count is the live number
    /// of actors standing in the activation; it is not serialised.
    /// </summary>
    public void Declare(DeclaredTask declared, AreaActivation area,
        ScriptVarRegistry variables)
    {
        _areaActivations.Add(area);
        // The getter and setter read and write the area itself, so a script's write and the
        // per-frame refresh share one value.
        variables.BindInt(declared, "nActive", () => area.ActiveCount, value => area.ActiveCount = value, 4);
    }

    /// <summary>Refreshes every declared area's count from the current sources.</summary>
    public void UpdateAll()
    {
        foreach (var area in _areaActivations)
            UpdateArea(area);
    }

    /// <summary>
    /// Records the level-start state of the area counts and of the player,
    /// the values a restart puts back (Level load performs the equivalent).
    /// </summary>
    internal void MarkLevelStart()
    {
        // Counts are stored by list position, so restoring relies on areas keeping the order in
        // which Declare added them.
        _start = (_areaActivations.Select(a => a.ActiveCount).ToArray(),
            _playerAlive, _statePlayer, _stateTeam, _stateExtraPlayer);
    }

    /// <summary>Puts the counts and the player's state back to the level start.</summary>
    internal void ResetToLevelStart()
    {
        // Both bounds are checked because areas declared after MarkLevelStart have no saved count
        // and keep their current value; with no mark at all the saved array is empty and nothing
        // is restored.
        for (var i = 0; i < _areaActivations.Count && i < _start.ActiveCounts.Length; i++)
            _areaActivations[i].ActiveCount = _start.ActiveCounts[i];

        _playerAlive = _start.PlayerAlive;
        _statePlayer = _start.PlayerPosition;
        _stateTeam = _start.PlayerTeam;
        _stateExtraPlayer = _start.ExtraPlayerPosition;

        // The host re-supplies soldier and vehicle occupants on its next pass;
        // the vehicles have been destroyed and rebuilt by the time it runs.
        _soldierOccupants.Clear();
        _vehicleOccupants.Clear();
    }

    // The player's state is written from the host's Get/SetLevelState path,
    // matching the C++ helpers that update the area fields beside them.
    private Vector3d? _statePlayer;
    private int _stateTeam;
    private Vector3d? _stateExtraPlayer;
    private Func<IEnumerable<VehicleOccupant>>? _vehicleSource;
    private Func<IEnumerable<HumanOccupant>>? _soldierSource;
    private Func<AreaPlayer>? _playerSource;

    /// <summary>
    /// Attaches the sources the synchroniser reads each frame: the player
    /// and the soldiers and vehicles, which own their own pool tasks.
    /// </summary>
    public void AttachTo(LevelUpdateWalker walker,
        Func<IEnumerable<VehicleOccupant>> vehicles,
        Func<IEnumerable<HumanOccupant>> soldiers,
        Func<AreaPlayer> player)
    {
        _vehicleSource = vehicles;
        _soldierSource = soldiers;
        _playerSource = player;

        // Only areas declared before this call get a walker binding; later ones are refreshed only
        // through UpdateAll.
        foreach (var area in _areaActivations)
            walker.Bind(area.Task, task =>
            {
                // The count is refreshed before the area's children run, so their scripts see this
                // frame's value rather than last frame's.
                UpdateArea(area);
                walker.RunChildren(task);
            });
    }

    /// <summary>
    /// MissionAreaActive synchronises each area's LuaEvent count with the
    /// live game state before any area acts on it.
    /// The host calls this with what it learned this pass.
    /// </summary>
    public void SetLevelStateInputs(Vector3d? playerPosition, int playerTeam,
        Vector3d? extraPlayerPosition, bool playerAlive)
    {
        _playerAlive = playerAlive;
        _statePlayer = playerPosition;
        _stateTeam = playerTeam;
        _stateExtraPlayer = extraPlayerPosition;

        // The human task dies by having its death script run, but a
        // human-world task can die outside the walk — by messages the host
        // delivers itself, or by being removed with its parent (e.g.
        // when an exploding car takes the driver with it).
        if (_levelRoot.Tree.FromId(0) is HumanPlayerTask player
            && !playerAlive)
            player.IsDead = true;
    }

    public void SetSoldierOccupants(IEnumerable<HumanOccupant> occupants)
    {
        // Each call replaces the whole set; occupants absent from this batch stop counting at
        // once.
        _soldierOccupants.Clear();
        foreach (var occupant in occupants)
        {
            // Keyed by task id, so a duplicate id keeps the last occupant given.
            _soldierOccupants[occupant.TaskId] = occupant;

            // The human task's IsDead flag is what its death script sets
            // (setVar("bIsDead", true)); a body removed with the level is
            // reported through the occupant rather than by a script.
            if (_levelRoot.Tree.FromId(occupant.TaskId) is HumanTask human && occupant.IsDead)
                human.IsDead = true;
        }
    }

    public void SetVehicleOccupants(IEnumerable<VehicleOccupant> occupants)
    {
        // Replaced wholesale each call, like the soldier set.
        _vehicleOccupants.Clear();
        foreach (var occupant in occupants)
            _vehicleOccupants[occupant.TaskId] = occupant;
    }

    private bool IsSoldierDead(int taskId) =>
        _soldierOccupants.TryGetValue(taskId, out var occupant) && occupant.IsDead;

    private void UpdateArea(AreaActivation area)
    {
        var count = 0;

        // Without a player source, the last read player state is tested.
        var player = _playerSource?.Invoke()
                     ?? new AreaPlayer(_statePlayer, _stateTeam, _stateExtraPlayer, _playerAlive);
        if (Holds(area, player)) count++;

        // Every squad-mate counts as the player — the areas follow whoever
        // is currently controlled (all_GetPlayerRBPositions sums over the
        // human players).
        foreach (var partner in Partners?.Invoke() ?? Array.Empty<AreaPlayer>())
            if (Holds(area, partner)) count++;

        // Occupants not yet attached to the tree — or removed since the
        // registries were walked — are not world actors.
        foreach (var occupant in _soldierSource?.Invoke() ?? _soldierOccupants.Values)
        {
            // A registry entry whose task id no longer resolves in the tree is skipped, so stale
            // occupants never inflate the count.
            if (_levelRoot.Tree.FromId(occupant.TaskId) is not { } body) continue;

            // A dead soldier, or one whose task is not active, counts toward
            // no area.
            var counted = !occupant.IsDead && ConditionalContainerGate.IsTaskActive(body)
                          && area.AcceptsSoldier(occupant.Team)
                          && area.Contains(occupant.Position);

            if (counted)
                count++;
        }

        // Every vehicle still in the tree counts (no team check).
        foreach (var occupant in _vehicleSource?.Invoke() ?? _vehicleOccupants.Values)
        {
            if (_levelRoot.Tree.FromId(occupant.TaskId) is not { } body) continue;
            if (area.AcceptsVehicle && area.Contains(occupant.Position))
                count++;
        }

        // The count is recomputed from zero every pass, so any value a script wrote into nActive
        // lasts only until the next refresh.
        area.ActiveCount = count;
    }

    /// <summary>
    /// All_IsAreaActivation's player branch for one instance — used for the
    /// controlled player and every squad-mate that stands in the area.
    /// </summary>
    private static bool Holds(AreaActivation area, AreaPlayer player)
    {
        if (!player.Alive || !area.AcceptsPlayer(player.Team)) return false;
        // Either position inside the area is enough; a null position is simply not tested, and a
        // dead player or a rejected team never counts.
        return player.Position is { } position && area.Contains(position)
               || player.ExtraPosition is { } extra && area.Contains(extra);
    }
}
