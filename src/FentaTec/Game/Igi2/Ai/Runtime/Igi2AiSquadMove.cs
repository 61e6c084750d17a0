/*
 * Runs the squad's leader to the graph node nearest a given position in tunnel formation, and goes
 * idle when the first member reaches it. Run re-sends the move order when leadership has changed
 * or the leader's top action is no longer the order.
 */
using System;
using System.Buffers.Binary;
using System.Linq;

namespace FentaTec.Game.Igi2.Ai.Runtime;

public sealed class Igi2AiSquadMove : Igi2AiSquadAction
{
    private int _node;
    private Igi2HumanAi _ordered;

    public override Igi2AiSquadActionKind Kind => Igi2AiSquadActionKind.Move;

    public override void SaveState(Igi2AiSquadWords words, Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(words);
        ArgumentNullException.ThrowIfNull(squad);
        words.Add(_node);
        // _ordered is saved as its index in squad.Members, or -1 when it is null or no longer a
        // member. Loading maps an out-of-range index to null.
        int orderedIndex = -1;
        int index = 0;
        if (_ordered is not null)
        {
            foreach (var member in squad.Members)
            {
                if (ReferenceEquals(member, _ordered))
                {
                    orderedIndex = index;
                    break;
                }

                index++;
            }
        }

        words.Add(orderedIndex);
    }

    public override void LoadState(Igi2AiSquadWords words, Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(words);
        ArgumentNullException.ThrowIfNull(squad);
        _node = words.Int();
        int orderedIndex = words.Int();
        _ordered = orderedIndex >= 0 ? squad.Members.ElementAtOrDefault(orderedIndex) : null;
    }

    public override bool Init(Igi2AiSquad squad, Igi2AiSquadChange change)
    {
        ArgumentNullException.ThrowIfNull(squad);
        ArgumentNullException.ThrowIfNull(change);

        squad.MakeOneTeam();
        var leader = squad.FirstMember;
        var action = this;
        // Falls back to the leader's current node when it has no graph or no node is found. Then
        // no order is sent, and the first Run goes idle if the leader has not moved.
        action._node = leader.Graph?.Nearest(change.Position, false)?.Id
            ?? leader.CurrentNode;
        if (leader.CurrentNode != _node)
        {
            _ordered = leader;
            int delay = squad.OrderDelay();
            leader.ReceiveSquadOrder(new Igi2AiSquadOrder
            {
                Kind = Igi2AiSquadOrderKind.MoveToNode,
                Delay = delay,
                Node = _node,
                IsRun = true
            });
            squad.SetFormation(0, (int)Igi2AiFormation.Tunnel);
        }

        return true;
    }

    public override bool Run(Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(squad);
        var leader = squad.FirstMember;
        if (leader.CurrentNode == _node)
        {
            squad.PopToIdle();
            return true;
        }

        if (squad.FormationTimer == 0)
            squad.SetFormation(0, (int)Igi2AiFormation.Tunnel);

        // The order is left alone while the same leader still has the move-order action on top, or
        // an action whose priority equals the rank of SquadMemberOutOfFormation. Otherwise it is
        // issued again and _ordered is updated.
        if (ReferenceEquals(leader, _ordered))
        {
            if (leader.IsTop(Igi2AiContent.MoveToNodeSquadOrderInit))
                return true;

            if ((leader.Actions.Top?.Priority ?? -1) == leader.Events.RankOf((int)Igi2AiSquadEventKind.SquadMemberOutOfFormation))
                return true;
        }

        _ordered = leader;
        int delay = squad.OrderDelay();
        leader.ReceiveSquadOrder(new Igi2AiSquadOrder
        {
            Kind = Igi2AiSquadOrderKind.MoveToNode,
            Delay = delay,
            Node = _node,
            IsRun = true
        });
        return true;
    }
}
