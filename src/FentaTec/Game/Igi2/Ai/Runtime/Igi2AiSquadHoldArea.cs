/*
 * Keeps the squad together in place while it has targets, turning idle members toward the nearest
 * last-known target position. It goes idle after more than 150 calls without targets. Only the
 * timer is saved.
 */
using System;
using System.Buffers.Binary;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Ai.Runtime;

public sealed class Igi2AiSquadHoldArea : Igi2AiSquadAction
{
    private int _timer;

    public override Igi2AiSquadActionKind Kind => Igi2AiSquadActionKind.HoldArea;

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

    public override bool Init(Igi2AiSquad squad, Igi2AiSquadChange change)
    {
        ArgumentNullException.ThrowIfNull(squad);
        squad.Teams[0].FiringMode = (int)Igi2AiFiringMode.StopAccuracy;
        squad.MakeOneTeam();
        _timer = 0;
        return true;
    }

    public override bool Run(Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(squad);

        // The timer is not reset when targets return, so the 150 counts every targetless call
        // since Init.
        if (squad.Targets.Count <= 0)
        {
            _timer++;
            if (_timer > 150)
                squad.PopToIdle();
            return true;
        }

        // Only members with CombatIdleInit on top and no current or listed live enemy are
        // redirected; others are skipped.
        foreach (var member in squad.Teams[0].Members.ToArray())
        {
            if (!member.IsTop(Igi2AiContent.CombatIdleInit) ||
                member.GetTarget(true) != null ||
                member.NearestLiveEnemyListed() != null)
            {
                continue;
            }

            var origin = member.Soldier.Position;
            Igi2AiSquadTarget best = null;
            float bestDistance = 0f;
            foreach (var target in squad.Targets)
            {
                float distance = Igi2AiMath.Distance(origin, target.LastPosition);
                // Strict less-than keeps the earlier target on a tie; for example, distances 5, 3,
                // 3 pick the second.
                if (best == null || distance < bestDistance)
                {
                    bestDistance = distance;
                    best = target;
                }
            }

            if (best != null)
            {
                member.ReceiveSquadOrder(new Igi2AiSquadOrder
                {
                    Kind = Igi2AiSquadOrderKind.LookAtPosition,
                    Position = best.LastPosition
                });
            }
        }

        return true;
    }
}
