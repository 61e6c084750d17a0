/*
 * Runs the squad's reaction to danger as a staged timer. First comes a short pause and an order
 * for everyone to take cover, then a wait until members settle. Then a visual sweep lasts
 * DangerTimeout times 30 calls before the squad gives up and goes idle. Init plays the full
 * sequence, or jumps to the end of the sweep when the squad is already in danger. SaveState and
 * LoadState must keep the same field order.
 */
using System;
using System.Buffers.Binary;
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2;
using FentaTec.Game.Igi2.Humans;

namespace FentaTec.Game.Igi2.Ai.Runtime;

public sealed class Igi2AiSquadDanger : Igi2AiSquadAction
{
    private Vector3d _position;
    private Vector3f _direction;
    private int _stage;
    private int _timer;

    public override Igi2AiSquadActionKind Kind => Igi2AiSquadActionKind.Danger;

    public override void SaveState(Igi2AiSquadWords words, Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(words);
        words.Add(_position);
        words.Add(_direction);
        words.Add(_stage);
        words.Add(_timer);
    }

    public override void LoadState(Igi2AiSquadWords words, Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(words);
        _position = words.Double3();
        _direction = words.Single3();
        _stage = words.Int();
        _timer = words.Int();
    }

    public override bool Init(Igi2AiSquad squad, Igi2AiSquadChange change)
    {
        ArgumentNullException.ThrowIfNull(squad);
        ArgumentNullException.ThrowIfNull(change);

        _stage = 0;
        _timer = 0;
        _direction = change.Direction;
        _position = change.Position;

        // Re-entering while InDanger is set skips to stage 2 with the timer one short of the
        // timeout. For example, DangerTimeout 10 gives -1 - (-300) = 299, so the next Run makes it
        // 300 and raises DangerTimedOut at once (for a whole-number product).
        if ((squad.Flags & Igi2AiSquadFlags.InDanger) != 0)
        {
            _stage = 2;
            _timer = -1 - X87Single.ToInt32((X87Single)squad.DangerTimeout * (X87Single)(-30d));
        }
        else
        {
            squad.MakeOneTeam();
            squad.ClearMembersPaths();
            squad.PopMembersActionStacks();
        }

        // Set last so the check above sees the state from before this Init; Idle's Init clears it
        // again.
        squad.Flags |= Igi2AiSquadFlags.InDanger;
        return true;
    }

    public override bool Run(Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(squad);

        switch (_stage)
        {
            case 0:
                // Stage 0 counts 15 calls, 0 up to 15, and acts on the 16th.
                if (_timer < 15)
                {
                    _timer++;
                    return true;
                }

                _timer = 0;
                _stage = 1;
                squad.ClearMembersPaths();
                squad.PopMembersActionStacks();
                squad.SendOrderToSquad(new Igi2AiSquadOrder
                {
                    Kind = Igi2AiSquadOrderKind.TakeCover,
                    Delay = squad.OrderDelay(),
                    Position = _position,
                    Direction = new Vector3f(_direction.Z, 0f, 0f)
                });
                return true;
            case 1:
                // Stage 1 returns early while any member still has movement queued or has
                // ActivateInit on top. The timer only counts calls on which every member has
                // settled, and on the 31st such call the action moves to stage 2.
                foreach (var member in squad.Teams[0].Members)
                {
                    if (member.IsEmptyMovementQueue &&
                        !member.IsTop(Igi2AiContent.ActivateInit))
                    {
                        continue;
                    }

                    return true;
                }

                int timer = _timer + 1;
                _timer++;
                if (timer > 30)
                {
                    _stage = 2;
                    _timer = 0;
                }

                return true;
            case 2:
                _timer++;
                if (_timer == 1)
                {
                    // This block runs once, on the first stage 2 call, over a copy of the member
                    // list. Each member gets a sweep order and crouches on a random low bit,
                    // unless its current take-cover spot does not allow crouching.
                    foreach (var member in squad.Teams[0].Members.ToArray())
                    {
                        bool crouch = (squad.World.Random.NextRaw() & 1u) == 0u;
                        var action = member.Actions.Top;
                        if (action != null &&
                            action.Run == (Igi2AiActionCallback)Igi2AiContent.TakeCoverRun &&
                            !Igi2AiContent.CoverAllowsCrouch(action))
                        {
                            crouch = false;
                        }

                        member.ReceiveSquadOrder(new Igi2AiSquadOrder
                        {
                            Kind = Igi2AiSquadOrderKind.VisualSweep,
                            IsCrouch = crouch
                        });
                    }

                    return true;
                }

                // With DangerTimeout 10 the duration is 300. On call 300 the stacks are popped and
                // DangerTimedOut is raised; if the action is still running on the next call, it
                // goes idle and returns false.
                int duration = X87Single.ToInt32((X87Single)squad.DangerTimeout * (X87Single)30d);
                if (_timer == duration)
                {
                    squad.PopMembersActionStacks();
                    squad.ReceiveEvent(new Igi2AiSquadEvent
                    {
                        Kind = (int)Igi2AiSquadEventKind.DangerTimedOut,
                        Position = _position,
                        Direction = _direction
                    });
                    return true;
                }

                if (_timer > duration)
                {
                    squad.PopMembersActionStacks();
                    squad.PopToIdle();
                    return false;
                }

                return true;
            default:
                return true;
        }
    }
}
