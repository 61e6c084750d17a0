/*
 * Builds read-only text and values that expose the guard's internal state for inspection,
 * formatted with the invariant culture. Free-position searches made here pass claim as false, so
 * they neither claim nodes nor overwrite LastFreeSearch. Positions in the tick description are
 * divided by FreePositionRayHeightInUnits to show metres.
 */
using System.Globalization;
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;

namespace FentaTec.Game.Igi1.Ai;

public sealed partial class Igi1HumanAi
{
    /// <summary>
    /// -1 until the first steering or body step records a value.
    /// </summary>
    public float LastSteeringForward { get; private set; } = -1f;

    public double LastAdvanceRm { get; private set; } = -1d;

    public string LastFreeSearch { get; private set; } = "-";

    public AiMovementOutcome LastSteeringOutcome { get; private set; }

    public Vector3d? LastMovedTo { get; private set; }

    public double LastFacingDeg { get; private set; }

    /// <summary>
    /// The next waypoint the route steers for, or null when no route is being stepped.
    /// </summary>
    public Vector3d? DebugWaypoint => _route.Count > 0 ? _route[0].Point : null;

    public int SweepPhase => _schedule.Phase;

    /// <summary>
    /// -1 when the man has no patrol record.
    /// </summary>
    public int PatrolNotVisibleTicks => _patrol?.NotVisibleTicks ?? -1;

    public int ClaimedNodeId => _occupancy?.ClaimedNode(this) ?? -1;

