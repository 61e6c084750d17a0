/*
 * Sends a squad to a search area and announces a directional search once its leader gets there.
 * Init makes the squad one team, sends the leader to the graph node nearest the ordered position
 * and sets the Tunnel formation. Each Run resends the move order if the leader's destination has
 * changed, then advances _stage. Stage 0 picks a farther node along the direction, and stage 1
 * raises the event when the leader stands on that node. Save and load keep the four fields, so a
 * search can resume mid-way.
 */
using System;
using System.Buffers.Binary;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Ai.Runtime;

/// <summary>
/// Moves to the node nearest a position. Within 8192 units of that node, it retargets 122880 units
/// further along the direction and raises DirectionSearch once there.
/// </summary>
public sealed class Igi2AiSquadMoveSearchInDirection : Igi2AiSquadAction
{
    /// <summary>
    /// Copied from the change in Init, which pops to idle on a default direction, so it is nonzero
    /// after a successful Init.
    /// </summary>
    private Vector3f _direction;
    /// <summary>
    /// Point that distances and the far target are measured from, and the position reported with
    /// the event.
    /// </summary>
    private Vector3d _start;
    /// <summary>
    /// Target node id, compared with the leader's destination node to resend orders and with its
    /// current node to detect arrival.
    /// </summary>
    private int _node;
    /// <summary>
    /// 0 means approaching the first node, 1 means heading to the far node, and 2 means the event
    /// was raised; any other value only idles.
    /// </summary>
    private int _stage;

    public override Igi2AiSquadActionKind Kind => Igi2AiSquadActionKind.MoveSearchInDirection;

    /// <summary>
    /// Fields are written in the same order LoadState reads them, so changing one side requires
    /// changing the other.
    /// </summary>
    public override void SaveState(Igi2AiSquadWords words, Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(words);
        words.Add(_direction);
        words.Add(_start);
        words.Add(_node);
        words.Add(_stage);
    }

    public override void LoadState(Igi2AiSquadWords words, Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(words);
        _direction = words.Single3();
        _start = words.Double3();
        _node = words.Int();
        _stage = words.Int();
    }

    public override bool Init(Igi2AiSquad squad, Igi2AiSquadChange change)
    {
        ArgumentNullException.ThrowIfNull(squad);
        ArgumentNullException.ThrowIfNull(change);

        squad.MakeOneTeam();
        var leader = squad.FirstMember;
        if (leader is null || change.Direction == default)
        {
            squad.PopToIdle();
            return false;
        }

        Igi2AiGraphNode node = null;
        leader.Graph?.ClosestNode(change.Position, false, out node);
        // If no closest node is found, the leader is sent to the node it already occupies.
        _node = node?.Id ?? leader.CurrentNode;
        _direction = change.Direction;
        // With no node found, the start is the origin, so stage 0 measures distance from there.
        _start = node?.Position ?? default;
        _stage = 0;
        squad.ClearMembersPaths();
        squad.ClearMembersActionStacks();
        leader.ReceiveSquadOrder(new Igi2AiSquadOrder
        {
            Kind = Igi2AiSquadOrderKind.MoveToNode,
            Node = _node,
            IsRun = RunsOn(squad)
        });
        squad.SetFormation(0, (int)Igi2AiFormation.Tunnel);
        return true;
    }

    public override bool Run(Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(squad);
        var leader = squad.FirstMember;
        // Tunnel, set in Init, is replaced by Line once the formation timer reaches zero.
        if (squad.FormationTimer == 0)
            squad.SetFormation(0, (int)Igi2AiFormation.Line);

        // The move order is sent again whenever the leader's destination differs from _node.
        if (_node != leader.DestinationNode)
        {
            leader.ReceiveSquadOrder(new Igi2AiSquadOrder
            {
                Kind = Igi2AiSquadOrderKind.MoveToNode,
                Node = _node,
                IsRun = RunsOn(squad)
            });
        }

        switch (_stage)
        {
            case 0:
                // Example: a leader 10000 units from _start stays in stage 0, while one 8000 units
                // away moves on.
                if (Igi2AiMath.Distance(_start, leader.Soldier.Position) >= 8192f)
                    return true;

                var position = Ahead(_start, _direction);
                var graph = leader.Graph;
                if (graph is not null)
                {
                    // If there is no graph or no nearest node, _node is left unchanged, yet the
                    // stage still advances, so stage 1 waits for the first node.
                    var node = graph.Nearest(position, false);
                    if (node is not null)
                    {
                        _node = node.Id;
                        int delay = squad.OrderDelay();
                        leader.ReceiveSquadOrder(new Igi2AiSquadOrder
                        {
                            Kind = Igi2AiSquadOrderKind.MoveToNode,
                            Delay = delay,
                            Node = _node,
                            IsRun = RunsOn(squad)
                        });
                    }
                }

                _stage = 1;
                return true;
            case 1:
                // Moving to stage 2 ensures the event is raised only once per search.
                if (_node == leader.CurrentNode)
                {
                    squad.ReceiveEvent(new Igi2AiSquadEvent
                    {
                        Kind = (int)Igi2AiSquadEventKind.DirectionSearch,
                        Position = _start,
                        Direction = _direction
                    });
                    _stage = 2;
                }

                return true;
            // Run returns true in every stage, so the action stays active after the event until
            // something else replaces it.
            default:
                return true;
        }
    }

    /// <summary>
    /// Returns from plus direction scaled to length 122880. For example, direction (0, 3, 4) has
    /// length 5 and gives an offset of (0, 73728, 98304). A zero direction returns from unchanged.
    /// </summary>
    internal static Vector3d Ahead(Vector3d from, Vector3f direction)
    {
        X87Single length = X87Single.Sqrt(
            (X87Single)direction.X * (X87Single)direction.X +
            (X87Single)direction.Y * (X87Single)direction.Y +
            (X87Single)direction.Z * (X87Single)direction.Z);
        double x = 0;
        double y = 0;
        double z = 0;
        if (length.Value > 0)
        {
            // The scale is computed in X87Single and narrowed to float before it multiplies each
            // component.
            float scale = ((X87Single)122880d / length).F;
            x = ((X87Single)scale * (X87Single)direction.X).Value;
            y = ((X87Single)scale * (X87Single)direction.Y).Value;
            z = ((X87Single)scale * (X87Single)direction.Z).F;
        }

        // The offsets are added to the start point in double precision.
        return new Vector3d(x + from.X, y + from.Y, z + from.Z);
    }
}
