using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;
using FentaTec.Game.Saves;

namespace FentaTec.Game.Igi1.Ai;

public sealed partial class Igi1HumanAi
{
    private readonly Dictionary<int, Igi1AiTrackedHuman> _tracked = [];
    private readonly HashSet<int> _offeredScratch = [];
    private readonly List<int> _departedScratch = [];
    private readonly List<Igi1AiTrackedHuman> _enemies = [];
    private readonly List<Igi1AiTrackedHuman> _fallenFriends = [];
    private readonly AiDetectionSlot _noSlot = new();
    private int _targetId = NoHuman;

    /// <summary>Holds one tick's steering demands.</summary>
    private readonly AiMovementStep _steering = new();

    /// <summary>The route being stepped: one waypoint per node crossing, ending at the goal.</summary>
    private readonly List<AiWaypoint> _route = [];

    private readonly AiPendingActionList _pendingActions = new();

    /// <summary>The humans offered by reference during the current tick.</summary>
    private List<AiHumanReference>? _offeredReferences;

    /// <summary>The patrol path and command a restored guard resumes at.</summary>
    private (int, int)? _resumePatrol;

    /// <summary>
    /// A turn to a node; the command passes once the man is facing it.
    /// </summary>
    private bool FaceNode(int node)
    {
        if (_graph?.NodeAt(node) is not { } target)
            // An unresolvable node passes at once.
            return true;
        // FaceNode turns at the slow look-at rate on both axes; TurnTowards uses PI.
        _steering.YawClamp = LookAtTurnClamp;
        _steering.PitchClamp = LookAtTurnClamp;
        return SteerTowards(target.Position, 3 * MathF.PI / 180);
    }

    /// <summary>
    /// The eye position: the wired provider, or the body position raised by the eye height,
    /// shifted by a sensing behaviour's eye offset.
    /// </summary>
    public Vector3d EyePosition()
    {
        var eye = _eyePosition?.Invoke() ?? new Vector3d(
            Position.X, Position.Y, Position.Z + HumanSeparationEyeHeight);
        // A sensing behaviour's eye offset moves the eye used for sight and for event direction.
        return Behaviours is { HasSenses: true } behaviours ? eye + behaviours.EyeOffset : eye;
    }

    private Matrix3f EyeOrientation() =>
        TurnedBy(
            Behaviours is { HasSenses: true } behaviours ? behaviours.EyeTurn : 0f,
            _eyeOrientation?.Invoke() ?? Orientation);

    /// <summary>The eye's orientation with the driver's eye turn about the vertical applied.</summary>
    internal static Matrix3f TurnedBy(float turn, Matrix3f eye)
    {
        if (turn != 0)
            eye = eye * Matrix3f.RotationZ(-turn);
        return eye;
    }

    /// <summary>The orientation the senses look along, with any driver's eye turn applied.</summary>
    public Matrix3f CurrentEyeOrientation => EyeOrientation();

    /// <summary>
    /// Plans a route to a node along the authored graph. Returns false when the node has no
    /// route from where the guard stands.
    /// </summary>
    public bool GoTo(int node, Vector3d? point = null, bool claim = false)
    {
        var routes = _graph?.RouteTable;
        var destination = _graph?.NodeAt(node);
        if (routes is null || destination is null)
            return false;
        if (claim && _occupancy is not null)
            // The claimed position is the given point, or the node itself.
            _combatFreePosition = _occupancy.ClaimAt(_graph!, destination, this, point ?? destination.Position);
        var startsAt = RouteStart(node, routes);
        _route.Clear();
        DestinationNode = node;
        // With no pick-up node, the route starts at the current node with no lead-in.
        var stopover = startsAt == -1 ? CurrentNode : startsAt;
        if (startsAt != -1)
        {
            var origin = _graph!.NodeAt(startsAt)!;
            var toNode = new Vector3d(origin.Position.X - Position.X, origin.Position.Y - Position.Y, 0);
            _route.Add(new AiWaypoint(Igi1AiGeometry.EdgePoint(origin, toNode, false), startsAt, false));
        }

        if (stopover == node)
        {
            _route.Add(new AiWaypoint(point ?? destination.Position, node, false));
            return true;
        }

        while (true)
        {
            // A missing step in the route table means the node cannot be reached, leaving a
            // partial route that the caller must not follow.
            if (stopover < 0 || !routes.TryGetStep(stopover, node, out var next, out _))
                return false;
            var from = _graph!.NodeAt(stopover);
            if (from is null)
                return false;
            var to = _graph.NodeAt(next);
            if (to is null)
                return false;
            var door = Igi1AiGeometry.IsDoorNode(from) && Igi1AiGeometry.IsDoorNode(to);
            var stepped = to.Position - from.Position;
            if (next == node)
            {
                var inside = false;
                if (point is { } stopPoint)
                {
                    _route.Add(new AiWaypoint(Igi1AiGeometry.EdgePoint(to, stepped, false), node, door));
                    inside = IsInsideNodeBox(stopPoint, to, NodeDevianceMetres);
                }

                // A stop point inside the goal's box is the final point, at the node's height.
                _route.Add(inside
                    ? new AiWaypoint(new Vector3d(point!.Value.X, point.Value.Y, to.Position.Z), node, false)
                    : new AiWaypoint(to.Position, node, door));
                return true;
            }

            // The exit point of the current node is skipped when the man has already left its box.
            if (stopover != CurrentNode || IsInsideNodeBox(Position, from, NodeDevianceMetres))
                _route.Add(new AiWaypoint(Igi1AiGeometry.EdgePoint(from, stepped, true), stopover, door));
            _route.Add(new AiWaypoint(Igi1AiGeometry.EdgePoint(to, stepped, false), next, false));
            stopover = next;
        }
    }

