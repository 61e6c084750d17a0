/*
 * Lets QVM scripts drive the squad AI: Register binds each AISquad_ native name to a method here,
 * and binds two integer variables to the world's squad-script state and event. The natives act on
 * the world's current squad, read its current event and receivers, push or clear squad actions,
 * and hand orders to single members through ReceiveSquadOrder. Script ranges are turned into world
 * units by a factor of 4096.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Ai.Runtime;

/// <summary>
/// Holds only the world; squad state is looked up through _world.CurrentSquad at each call, so one
/// instance serves whichever squad is current.
/// </summary>
public sealed class Igi2AiSquadNatives
{
    private readonly Igi2AiWorld _world;

    public Igi2AiSquadNatives(Igi2AiWorld world)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
    }

    /// <summary>
    /// Looked up on every access; it throws InvalidOperationException when the world has no current
    /// squad script.
    /// </summary>
    private Igi2AiSquad Squad => _world.CurrentSquad
        ?? throw new InvalidOperationException("No squad script is running.");

    public void Register(NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(natives);
        natives.RegisterFunction("AISquad_GetState", GetState, 0, QvmValueKind.Integer);
        natives.RegisterFunction("AISquad_GetEvent", GetEvent, 0, QvmValueKind.Integer);
        natives.RegisterFunction("AISquad_SwitchState", SwitchState, 0, QvmValueKind.Integer);
        natives.RegisterFunction("AISquad_GetSquadType", GetSquadType, 0, QvmValueKind.Integer);
        natives.RegisterFunction("AISquad_HasTarget", HasTarget, 0, QvmValueKind.Integer);
        natives.RegisterFunction("AISquad_ReceiverLookAtEvent", ReceiverLookAtEvent, 0, QvmValueKind.Integer);
        natives.RegisterFunction("AISquad_ReceiverLookInApproxEventDirection", ReceiverLookInApproxEventDirection, 0, QvmValueKind.Integer);
        natives.RegisterFunction("AISquad_TriggerAlarm", TriggerAlarm, 0, QvmValueKind.Integer);
        natives.RegisterFunction("AISquad_ManStationaryGun", ManStationaryGun, 0, QvmValueKind.Integer);
        natives.RegisterFunction("AISquad_MoveToNode", MoveToNode, 0, QvmValueKind.Integer);
        natives.RegisterFunction("AISquad_Patrol", Patrol, 0, QvmValueKind.Integer);
        natives.RegisterFunction("AISquad_ThrowGrenade", ThrowGrenade, 0, QvmValueKind.Integer);
        natives.RegisterFunction("AISquad_GetCurrentPatrolID", GetCurrentPatrolId, 0, QvmValueKind.Integer);
        natives.RegisterFunction("AISquad_GetEventSpecificInt32", GetEventSpecificInt32, 0, QvmValueKind.Integer);
        natives.RegisterFunction("AISquad_GetDistanceToEvent", GetDistanceToEvent, 0, QvmValueKind.Integer);
        natives.RegisterFunction("AISquad_DefaultHandler", DefaultHandler, 0, QvmValueKind.Integer);
        natives.RegisterFunction("AISquad_ReceiverHasTarget", ReceiverHasTarget, 0, QvmValueKind.Integer);
        natives.RegisterFunction("AISquad_PlaySoundAtReceiversPos", PlaySoundAtReceiversPosition, 0, QvmValueKind.Integer);
        natives.RegisterFunction("AISquad_TriggerEvent", TriggerEvent, 0, QvmValueKind.Integer);
        // Both variables read and write through the world on every access, so a script's
        // assignment lands in _world and later reads see the latest value.
        natives.RegisterVariable("AISquad_nSquadState", new QvmIntegerVariable(() => _world.SquadScriptState, value => _world.SquadScriptState = value));
        natives.RegisterVariable("AISquad_nEvent", new QvmIntegerVariable(() => _world.SquadScriptEvent, value => _world.SquadScriptEvent = value));
    }

    // QVM boolean =  integer 1/0. C#'s ternary can't unify QvmValue with a
    // C# int, so a tiny coercion helper keeps the natives terse.
    private static QvmValue Bool(bool value) => QvmValue.FromInt32(value ? 1 : 0);

    private QvmValue GetState(QvmCallContext call) => QvmValue.FromInt32(Squad.State);

    /// <summary>
    /// -1 stands for no current event.
    /// </summary>
    private QvmValue GetEvent(QvmCallContext call) => QvmValue.FromInt32(Squad.CurrentEvent?.Kind ?? -1);

    private QvmValue GetSquadType(QvmCallContext call) => QvmValue.FromInt32(Squad.SquadType);

    private QvmValue HasTarget(QvmCallContext call)
    {
        var squad = Squad;
        return Bool(squad.Targets.Count > 0);
    }

    /// <summary>
    /// Takes the next action kind and, optionally, a sound kind; with a wrong argument count it
    /// does nothing and returns 1. The sound is played for the first member before the pop and is
    /// then handed to the new action. The stack is popped and cleared before the push, so a kind
    /// that Create does not know leaves the squad with no action.
    /// </summary>
    private QvmValue SwitchState(QvmCallContext call)
    {
        if (call.ArgumentCount is < 1 or > 2)
        {
            return QvmValue.FromInt32(1);
        }

        var squad = Squad;
        IIgi2SoundInstance? sound = null;
        if (call.ArgumentCount == 2)
        {
            int kind = call.GetInt32(1);
            // When the next action kind is 2, that sound kind's last-played entry is zeroed before
            // the sound is selected.
            if (call.GetInt32(0) == 2)
            {
                _world.VoiceLastPlayed[kind] = 0;
            }

            sound = squad.SelectAndPlaySound(kind, squad.FirstMember);
        }

        int next = call.GetInt32(0);
        var change = new Igi2AiSquadChange { NextAction = next, PopMembers = true };
        squad.Pop(change);
        squad.ClearActionStack(true);
        var action = Create((Igi2AiSquadActionKind)next);
        if (action is not null)
        {
            action.SwitchStateSound = sound;
            squad.Push(action, change);
        }

        return QvmValue.FromInt32(1);
    }

    /// <summary>
    /// Builds a fresh action for the listed kinds. Any other kind, Patrol among them, yields null,
    /// so the Patrol native pushes its action directly.
    /// </summary>
    private static Igi2AiSquadAction? Create(Igi2AiSquadActionKind kind) => kind switch
    {
        Igi2AiSquadActionKind.Idle => new Igi2AiSquadIdle(),
        Igi2AiSquadActionKind.HoldArea => new Igi2AiSquadHoldArea(),
        Igi2AiSquadActionKind.Inquire => new Igi2AiSquadInquire(),
        Igi2AiSquadActionKind.SearchArea => new Igi2AiSquadSearchArea(),
        Igi2AiSquadActionKind.Move => new Igi2AiSquadMove(),
        Igi2AiSquadActionKind.Leapfrog => new Igi2AiSquadLeapfrog(),
        Igi2AiSquadActionKind.MoveSearchInDirection => new Igi2AiSquadMoveSearchInDirection(),
        Igi2AiSquadActionKind.LookSearchInDirection => new Igi2AiSquadLookSearchInDirection(),
        Igi2AiSquadActionKind.Danger => new Igi2AiSquadDanger(),
        _ => null,
    };

    private QvmValue ReceiverLookAtEvent(QvmCallContext call)
    {
        var squad = Squad;
        var current = squad.CurrentEvent;
        if (current is not null)
        {
            // The loop walks a ToArray copy, so changes to the receiver list made while orders go
            // out do not affect it; each receiver gets its own OrderDelay call.
            foreach (var receiver in current.Receivers.ToArray())
            {
                int delay = squad.OrderDelay();
                receiver.ReceiveSquadOrder(new Igi2AiSquadOrder
                {
                    Kind = Igi2AiSquadOrderKind.LookAtEvent,
                    Delay = delay,
                    Position = current.Position,
                    Timer = receiver.Events.RankOf(46),
                });
            }
        }

        return QvmValue.FromInt32(1);
    }

    // The event-direction order: a delay, a timer, six look-around sectors,
    // and a z rotation carried as the receiver's rank for event 46.
    private QvmValue ReceiverLookInApproxEventDirection(QvmCallContext call)
    {
        var squad = Squad;
        var current = squad.CurrentEvent;
        if (current is not null)
        {
            foreach (var receiver in current.Receivers.ToArray())
            {
                int delay = squad.OrderDelay();
                receiver.ReceiveSquadOrder(new Igi2AiSquadOrder
                {
                    Kind = Igi2AiSquadOrderKind.LookInApproxDirection,
                    Delay = delay,
                    Position = current.Position,
                    Timer = 450,
                    SectorResolution = 6,
                    Direction = new FentaTec.Core.Numerics.Vector3f(0f, 0f, receiver.Events.RankOf(46)),
                });
            }
        }

        return QvmValue.FromInt32(1);
    }

    // The squad's alarm: when its control exists and is not yet raised, the
    // member closest to the alarm trigger is sent to activate it, if he is
    // within the task's run distance.
    private QvmValue TriggerAlarm(QvmCallContext call)
    {
        var squad = Squad;
        int control = squad.Task.AlarmControlId;
        int trigger = squad.Task.AlarmTriggerId;
        // -1 marks an absent id. The unsigned cast also rejects every other negative control id,
        // so only ids 0..4095 are looked up. The control must be an alarm control that is not yet
        // raised, and the trigger must have a position, or nothing happens.
        if (control != -1 && trigger != -1 && (uint)control < 4096u
            && _world.TaskById(control) is Igi2AlarmControlTask { IsAlarm: false } door
            && _world.TaskPosition(trigger) is { } switchPosition)
        {
            var members = squad.Teams[0].Members;
            Igi2HumanAi? closest = null;
            float bestDistance = 0f;
            // The first member is taken outright and later ones only when strictly closer, so ties
            // keep the earlier member. With no members, closest stays null and no order is sent.
            foreach (var member in members)
            {
                float d = Igi2AiMath.Distance(member.Soldier.Position, switchPosition);
                if (closest is null || d < bestDistance)
                {
                    bestDistance = d;
                    closest = member;
                }
            }

            // The winner is rotated out of the formation order, so the rest
            // hold back rather than surging in with the switch.
            int closestIndex = members.FindIndex(member => !ReferenceEquals(member, closest));
            if (closestIndex >= 0)
            {
                squad.Teams[0].MakeLeader(closestIndex);
            }

            if (closest is not null
                && squad.Task.MaxRunDistance * 4096.0 > bestDistance
                && !closest.IsTop(Igi2AiContent.ActivateInit))
            {
                closest.ReceiveSquadOrder(new Igi2AiSquadOrder
                {
                    Kind = Igi2AiSquadOrderKind.Activate,
                    Node = trigger,
                });

                // With others in the team he announces the walk; a sound the
                // squad cannot track is deleted.
                if (members.Count > 1)
                {
                    var announce = closest.Say(closest.Soldier, "gv_22_03", false);
                    if (announce is not null && !squad.AddSoundToPlayingList(announce, closest))
                    {
                        announce.Delete();
                    }
                }
            }
        }
        return QvmValue.FromInt32(1);
    }

    // A free stationary gun the squad's task names: the nearest member not
    // already on a gun, whose target lies in front of the gun, is sent to man it.
    private QvmValue ManStationaryGun(QvmCallContext call)
    {
        var squad = Squad;
        int gunId = squad.Task.StationaryGunId;
        // The unsigned cast turns any negative id into a large value, so only ids 0..4095 reach
        // StationaryGun. A missing or manned gun ends the call with 1.
        if ((uint)gunId >= 4096u
            || _world.StationaryGun(gunId) is not { IsManned: false } gun)
        {
            return QvmValue.FromInt32(1);
        }

        Igi2HumanAi? closest = null;
        float bestDistance = 0f;
        foreach (var member in squad.Teams[0].Members)
        {
            // Members already manning a gun, or without a target, are not candidates.
            if (member.IsTop(Igi2AiContent.CombatStationaryGunInit) || member.GetTarget(true) is not { } target)
            {
                continue;
            }

            var targetPosition = target.DetectablePosition;
            var gunPosition = gun.Position;
            var gunForward = gun.Forward;
            // Dot product of the gun's forward vector with the gun-to-target vector. A negative
            // value puts the target behind the gun and skips the member, while exactly zero still
            // counts. With forward (1,0,0), the gun at the origin and the target at (-5,3,0), the
            // product is -5.
            if ((gunForward.Z * (targetPosition.Z - gunPosition.Z)
                + gunForward.Y * (targetPosition.Y - gunPosition.Y)
                + gunForward.X * (targetPosition.X - gunPosition.X)) < 0.0)
            {
                continue;
            }

            float d = Igi2AiMath.Distance(member.Soldier.Position, gunPosition);
            if (closest is null || d < bestDistance)
            {
                bestDistance = d;
                closest = member;
            }
        }

        // Same range and ActivateInit test as the alarm; here the gun id goes out as the node to
        // activate.
        if (closest is not null
            && squad.Task.MaxRunDistance * 4096.0 > bestDistance
            && !closest.IsTop(Igi2AiContent.ActivateInit))
        {
            closest.ReceiveSquadOrder(new Igi2AiSquadOrder
            {
                Kind = Igi2AiSquadOrderKind.Activate,
                Node = gunId,
            });
        }

        return QvmValue.FromInt32(1);
    }

    private QvmValue MoveToNode(QvmCallContext call)
    {
        var squad = Squad;
        // Moves the squad to the node's position unless the first member is
        // already on that node.
        if (call.ArgumentCount != 1 || squad.FirstMember?.Graph is not { } graph)
        {
            return Bool(false);
        }

        int node = call.GetInt32(0);
        // An unknown node fails with false. When the first member already stands on the node,
        // nothing is pushed but the call still returns true.
        if (graph.NodeAt(node) is not { } target)
        {
            return Bool(false);
        }

        if (squad.FirstMember!.CurrentNode != node)
        {
            // Clearing first makes the move the squad's only action; the change carries the node's
            // position, not its id.
            squad.ClearActionStack(true);
            squad.Push(new Igi2AiSquadMove(), new Igi2AiSquadChange { NextAction = (int)Igi2AiSquadActionKind.Move, PopMembers = true, Position = target.Position });
        }

        return Bool(true);
    }

    private QvmValue Patrol(QvmCallContext call)
    {
        var squad = Squad;
        // Only the argument count and the first member are checked; the path id reaches the patrol
        // action unchecked, and its Init records it.
        if (call.ArgumentCount != 1 || squad.FirstMember is null)
        {
            return Bool(false);
        }

        int pathId = call.GetInt32(0);
        squad.ClearActionStack(true);
        squad.Push(new Igi2AiSquadPatrol(), new Igi2AiSquadChange { NextAction = (int)Igi2AiSquadActionKind.Patrol, PopMembers = true, PatrolPathId = pathId });
        return Bool(true);
    }

    private QvmValue ThrowGrenade(QvmCallContext call)
    {
        var squad = Squad;
        if (squad.FirstMember is null)
        {
            return Bool(false);
        }

        int queued = 0;
        // At most two grenade orders go out per call, across all teams in order; the outer test
        // stops at later teams once two are queued.
        for (int team = 0; team < squad.TeamCount && queued < 2; team++)
        {
            // ToArray snapshots the team's membership: the orders can change
            // it between iterations.
            foreach (var member in squad.Teams[team].Members.ToArray())
            {
                if (queued >= 2)
                {
                    break;
                }

                if (!member.HasGrenade)
                {
                    continue;
                }

                var target = member.GetTargetPosition(out _);
                // A target position equal to the default vector is skipped.
                if (target == default)
                {
                    continue;
                }

                var soldier = member.Soldier.Position;
                double dx = target.X - soldier.X, dy = target.Y - soldier.Y, dz = target.Z - soldier.Z;
                // 204800 world units is 50 of the 4096-unit steps; only members nearer than that
                // to their target are ordered.
                if (Math.Sqrt(dx * dx + dy * dy + dz * dz) < 204800.0)
                {
                    member.ReceiveSquadOrder(new Igi2AiSquadOrder { Kind = Igi2AiSquadOrderKind.ThrowGrenade });
                    queued++;
                }
            }
        }

        // Returns true even when no order was queued.
        return Bool(true);
    }

    private QvmValue GetCurrentPatrolId(QvmCallContext call)
    {
        var squad = Squad;
        // Only the last entry of Actions is examined, so a patrol deeper in the list still gives
        // -1.
        int id = squad.Actions.Count > 0 && squad.Actions[squad.Actions.Count - 1] is Igi2AiSquadPatrol patrol
            ? patrol.PatrolPathId
            : -1;
        return QvmValue.FromInt32(id);
    }

    private QvmValue GetEventSpecificInt32(QvmCallContext call)
        => QvmValue.FromInt32(Squad.CurrentEvent?.SpecificInt ?? -1);

    // In whole units of 4096 world units.
    private QvmValue GetDistanceToEvent(QvmCallContext call)
    {
        var squad = Squad;
        var current = squad.CurrentEvent;
        if (current is null || current.Receivers is not { Count: > 0 })
        {
            return QvmValue.FromInt32(-1);
        }

        // Keeps the smallest receiver distance; for example, 8192 world units scales to 2.0 and
        // returns 2. Scaling and conversion go through X87Single.
        float best = float.MaxValue;
        foreach (var receiver in current.Receivers)
        {
            float distance = Igi2AiMath.Distance(receiver.Soldier.Position, current.Position);
            if (distance < best)
            {
                best = distance;
            }
        }

        return QvmValue.FromInt32(X87Single.ToInt32((X87Single)best * (X87Single)(1.0 / 4096.0)));
    }

    private QvmValue DefaultHandler(QvmCallContext call)
    {
        // Does not touch Squad, so it runs the world's default squad script, when one is set, even
        // with no current squad.
        if (_world.SquadDefault is { } script)
        {
            _world.Execute(script);
        }

        return QvmValue.FromInt32(1);
    }

    private QvmValue ReceiverHasTarget(QvmCallContext call)
    {
        var squad = Squad;
        var current = squad.CurrentEvent;
        // No event or no receivers counts as no target.
        if (current is null || current.Receivers is not { Count: > 0 })
        {
            return Bool(false);
        }

        foreach (var receiver in current.Receivers)
        {
            // Every receiver must have a target or be identifying one.
            if (receiver.GetTarget(squad.SquadType != 2) is null
                && !receiver.IsIdentifyingTarget())
            {
                return Bool(false);
            }
        }

        return Bool(true);
    }

    private QvmValue PlaySoundAtReceiversPosition(QvmCallContext call)
    {
        if (call.ArgumentCount != 1)
        {
            return QvmValue.FromInt32(1);
        }

        var squad = Squad;
        var current = squad.CurrentEvent;
        if (current is not null && ClosestReceiver(current) is { } receiver)
        {
            // The sound kind is clamped into 0..19, so 25 plays kind 19 and -3 plays kind 0; it
            // plays at the receiver closest to the event. The native returns 0 here and 1 only for
            // a wrong argument count.
            squad.SelectAndPlaySound(Math.Clamp(call.GetInt32(0), 0, 19), receiver);
        }

        return QvmValue.FromInt32(0);
    }

    /// <summary>
    /// Returns null for an empty receiver list; ties keep the earlier receiver.
    /// </summary>
    private static Igi2HumanAi? ClosestReceiver(Igi2AiSquadEvent current)
    {
        Igi2HumanAi? closest = null;
        float bestDistance = 0f;
        foreach (var receiver in current.Receivers)
        {
            float distance = Igi2AiMath.Distance(receiver.Soldier.Position, current.Position);
            if (closest is null || distance < bestDistance)
            {
                bestDistance = distance;
                closest = receiver;
            }
        }

        return closest;
    }

    private QvmValue TriggerEvent(QvmCallContext call)
    {
        if (call.ArgumentCount != 2)
        {
            return QvmValue.FromInt32(1);
        }

        int kind = call.GetInt32(0);
        // The range is read as a float. Other kinds pass the argument check and return 0 without
        // sending anything.
        float distance = call.GetSingle(1);
        if (kind == 41)
        {
            // Only event 41 is raised: from the first receiver's position,
            // with the given range scaled to world units.
            var current = Squad.CurrentEvent;
            if (current?.Receivers is { Count: > 0 } receivers
                && receivers[0].Soldier is { } superior)
            {
                // A range of 2.5 becomes 10240 world units. With no current event or no receivers,
                // nothing is sent and the call still returns 0.
                _world.SendEvent(new Igi2AiEvent(41, superior.Team, 1314, distance * 4096f, superior.Position, default(FentaTec.Core.Numerics.Vector3f), superior, null, null));
            }
        }

        return QvmValue.FromInt32(0);
    }
}
