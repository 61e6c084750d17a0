using System.Globalization;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;

namespace FentaTec.Game.Igi1.Ai;

public sealed partial class Igi1HumanAi
{
    public Igi1HumanAi(
        GraphFile? graph, Vector3d position, float facing, int phase, int seed,
        IgiRandom? random = null, HumanSoldierClass? soldierClass = null)
    {
        SoldierClass = soldierClass ?? HumanSoldierClass.Soldier;
        Body = SoldierClass.CreateBody();
        _graph = graph;
        Position = position;
        Facing = facing;
        _random = random ?? new IgiRandom((uint)seed);
        // The low two bits of the phase spread sweeps over four ticks.
        _schedule = new AiDetectionSchedule(phase & 3, 1, 2);
        Vision = new AiVision();
        Events = new AiEventQueues { IsInitialised = true };
        // Every event type is declared in enum order, which sets the default priority positions.
        foreach (var type in Enum.GetValues<AiEvent>())
            Events.Declare(type);
        CurrentNode = NearestNode(position);
        DestinationNode = -1;
    }

    public Vector3d Position { get; private set; }

    public float Facing { get; private set; }

    public AiSoldierActivity Activity { get; private set; }

    public void SeparateTo(Vector3d resolved) => Position = resolved;

    public AiVision Vision { get; }

    public AiEyeSnapshot Eye { get; private set; }

    public AiEventQueues Events { get; private set; }

    public AiEvent? LastDispatchedEvent { get; set; }

    public Action<AiEvent, int>? Dispatched { get; set; }

    public AiPendingActionList PendingActions => _pendingActions;

    public AiPatrolRoute? Route { get; private set; }

    public IReadOnlyList<AiProducedAction> LastActions { get; private set; } = [];

    public bool PlayerIsEnemy { get; set; } = true;

    public bool WalkGait { get; private set; } = true;

    public int RequestedAnimation { get; private set; } = -1;

    public int AlarmTriggerId { get; set; } = -1;

    public int AlarmControlId { get; set; } = -1;

    public int GunnerId { get; set; } = -1;

    public int DeathAnimationOverride { get; set; } = -1;

    /// <summary>Whether the running action walks rather than runs.</summary>
    public bool IsWalking => _runningAction switch
    {
        ActionActivate when _activate is { } task => !task.Run,
        ActionPatrol when Route is { } route => route.IsWalking,
        _ => !_scriptedRunGait
    };

    /// <summary>
    /// Records a one-tick press only when the wanted gait differs from the current gait.
    /// </summary>
    private void SetGait(bool walking) => _gaitPress = walking != _runByte;

    public bool IsCrouching => _runningAction == ActionPatrol && (Route?.IsCrouching ?? false);

    public void SetPatrolPaths(AiPatrolPathRegistry? paths) => _paths = paths;

    public void ReportAnimationFinished() => _animationFinished = true;

    /// <summary>Starts a patrol path, resuming at a restored command when one was saved for it.</summary>
    public bool BeginPatrol(int pathId)
    {
        var path = _paths?.Find(pathId);
        if (path is null)
            return false;
        // The saved command applies only to the path it was saved on; a bad index restarts the
        // path at 0.
        var resumeAt = _resumePatrol is { } resume && resume.Item1 == pathId ? resume.Item2 : 0;
        _resumePatrol = null;
        var route = AiPatrolRoute.Start(path, resumeAt) ?? AiPatrolRoute.Start(path, 0);
        if (route is null)
            return false;
        Route = route;
        RequestedAnimation = -1;
        _animationFinished = false;
        SetGait(true);
        return true;
    }

    public int CurrentNode { get; private set; }

    public int DestinationNode { get; private set; }

    /// <summary>
    /// Steps the man once along his route to the node. Returns true once the node is reached,
    /// or at once without a route table.
    /// </summary>
    private bool StepTowardsNode(int node)
    {
        // Without a route table every node counts as reached.
        if (_graph?.RouteTable is null)
            return true;
        // Claims are taken on each new plan; an unreachable node holds the action.
        if (DestinationNode != node && !GoTo(node, claim: true))
            return false;
        Activity = AiSoldierActivity.Patrolling;
        return Advance();
    }