    /// <summary>The body's origin, at the crouched height while crouching, kneeling or prone.</summary>
    private Vector3d OriginPosition
    {
        get
        {
            var low = IsCrouching
                      || AiCombatChannels.IsInStance(_type, AiStanceChannel.Kneeling, CombatState)
                      || AiCombatChannels.IsInStance(_type, AiStanceChannel.Prone, CombatState);
            return new Vector3d(Position.X, Position.Y, Position.Z + HumanOriginAboveFeet(low));
        }
    }

    /// <summary>
    /// Where a re-planned route picks up when the man is off his current node: -1 while he
    /// stands on it, the next node of the old route when that is closer to the goal, or
    /// otherwise the current node.
    /// </summary>
    private int RouteStart(int destination, GraphRouteTable routes)
    {
        // -1 here means the man stands on his node, so the route starts there.
        if (CurrentNode < 0 || _graph!.NodeAt(CurrentNode) is not { } current
                            || IsInsideNodeBox(Position, current, NodeDevianceMetres))
            return -1;
        var origin = OriginPosition;
        var fromCurrent = Vector3d.Distance(current.Position, origin);
        var next = -1;
        foreach (var waypoint in _route)
        {
            if (waypoint.Node != CurrentNode)
            {
                next = waypoint.Node;
                break;
            }
        }

        if (next < 0 || _graph.NodeAt(next) is not { } nextNode)
            return CurrentNode;
        if (IsInsideNodeBox(Position, nextNode, NodeDevianceMetres))
            return next;
        if (next == destination)
            return Vector3d.Distance(nextNode.Position, origin) < fromCurrent ? next : CurrentNode;
        // The old next node is kept only when its route cost to the goal is below the distance
        // back to the current node.
        return routes.TryGetStep(next, destination, out _, out var cost) && cost < fromCurrent
            ? next
            : CurrentNode;
    }

    /// <summary>Whether the man is standing on the node rather than between it and the next.</summary>
    private bool IsStandingOnNode(int nodeId)
    {
        if (_graph?.NodeAt(nodeId) is not { } node)
            return false;
        return IsInsideNodeBox(Position, node, NodeDevianceMetres);
    }

    /// <summary>The node nearest the point, or -1.</summary>
    internal int NearestNode(Vector3d from)
    {
        if (_graph is not null &&
            GraphNearestNode.Find(_graph, from, out var node, out _) != GraphNearestNodeResult.None)
            return node.Id;
        return -1;
    }

    void IExchangedState.Exchange(StateExchange exchange)
    {
        // Every value is exchanged in a fixed order for both read and write; a new field must keep
        // that order on both sides.
        var position = exchange.Position(Position);
        var facing = exchange.Real(Facing);
        var dead = exchange.Bool(Activity == AiSoldierActivity.Dead);
        var alerted = exchange.Bool(Alerted);
        // A path that is not running falls back to the saved resume point, so the resume survives
        // a save made before the patrol restarted.
        var path = exchange.Int(Route?.Path.Id ?? _resumePatrol?.Item1 ?? -1);
        var command = exchange.Int(Route?.CurrentIndex ?? _resumePatrol?.Item2 ?? -1);
        var deathClipEnded = exchange.Bool(_deathClipEnded);
        var bodyStayTicks = exchange.Int(_bodyStayTicks);
        var hasLeftWorld = exchange.Bool(HasLeftWorld);
        var deadClaimsReleased = exchange.Bool(_deadClaimsReleased);
        if (!exchange.IsReading)
            return;
        // Occupancy claims are dropped before the state is rebuilt.
        _occupancy?.Release(this);
        // Death collapses the whole script state, as it does when it happens in play.
        if (dead)
        {
            Kill(facing: facing);
            Position = position;
            _created = true;
            _deathClipEnded = deathClipEnded;
            _bodyStayTicks = bodyStayTicks;
            HasLeftWorld = hasLeftWorld;
            _deadClaimsReleased = deadClaimsReleased;
            return;
        }

        Position = position;
        Facing = facing;
        // The route is planned again from the nearest node, because waypoints are not saved.
        CurrentNode = NearestNode(position);
        DestinationNode = -1;
        _route.Clear();
        _goToNode = -1;
        _groundLegSet = false;
        Alerted = alerted;
        _resumePatrol = path >= 0 && command >= 0 ? (path, command) : null;
        // Before creation, the resume waits for the script to start the path.
        if (_created && _resumePatrol is not null)
            BeginPatrol(path);
        else if (_created)
        {
            // The patrol is whatever the restored script activates next.
            Route = null;
        }
    }
}