    /// <summary>
    /// Formatted as follow target node, then the re-search flag as 0 or 1, then the patrol
    /// destination. Missing values show as -1.
    /// </summary>
    public string FollowState =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"{_followTargetNode}/{(_followResearch ? 1 : 0)}/{_patrol?.DestinationNodeId ?? -1}");

    public string SlotState(int target)
    {
        // "-" for an id the guard does not track.
        if (!_tracked.TryGetValue(target, out var human))
            return "-";
        return string.Create(
            CultureInfo.InvariantCulture,
            $"cone={human.Slot.ConeCooldown} ray={human.Slot.RayCooldown} incone={(human.Slot.IsInCone ? 1 : 0)} visible={(human.Slot.IsVisible ? 1 : 0)} registered={(human.Slot.IsRegistered ? 1 : 0)}");
    }

    public string DescribeCombat()
    {
        // Uses the record's seen position, or the last seen feet.
        var believed = Target is { HasBeenSeen: true } target ? target.Position : _lastSeenFeet;
        int? toward = null;
        int? away = null;
        if (_patrol != null)
        {
            // Searches toward and away from the target, without claiming, so the read-out changes
            // nothing.
            toward = FindFreePosition(believed, true, false);
            away = FindFreePosition(believed, false, false);
        }

        return $"arm={Arm} act={Activity} pa={PatrolAction} phase={CombatPhase} state={CombatState} " +
               $"vis={TargetSlot.IsVisible} cone={TargetSlot.IsInCone} lost={_patrol?.NotVisibleTicks ?? -1} " +
               $"cap={_pendingActions.PriorityCap} node={CurrentNode}->{DestinationNode} route={_route.Count} " +
               $"moving={_movingInCombat} trigger={Combat.PullTrigger} " +
               $"believed=({believed.X:F0},{believed.Y:F0},{believed.Z:F0}) " +
               $"toward={toward?.ToString(CultureInfo.InvariantCulture) ?? "-"} " +
               $"away={away?.ToString(CultureInfo.InvariantCulture) ?? "-"}";
    }

    public string DescribeTick()
    {
        // Lists pending action names in the pending list's order, with the common prefix removed.
        var stack = string.Join(
            ">", _pendingActions.Actions.Select(a => a.Name.Replace("AIAction_", "", StringComparison.Ordinal)));
        // Lists each event type from 0 up to UseObjectSlot with a pending count, shown as type x
        // count.
        var pending = string.Join(
            ",",
            Enumerable.Range(0, UseObjectSlot)
                .Select(i => (AiEvent)i)
                .Where(t => Events.PendingCount(t) > 0)
                .Select(t => $"{t}x{Events.PendingCount(t)}"));
        var enemies = string.Join(
            ",", _enemies.Select(e => $"{e.Id}{(e.Slot.IsInCone ? "c" : "")}{(e.Slot.IsVisible ? "v" : "")}"));
        var patrol = Route is { } route
            ? $"path {route.Path.Id} cmd {route.Current?.Kind}({route.Current?.Operand})"
            : "-";
        var lastActions = string.Join(
            ";",
            LastActions.Select(a =>
                a.Name.Replace("AIAction_", "", StringComparison.Ordinal) + "(" + string.Join(",", a.Arguments) + ")"));
        var claim = _occupancy?.ClaimedNode(this)?.ToString(CultureInfo.InvariantCulture) ?? "-";
        // Coordinates are shown in metres, along with the node nearest the believed position.
        var believed = Target is { HasBeenSeen: true } target
            ? $"({target.Position.X / FreePositionRayHeightInUnits:0.0},{target.Position.Y / FreePositionRayHeightInUnits:0.0}) tnode={NearestNode(target.Position)}"
            : "-";
        // -1 when no alarm trigger is set. Otherwise the distance to the trigger in metres.
        var alarmDistance = AlarmTriggerId != -1 ? GetAlarmTriggerDistance() / FreePositionRayHeightInUnits : -1d;
        return $"act={Activity} run={_runningAction?.Replace("AIAction_", "", StringComparison.Ordinal) ?? "-"} stack=[{stack}] patrol=[{patrol}] alarm={AlarmTriggerId}/{AlarmControlId}/{AlarmAccess}:{alarmDistance:0.0}m last=[{lastActions}] " +
               $"evt={LastDispatchedEvent?.ToString() ?? "-"} pend=[{pending}] tgt={_targetId} reg={TargetSlot.IsRegistered} " +
               $"cone={TargetSlot.IsInCone} vis={TargetSlot.IsVisible} alert={Alerted} inst={_combatInstalled} phase={CombatPhase} " +
               $"state={CombatState} trig={Combat.PullTrigger} pa={PatrolAction} route={_route.Count} dest={DestinationNode} node={CurrentNode} onNode={CurrentNode < 0 || IsStandingOnNode(CurrentNode)} latched={_repositionLatched} chooses={_chooserCalls} claim={claim} " +
               $"believed={believed} " +
               $"enemies=[{enemies}] facing={Facing * 180d / Math.PI:0} eyeYaw={Math.Atan2(-Eye.Orientation.M12, Eye.Orientation.M22) * 180d / Math.PI:0} " +
               $"pos=({Position.X / FreePositionRayHeightInUnits:0.0},{Position.Y / FreePositionRayHeightInUnits:0.0},{Position.Z / FreePositionRayHeightInUnits:0.0})";
    }

    public string DescribeFreeSearch()
    {
        var enemy = Target is { HasBeenSeen: true } target ? target.Position : _lastSeenFeet;
        var targetNode = NearestNode(enemy);
        if (_graph is null || targetNode < 0)
            return "-";
        var graph = _graph;
        // Candidates are the target's node and each node linked to it. F marks a full node, s a
        // node that sees the target from the probe height, and r a node that shortens the route.
        var candidates = new[] { targetNode }.Concat(graph.LinksOf(targetNode).Select(link => link.Other(targetNode)));
        return string.Join(" ", candidates.Select(id =>
        {
            var node = graph.NodeAt(id);
            var full = _occupancy?.IsFull(graph, id) ?? false;
            var seen = node is not null
                       && (_sight == null || _sight(
                           new Vector3d(node.Position.X, node.Position.Y, node.Position.Z + FreePositionRayHeightOf(graph)),
                           AimPointOf(enemy),
                           null));
            var shorter = AiFreePosition.ShortensTheRoute(graph, id, CurrentNode, targetNode);
            return $"{id}:{(full ? "F" : "")}{(seen ? "s" : "")}{(shorter ? "r" : "")}";
        }));
    }

    /// <summary>
    /// Lazily yields every node within the radius, with its links, in metres.
    /// </summary>
    public IEnumerable<string> DescribeNodesNear(Vector3d point, double radius)
    {
        if (_graph is null)
            yield break;
        foreach (var node in _graph.Nodes)
        {
            var distance = Vector3d.Distance(node.Position, point);
            if (distance > radius)
                continue;
            var links = string.Join(",", _graph.LinksOf(node.Id).Select(link => link.Other(node.Id)));
            yield return $"node {node.Id} ({node.Position.X / FreePositionRayHeightInUnits:0.0},{node.Position.Y / FreePositionRayHeightInUnits:0.0},{node.Position.Z / FreePositionRayHeightInUnits:0.0}) " +
                         $"d={distance / FreePositionRayHeightInUnits:0.0} r={node.Radius:0.00} criteria={node.Criteria} links=[{links}]";
        }
    }

    public string AimText
    {
        get
        {
            // The view position provider takes precedence over the eye, as it does in steering.
            var eye = ViewPositionProvider?.Invoke() ?? EyePosition();
            var tracked = _combat?.TrackedAim ?? default(Vector3d);
            var target = TargetHuman != null ? TrueAimPoint() : default;
            return string.Create(
                CultureInfo.InvariantCulture,
                $"eye=({eye.X:0.0},{eye.Y:0.0},{eye.Z:0.0}) trk=({tracked.X:0.0},{tracked.Y:0.0},{tracked.Z:0.0}) tgt=({target.X:0.0},{target.Y:0.0},{target.Z:0.0}) vp={ViewPitch:0.000000}");
        }
    }

    public string ClaimedPositionText =>
        _combatFreePosition is { } position
            ? string.Create(CultureInfo.InvariantCulture, $"({position.X:0.0},{position.Y:0.0})")
            : "-";
}