    /// <summary>
    /// Walks the route waypoint by waypoint. Returns false while the body walks, true when
    /// the route is done.
    /// </summary>
    private bool Advance()
    {
        // Several waypoints may be taken in one tick when each counts as reached.
        while (_route.Count > 0)
        {
            var waypoint = _route[0];
            if (waypoint.Door && HoldForDoor(waypoint.Point))
                return false;
            if (Behaviours?.PassesWaypoint(waypoint, _route.Count) == true)
            {
                CurrentNode = waypoint.Node;
                _route.RemoveAt(0);
                _doorAtHop = null;
                _doorSearched = false;
                continue;
            }

            var outcome = _steering.Step(
                Position,
                Orientation,
                waypoint.Point,
                0f,
                0f,
                out var frame);
            LastSteeringForward = frame.Forward;
            LastSteeringOutcome = outcome;
            if (outcome == AiMovementOutcome.WaypointReached)
            {
                CurrentNode = waypoint.Node;
                _route.RemoveAt(0);
                _doorAtHop = null;
                _doorSearched = false;
                continue;
            }

            // Yaw only: the turn levels the view toward the waypoint.
            TurnTowards(Behaviours?.SteerToward(waypoint) ?? waypoint.Point, 0f, level: true);
            WalksForward = true;
            return false;
        }

        DestinationNode = -1;
        return true;
    }

    /// <summary>
    /// Whether the man is held at a door this tick: a closed or closing door is commanded
    /// open, and the man holds while it opens.
    /// </summary>
    private bool HoldForDoor(Vector3d waypoint)
    {
        if (_doors is null)
            return false;
        if (!_doorSearched)
        {
            _doorAtHop = _graph?.NodeAt(CurrentNode) is { } node ? _doors(node.Position) : null;
            _doorSearched = true;
        }

        if (_doorAtHop is not { } door)
            return false;
        switch (door.UseState)
        {
            // Closed or closing.
            case 1 or 3:
                door.CommandOpen();
                break;
            // Opening.
            case 2:
                break;
            default:
                return false;
        }

        TurnTowards(waypoint, 2 * MathF.PI / 180, level: true);
        return true;
    }

    public static double FreePositionRayHeightOf(GraphFile? graph) =>
        (graph?.CoverMidOffsetMetres ?? 1) * FreePositionRayHeightInUnits;

    /// <summary>
    /// Looks for a free combat position near the target's node, toward or away from it, and
    /// records the search when it claims.
    /// </summary>
    private int? FindFreePosition(Vector3d enemy, bool towardTarget, bool claim = true)
    {
        var targetNode = NearestNode(LiveTargetNodePoint() ?? enemy);
        var found = FindFreePositionFrom(targetNode, enemy, towardTarget, claim);
        if (claim)
            LastFreeSearch =
                $"t{_lastTick} from={CurrentNode} target={targetNode} toward={towardTarget} -> {found?.ToString(CultureInfo.InvariantCulture) ?? "-"}";
        return found;
    }

    private int? FindFreePositionFrom(int targetNode, Vector3d enemy, bool towardTarget, bool claim)
    {
        if (targetNode < 0 || _graph is null)
            return null;
        var graph = _graph;
        return AiFreePosition.Find(
            graph, CurrentNode, targetNode, towardTarget,
            nodeId => graph.NodeAt(nodeId) is { } node
                      && (_sight is null || _sight(
                          new Vector3d(node.Position.X, node.Position.Y, node.Position.Z + FreePositionRayHeightOf(graph)),
                          LiveTargetNodePoint() ?? AimPointOf(enemy),
                          null)),
            5,
            claim ? _occupancy : null,
            claim ? this : null,
            claim ? new Action<Vector3d>(position => _combatFreePosition = position) : null);
    }

    public void SetNodeOccupancy(AiNodeOccupancy? occupancy) => _occupancy = occupancy;

    /// <summary>Whether the guard has been alerted by an alarm or an engaged target.</summary>
    public bool Alerted { get; private set; }

    public bool SeesEnemy => TargetSlot.IsVisible;

    public bool SeesPlayer => SeesEnemy && TargetIsPlayer;

    public bool IsInvulnerable { get; set; }

    public bool IsInstantDeathDisabled { get; set; }

    public int AlarmAccess { get; set; }

    public int RuntimeId { get; set; }

    /// <summary>Sets the router a response is sent through to the current event's source.</summary>
    public void SetResponseRouter(Action<int>? router) => _responseRouter = router;

    /// <summary>
    /// Whether the guard's alert ping is due this tick.
    /// </summary>
    public bool AlertPingDueThisTick { get; private set; }

    /// <summary>Whether the guard shouts on first seeing the player this tick.</summary>
    public bool DetectionShoutRequestedThisTick { get; private set; }

    /// <summary>
    /// Routes a script sound action to the level's audio system.
    /// </summary>
    public void SetScriptSound(Action<string, bool>? sink) => _scriptSound = sink;

    public void SetKickableGrenade(bool available) => _hasKickableGrenade = available;

