/*
 * Resets the squad to a resting state: one team, no targets, Active and InDanger cleared,
 * StopAccuracy firing and empty member action stacks. Run keeps the base behaviour.
 */
using System;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Ai.Runtime;

public sealed class Igi2AiSquadIdle : Igi2AiSquadAction
{
    public override Igi2AiSquadActionKind Kind => Igi2AiSquadActionKind.Idle;

    public override bool Init(Igi2AiSquad squad, Igi2AiSquadChange change)
    {
        ArgumentNullException.ThrowIfNull(squad);
        squad.MakeOneTeam();
        squad.ClearTargetLists();
        squad.Flags &= ~(Igi2AiSquadFlags.Active | Igi2AiSquadFlags.InDanger);
        squad.Teams[0].FiringMode = (int)Igi2AiFiringMode.StopAccuracy;
        squad.ClearMembersActionStacks();
        return true;
    }
}
