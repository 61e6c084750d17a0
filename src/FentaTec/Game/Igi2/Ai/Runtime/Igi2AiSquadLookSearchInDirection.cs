/*
 * Has the squad look toward a position, wait 90 calls, then walk the leader to the graph node
 * nearest a point ahead along the given direction. The action goes idle once the leader stands on
 * that node. Stage 1 re-sends the move order whenever the leader's destination differs from the
 * chosen node.
 */
using System;
using System.Buffers.Binary;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Ai.Runtime;

public sealed class Igi2AiSquadLookSearchInDirection : Igi2AiSquadAction
{
    private Vector3f _direction;
    private int _stage;
    private int _timer;
    private int _node;

    public override Igi2AiSquadActionKind Kind => Igi2AiSquadActionKind.LookSearchInDirection;

    public override void SaveState(Igi2AiSquadWords words, Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(words);
        words.Add(_direction);
        words.Add(_stage);
        words.Add(_timer);
        words.Add(_node);
    }

    public override void LoadState(Igi2AiSquadWords words, Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(words);
        _direction = words.Single3();
        _stage = words.Int();
        _timer = words.Int();
        _node = words.Int();
    }

    public override bool Init(Igi2AiSquad squad, Igi2AiSquadChange change)
    {
        ArgumentNullException.ThrowIfNull(squad);
        ArgumentNullException.ThrowIfNull(change);

        squad.MakeOneTeam();
        var leader = squad.FirstMember;
        // A zero direction or an empty squad ends the action at once, returning false after
        // PopToIdle.
        if (leader is null || change.Direction == default)
        {
            squad.PopToIdle();
            return false;
        }

        _direction = change.Direction;
        _stage = 0;
        _timer = 0;
        _node = -1;
        squad.ClearMembersPaths();

        int delay = squad.OrderDelay();
        leader.ReceiveSquadOrder(new Igi2AiSquadOrder
        {
            Kind = Igi2AiSquadOrderKind.LookAtPosition,
            Delay = delay,
            Position = change.Position
        });
        squad.SetFormation(0, (int)Igi2AiFormation.Line);
        return true;
    }

    public override bool Run(Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(squad);
        var leader = squad.FirstMember;
        if (squad.FormationTimer == 0)
            squad.SetFormation(0, (int)Igi2AiFormation.Line);

        switch (_stage)
        {
            case 0:
                _timer++;
                // Stage 0 returns for calls 1 to 90 and acts on the 91st.
                if (_timer <= 90)
                    return true;

                // The target point comes from Igi2AiSquadMoveSearchInDirection.Ahead. Without a
                // graph or a nearest node, no order is sent and stage 1 starts with _node still
                // -1.
                var position = Igi2AiSquadMoveSearchInDirection.Ahead(leader.Soldier.Position, _direction);
                var graph = leader.Graph;
                if (graph is not null)
                {
                    var node = graph.Nearest(position, false);
                    if (node is not null)
                    {
                        _node = node.Id;
                        int delay = squad.OrderDelay();
                        // This order sets no IsRun, unlike the ones in Move and Leapfrog.
                        leader.ReceiveSquadOrder(new Igi2AiSquadOrder
                        {
                            Kind = Igi2AiSquadOrderKind.MoveToNode,
                            Delay = delay,
                            Node = _node
                        });
                    }
                }

                _stage = 1;
                return true;
            case 1:
                // Any call where the leader's destination is not _node re-sends the order instead
                // of checking arrival.
                if (_node != leader.DestinationNode)
                {
                    int delay = squad.OrderDelay();
                    leader.ReceiveSquadOrder(new Igi2AiSquadOrder
                    {
                        Kind = Igi2AiSquadOrderKind.MoveToNode,
                        Delay = delay,
                        Node = _node
                    });
                    return true;
                }

                // Arrival is checked only once the destination matches; the action goes idle when
                // the leader's current node is _node.
                if (_node == leader.CurrentNode)
                    squad.PopToIdle();
                return true;
            default:
                return true;
        }
    }
}