    /// <summary>Wires the level's doors in for the waypoint hold.</summary>
    public void SetDoorQuery(DoorQuery? doors) => _doors = doors;

    /// <summary>
    /// Wires the activation action's support: task claims, location lookup, and activation.
    /// </summary>
    public void SetActivateSupport(
        AiActivationClaims claims, TaskLocator locate, TaskActivator activate)
    {
        _claims = claims;
        _locateTask = locate;
        _activateTask = activate;
    }

    /// <summary>The tick the guard last ran.</summary>
    public int LastTick => _lastTick;

    /// <summary>Declares an event type in the guard's priority order.</summary>
    public void DeclareEventPriority(AiEvent type) => Events.Declare(type);

    /// <summary>Whether the man's route is currently walking forward.</summary>
    public bool WalksForward { get; private set; }

    public int TargetId => _targetId;

    internal void EnterCombatForTesting(int targetId)
    {
        EnterCombat();
        _targetId = targetId;
    }

    /// <summary>
    /// Whether the tracked target is the player; with no tracked target, whether the target id
    /// is the player's.
    /// </summary>
    public bool TargetIsPlayer => TargetHuman?.Candidate.IsPlayer ?? _targetId == PlayerSource;

    /// <summary>Where the target's feet are this tick.</summary>
    public Vector3d TargetFeet => TargetHuman?.Candidate.Feet ?? default;

    /// <summary>Whether the target is crouched.</summary>
    public bool TargetCrouching => TargetHuman?.Candidate.Crouching == true;

    private Igi1AiTrackedHuman? TargetHuman =>
        _tracked.TryGetValue(_targetId, out var human) ? human : null;

    private AiDetectionSlot TargetSlot => TargetHuman?.Slot ?? _noSlot;

    private bool HasTarget => TargetHuman is not null;

    /// <summary>Whether the target is a soldier rather than the player.</summary>
    private bool TargetIsSoldier => TargetHuman?.Candidate.IsPlayer == false;

    private Vector3d TargetMark => TargetHuman?.Candidate.Mark ?? default;

    /// <summary>The fight record for the target, or the default one.</summary>
    private AiCombatTarget? TargetRecord =>
        TargetHuman?.Candidate.Record ?? _defaultTarget;

    /// <summary>Sets the interval between idle animations.</summary>
    public void SetAnimationInterval(float minimumSeconds, float randomSeconds)
    {
        _animationMinTicks = (int)(minimumSeconds * 30d);
        _animationRandomTicks = (int)(randomSeconds * 30d);
        // The first idle animation falls within min..min+random−1 ticks.
        _animationCountdown = NextBounded(_animationRandomTicks) + _animationMinTicks;
    }

    private void TickIdleAnimation()
    {
        if (_animationCountdown < 0 || _animationEntries.Count == 0
            || Behaviours is { AllowsIdleAnimation: false })
            return;
        // Counts down to 0, posts the idle event, and redraws the countdown.
        if (_animationCountdown == 0)
        {
            Events.Post(AiEventRecord.Simple(AiEvent.Animation), 0);
            _animationCountdown = NextBounded(_animationRandomTicks) + _animationMinTicks;
            return;
        }

        _animationCountdown--;
    }

    /// <summary>Adds a weighted idle animation; at most five are kept.</summary>
    public void AddAnimationEntry(int animationId, double weight)
    {
        if (_animationEntries.Count < 5)
            _animationEntries.Add((animationId, weight));
    }

    /// <summary>Draws an idle animation by weight; uniformly when the weights are near zero.</summary>
    public int PickAnimationToPlay()
    {
        if (_animationEntries.Count == 0)
            return -1;
        var total = 0d;
        foreach (var entry in _animationEntries)
            total += entry.Weight;
        // Near-zero weights fall back to a uniform pick.
        if (total < 0.01)
            return _animationEntries[NextBounded(_animationEntries.Count)].Id;
        var draw = _random.NextDouble() * total;
        foreach (var (id, weight) in _animationEntries)
        {
            draw -= weight;
            if (draw <= 0)
                return id;
        }

        // Rounding can leave a draw above zero, which falls to the last entry.
        return _animationEntries[^1].Id;
    }

    public static bool IsInsideNodeBox(Vector3d position, GraphNode node, double devianceMetres) =>
        Igi1AiGeometry.IsInsideNodeBox(position, node, devianceMetres);

    public static Vector3d AimPointOf(Vector3d target, bool crouching = false) =>
        Igi1AiGeometry.AimPointOf(target, crouching);

    internal int NextBounded(int exclusiveBound) =>
        exclusiveBound > 0 ? checked((int)_random.NextBounded((uint)exclusiveBound)) : 0;
}
