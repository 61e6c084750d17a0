/*
 * Sends one member to investigate a position while the rest of the squad looks at it. After
 * InquireTimeout times 30 calls it raises HeardShotByMe. The receiver from the change must be in
 * team 0, or the squad goes idle at once.
 */
using System;
using System.Buffers.Binary;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Ai.Runtime;

public sealed class Igi2AiSquadInquire : Igi2AiSquadAction
{
    private int _timer;

    public override Igi2AiSquadActionKind Kind => Igi2AiSquadActionKind.Inquire;

    public override void SaveState(Igi2AiSquadWords words, Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(words);
        words.Add(_timer);
    }

    public override void LoadState(Igi2AiSquadWords words, Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(words);
        _timer = words.Int();
    }

    public Vector3d Position { get; private set; }

    public override bool Init(Igi2AiSquad squad, Igi2AiSquadChange change)
    {
        ArgumentNullException.ThrowIfNull(squad);
        ArgumentNullException.ThrowIfNull(change);

        _timer = 0;
        Position = change.Position;
        squad.MakeOneTeam();
        squad.Teams[0].FiringMode = (int)Igi2AiFiringMode.Accuracy;

        // A null receiver and one not found in the team both give -1, so Init returns false after
        // PopToIdle.
        int leaderIndex = change.Receiver is null
            ? -1
            : squad.Teams[0].Members.IndexOf(change.Receiver);
        if (leaderIndex < 0)
        {
            squad.PopToIdle();
            return false;
        }

        squad.Teams[0].MakeLeader(leaderIndex);
        squad.SendOrderToSquad(new Igi2AiSquadOrder
        {
            Kind = Igi2AiSquadOrderKind.LookAtPosition,
            Delay = squad.OrderDelay(),
            Position = Position
        });

        int delay = squad.OrderDelay();
        // The inquire order goes to FirstMember, with its own delay drawn after the squad-wide
        // look order.
        squad.FirstMember?.ReceiveSquadOrder(new Igi2AiSquadOrder
        {
            Kind = Igi2AiSquadOrderKind.Inquire,
            Delay = delay,
            Position = change.Position
        });
        return true;
    }

    public override bool Run(Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(squad);

        int timeout = X87Single.ToInt32((X87Single)squad.InquireTimeout * (X87Single)30d);
        // For example, InquireTimeout 5 gives 150. Once that is reached, _timer stops advancing,
        // so the event is raised on each later call until the action changes.
        if (_timer >= timeout)
        {
            var target = squad.Targets.Count > 0 ? squad.Targets[0].LastPosition : squad.FirstMember.Soldier.Position;
            squad.ReceiveEvent((int)Igi2AiSquadEventKind.HeardShotByMe, target);
            return true;
        }

        _timer++;
        return true;
    }
}
