/*
 * Advances the squad on a target in two teams. A rear team of members already engaged or in cover
 * holds, while the moving team's leader runs toward the graph node nearest the target. Every 31
 * calls the teams are rebuilt from scratch, and a fresh move order is issued if anyone can see the
 * target. The target survives a save only when it is a player.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Humans;

namespace FentaTec.Game.Igi2.Ai.Runtime;

public sealed class Igi2AiSquadLeapfrog : Igi2AiSquadAction
{
    private int _node;
    private int _movingTeam;
    private int _timer;
    private IAiDetectable _target;
    private readonly Igi2AiSpreadOut _spread = new();

    public override Igi2AiSquadActionKind Kind => Igi2AiSquadActionKind.Leapfrog;

    public override void SaveState(Igi2AiSquadWords words, Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(words);
        ArgumentNullException.ThrowIfNull(squad);
        words.Add(_node);
        words.Add(_movingTeam);
        words.Add(_timer);
        // Players are written as index plus one, so 0 means no target. Any non-player target is
        // also written as 0 and loads as null, which makes Run send the squad idle.
        words.Add(_target is IAiPlayer player ? squad.World.Players.IndexOf(player) + 1 : 0);
        _spread.SaveState(words);
    }

    public override void LoadState(Igi2AiSquadWords words, Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(words);
        ArgumentNullException.ThrowIfNull(squad);
        _node = words.Int();
        _movingTeam = words.Int();
        _timer = words.Int();
        int playerIndex = words.Int() - 1;
        _target = playerIndex >= 0 && playerIndex < squad.World.Players.Count
            ? squad.World.Players[playerIndex] as IAiDetectable
            : null;
        _spread.LoadState(words);
    }

    public override bool Init(Igi2AiSquad squad, Igi2AiSquadChange change)
    {
        ArgumentNullException.ThrowIfNull(squad);
        ArgumentNullException.ThrowIfNull(change);

        squad.MakeOneTeam();
        foreach (var member in squad.Teams[0].Members)
        {
            member.DestinationNode = member.CurrentNode;
        }

        _node = -1;
        _movingTeam = 1;
        // An explicit target from the change wins; otherwise the first squad target's enemy is
        // used, or null.
        _target = change.Target ?? (squad.Targets.Count > 0 ? squad.Targets[0].Enemy : null);
        _spread.UpdateTimer = 0;
        _timer = 0;
        _spread.Center = Igi2AiSpreadOut.FindCenter(squad);
        _spread.Turn = default;
        squad.Teams[_movingTeam].FiringMode = (int)Igi2AiFiringMode.StopAccuracy;
        squad.Teams[1 - _movingTeam].FiringMode = (int)Igi2AiFiringMode.StopAccuracy;
        UpdateTeams(squad);
        return true;
    }

    public override bool Run(Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(squad);
        if (_target is null)
        {
            squad.PopToIdle();
            return true;
        }

        Advance(squad);
        return true;
    }

    protected override void OnDeInit() => _target = null;

    private void UpdateTeams(Igi2AiSquad squad)
    {
        squad.MakeOneTeam();
        int rearIndex = 1 - _movingTeam;
        float distanceToTarget = squad.DistanceToTarget(rearIndex);
        // Members are copied out before both teams are emptied, then redistributed.
        var members = squad.Teams[0].Members.ToList();
        squad.Teams[0].Members.Clear();
        squad.Teams[1].Members.Clear();
        foreach (var member in members)
        {
            // A member joins the rear team when it is on a cover node. It also joins when it has a
            // target, is not a shotgun soldier, and is close, has a sniper scope, lies flat or has
            // a member timer below 150.
            bool closeCombat = member.GetTarget(true) is not null &&
                               ((distanceToTarget < 122880f ||
                                 member.HasSniperScope() ||
                                 member.Soldier.Pose == Igi2HumanPose.LyingFlat ||
                                 member.MemberTimer < 150) &&
                                !member.IsShotgunSoldier()) ||
                               member.IsOnCoverNode();
            squad.Teams[closeCombat ? rearIndex : _movingTeam].Members.Add(member);
        }

        var leader = squad.Teams[_movingTeam].Leader;
        // _node starts at the moving leader's node; with no moving leader it keeps its value.
        if (leader is not null) _node = leader.CurrentNode;
        squad.TeamCount = 2;
    }

    private void Advance(Igi2AiSquad squad)
    {
        int movingTeam = _movingTeam;
        int rearIndex = 1 - movingTeam;
        float distanceToTarget = squad.DistanceToTarget(rearIndex);
        if (squad.FormationTimer == 0)
            squad.SetFormation(movingTeam, (int)Igi2AiFormation.Line);

        // _timer is set to 30 after each pass, so the body runs once in 31 calls: 30 calls
        // decrement it to 0 and the next one acts.
        if (_timer > 0)
        {
            _timer--;
            return;
        }

        // Spreading the rear sideways needs at least two rear members and a target distance above
        // the threshold.
        if (distanceToTarget > 122880f && squad.Teams[rearIndex].Members.Count > 1)
        {
            _spread.Center = Igi2AiSpreadOut.FindCenter(squad);
            _spread.SpreadSideways(squad, _target.DetectablePosition, rearIndex);
        }

        _timer = 30;
        UpdateTeams(squad);
        foreach (var member in squad.Teams[rearIndex].Members.ToArray())
        {
            if (member.IsTop(Igi2AiContent.CombatIdleInit) ||
                member.IsTop(Igi2AiContent.ActivateInit))
            {
                continue;
            }

            member.Actions.PopUntilPushable(member);
        }

        // No move happens unless someone in either team sees the target, the moving team is
        // non-empty, and its leader has an empty movement queue and a graph.
        if (squad.FirstMemberWithVisibleTarget(rearIndex) < 0 &&
            squad.FirstMemberWithVisibleTarget(movingTeam) < 0)
        {
            return;
        }

        if (squad.Teams[movingTeam].Members.Count <= 0)
            return;

        var leader = squad.Teams[movingTeam].Leader;
        if (!leader.IsEmptyMovementQueue || leader.Graph is null)
            return;

        var movingTarget = leader.Graph.Nearest(_target.DetectablePosition, false);
        if (movingTarget is null)
            return;
        int currentNode = leader.CurrentNode;
        _node = movingTarget.Id;
        // _node is updated even when the leader already stands on the nearest node; in that case
        // no order is sent.
        if (movingTarget.Id == currentNode)
            return;

        // Leadership passes to the first moving member without a visible target, if any, before
        // the sound and the run order go to the leader.
        int newLeader = squad.FirstMemberWithoutVisibleTarget(movingTeam);
        if (newLeader >= 0)
            squad.Teams[movingTeam].MakeLeader(newLeader);

        var soundLeader = squad.Teams[movingTeam].Leader;
        if (soundLeader is not null)
            squad.SelectAndPlaySound(11, soundLeader);
        int delay = squad.OrderDelay();
        squad.Teams[movingTeam].Leader?.ReceiveSquadOrder(new Igi2AiSquadOrder
        {
            Kind = Igi2AiSquadOrderKind.MoveToNode,
            Delay = delay,
            Node = _node,
            IsRun = true
        });
        squad.SetFormation(movingTeam, (int)Igi2AiFormation.Line);
        squad.ClearTeamsMemberTimers(movingTeam);
    }
}
