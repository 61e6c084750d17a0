/*
 * Turns the action batches that the logic image produces into a stack of pending actions and steps
 * the running one each tick. ApplyActions pushes a batch and starts each action through
 * StartAction. Each pending record's callback runs RunAction, which steps the action and then
 * checks IsActionActive. An action whose start state has cleared, or was never set up, is finished
 * through FinishAction and EndAction. RunScript pumps queued events through Dispatch, which
 * exposes the event's position, source and subject to the Begin methods only while the host runs.
 * A guard with no logic image falls back to entering combat when threatened, then drains its
 * queues.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;

namespace FentaTec.Game.Igi1.Ai;

public sealed partial class Igi1HumanAi
{
    /// <summary>
    /// These names are matched against produced action names in StartAction, RunAction, EndAction,
    /// IsActionActive and IsWalking, so every switch must keep the same spelling.
    /// </summary>
    private const string ActionPatrol = "AIAction_Patrol";
    private const string ActionCombat = "AIAction_Combat";
    private const string ActionActivate = "AIAction_Activate";
    /// <summary>
    /// Index into Events.PriorityOrder. The event type stored there, cast to int, is the priority
    /// that RemoveAlarmActions treats as the alarm actions'.
    /// </summary>
    private const int AlarmActionsOrderIndex = 8;
    /// <summary>
    /// Used in several roles: the pump cap in Drain, the fallback position in PriorityPositionOf,
    /// the bound on event types listed by DescribeTick, and the input slot that WrittenFrame drops
    /// while seating on a gun.
    /// </summary>
    private const int UseObjectSlot = 24;
    /// <summary>
    /// Initial target id, chosen so that TargetHuman finds no tracked human until a target id is
    /// assigned from an offer or a sighting.
    /// </summary>
    private const int NoHuman = int.MinValue;
    /// <summary>
    /// The id that Tick gives a single enemy soldier, kept apart from the player's source id of -1.
    /// </summary>
    private const int OfferedSoldierId = int.MaxValue;
    /// <summary>
    /// Starting value of the dead body's countdown. TickDeadAi decrements it while it is at least
    /// 0, so 301 calls return false before the body may leave.
    /// </summary>
    public const int BodyStayTicks = 300;
    /// <summary>
    /// Yaw and pitch clamp that FaceNode sets before steering, which limits how far one tick's turn
    /// input can reach.
    /// </summary>
    private const float LookAtTurnClamp = 0.025925925f;
    /// <summary>
    /// Passed to the ground settle of a dead body as the probe height above its position.
    /// </summary>
    private const double GroundProbeAboveUnits = 2048;
    /// <summary>
    /// Cosine threshold that FacesForFollowFire compares against, about 16 degrees off the facing.
    /// The height difference also lowers the value it is compared with.
    /// </summary>
    private const double FollowFireCosine = 0.96;

    private string? _runningAction;
    private GuardBehaviourSet? _behaviours;
    private GuardControl? _control;
    private bool _combatInstalled;
    /// <summary>
    /// Set on a fresh combat install for some AI types, so that RunCombat spends the first combat
    /// tick in the entry pose without fighting.
    /// </summary>
    private bool _combatEntryTick;
    private bool _movingInCombat;
    private AiPatrolAction? _patrolOneShotChild;
    private AiEvasiveAction? _patrolRollChild;
    private bool _patrolProne;
    private bool _patrolKneeling;
    /// <summary>
    /// One-tick flag set when the man is seated on a gun. TickCombatState consumes it to enter the
    /// use-object state and then clears it.
    /// </summary>
    private bool _seatedOnGunThisTick;
    private int _chooserCalls;
    private bool _repositionLatched;
    private bool _lookForTargetLatched;
    private bool _tenseRunThisTick;
    private Func<int, bool>? _alarmStatus;
    private Func<int, bool?>? _gunnerStatus;
    private Func<int, AiStationaryGun?>? _stationaryGun;
    private readonly GraphFile? _graph;
    private readonly AiDetectionSchedule _schedule;
    private bool _registeredOnce;
    private readonly IgiRandom _random;
    private bool _offeredByReference;
    /// <summary>
    /// Makes OfferedHumans build its list from tracked references only on the first read of a tick.
    /// TakeOffer resets it.
    /// </summary>
    private bool _offeredReadThisTick;
    private double _rootMotionThisTick;
    /// <summary>
    /// Set when the body step is deferred until the clip step. StepBodyAfterClip runs the step only
    /// while this is set.
    /// </summary>
    private bool _bodyStepPending;
    /// <summary>
    /// Steering inputs written by SteerTowards, normalised by PI. StepBody consumes them and zeroes
    /// them, so each write is applied once.
    /// </summary>
    private float _turnInput;
    private float _pitchInput;
    private double _rootLateralThisTick;
    /// <summary>
    /// Start and end of the leg that GroundHeight interpolates the standing height along.
    /// _groundLegSet is cleared on restore so the leg restarts from the current position.
    /// </summary>
    private Vector3d _groundLegFrom, _groundLegTo;
    private bool _groundLegSet;
    private LineOfSight? _sight;
    private Func<Vector3d>? _eyePosition;
    private Func<Matrix3f>? _eyeOrientation;
    private GroundQuery? _ground;
    private AiGuardCombat? _combat;
    private AiPatrolCombat? _patrol;
    private AiGunnerCombat? _gunnerCombat;
    private WeaponQuery? _weapon;
    private AiScriptHost? _host;
    private Scripting.Qvm.QvmProgram? _script;
    private Scripting.Qvm.QvmProgram? _archetypeScript;
    private bool _created;
    private bool _scriptedRunGait;
    private bool _gaitPress;
    private bool _animationFinished;
    private AiPatrolPathRegistry? _paths;
    private Vector3d _lastSeenFeet;
    private AiCombatTarget? _defaultTarget;
    private Vector3d? _currentEventPosition;
    private AiEvent? _currentEventType;
    private int _currentEventSource;
    private int _currentEventSubject;
    private Action<int>? _responseRouter;
    private int _lookAtDurationTicks, _lookAtDeadline;
    private Igi1ScriptedFire? _scriptedFire;
    private int _fallFlatDurationTicks;
    private Action<string, bool>? _scriptSound;
    private bool _detectionShoutDone;
    private bool _followResearch;
    private int _alertPingCounter;
    private bool _hasKickableGrenade;
    private AiActivationClaims? _claims;
    private ActivateTask? _activate;
    private TaskLocator? _locateTask;
    private TaskActivator? _activateTask;
    private DoorQuery? _doors;
    private FentaTec.Game.World.DoorState? _doorAtHop;
    private bool _doorSearched;
    private int _animationMinTicks, _animationRandomTicks;
    private bool _scriptedAnimation;
    private int _lastTick;
    private bool _deathClipEnded;
    private bool _deadClaimsReleased;
    private bool _deathDispatched;
    private (float Pitch, float Yaw) _pendingKick;

    /// <summary>
    /// -1 means no go-to action is active. IsActionActive treats any value of 0 or more as a
    /// running walk or run to a node.
    /// </summary>
    private int _goToNode = -1;
    private bool _enemyAlive = true;
    private readonly Player.HumanBodyTurn _bodyTurn = new(false);
    private readonly Player.HumanBodyTurn _viewPitchTurn = new(true);
    private AiType _type = (AiType)12;
    private bool _runByte = true;
    private readonly Dictionary<int, int> _scriptIntegers = [];
    private readonly Dictionary<int, float> _scriptReals = [];
    /// <summary>
    /// Negative values in these fields mean inactive. _fallFlatDeadline also uses -2 to mark a fall
    /// that has been started but has not yet had its deadline set.
    /// </summary>
    private int _panicDestination = -1;
    private int _fallFlatDeadline = -1;
    private int _stunnedDurationTicks = -1;
    private int _stunnedDeadline = -1;
    private int _followTargetNode = -1;
    private int _activateClaimA = -1;
    private int _activateClaimB = -1;
    private readonly List<(int Id, double Weight)> _animationEntries = [];
    /// <summary>
    /// -1 keeps idle animations off until SetAnimationInterval arms the countdown.
    /// </summary>
    private int _animationCountdown = -1;
    private int _bodyStayTicks = BodyStayTicks;

    public void RemoveAlarmActions()
    {
        // With fewer than nine priority entries, the alarm priority falls back to 0.
        var priorities = Events.PriorityOrder;
        var alarmActionsOrder = priorities.Count > AlarmActionsOrderIndex
            ? (int)priorities[AlarmActionsOrderIndex]
            : 0;
        // Iterates over a snapshot, because FinishAction removes entries from the pending list
        // while the loop runs.
        foreach (var action in _pendingActions.Actions.ToArray())
        {
            if (action.Priority == alarmActionsOrder)
                FinishAction(action);
        }
    }

    /// <summary>
    /// Records the batch as LastActions even when it is empty. An empty batch returns before
    /// anything already running is superseded.
    /// </summary>
    public void ApplyActions(IReadOnlyList<AiProducedAction> actions)
    {
        ArgumentNullException.ThrowIfNull(actions);
        LastActions = [.. actions];
        if (actions.Count == 0)
            return;
        // The new batch supersedes whatever the last batch left running.
        _pendingActions.PopToPushable(action => EndAction(action.Name));
        // Reads the Pushable bit only from the last action's flag argument and applies it to every
        // record in the batch.
        var immediate = (FlagsOf(actions[^1]) & AiActionFlagWord.Pushable) != 0;
        // Walks the batch from last to first, so the batch's first action is pushed last.
        for (int i = actions.Count - 1; i >= 0; i--)
        {
            var action = actions[i];
            // Start delay in ticks, drawn once per action. NextDouble in [0,1) gives (d+1)*6,
            // which is 6 to 11 after truncation. For example, a draw of 0.5 gives 9.
            int posMs = (int)((_random.NextDouble() + 1.0) * 0.2 * 30.0);
            // The record is declared before it is built so that the RunAction callback can capture
            // the record itself.
            AiPendingAction? record = null;
            record = new AiPendingAction(
                action.Slot,
                posMs,
                () => RunAction(record!),
                immediate,
                action.Name);
            _pendingActions.Push(record);
            StartAction(action);
            // An action whose start set nothing up is finished at once, so it never sits on the
            // stack. Examples are a sound, a posted combat event, or a begin that returned early
            // because a task or node did not resolve.
            if (!IsActionActive(action.Name))
                FinishAction(record);
        }
        _behaviours?.ActionsApplied(_currentEventType, LastActions);
    }

    private static AiActionFlagWord FlagsOf(AiProducedAction action)
    {
        // The flag word is the last argument, located through the native's declared argument
        // count.
        var native = AiScriptApi.Natives.FirstOrDefault(native2 => native2.Name == action.Name);
        return (AiActionFlagWord)action.Argument(native!.ArgumentCount - 1);
    }

    /// <summary>
    /// Names not listed here start nothing. IsActionActive then reports them as inactive, so
    /// ApplyActions finishes them straight away.
    /// </summary>
    private void StartAction(AiProducedAction action)
    {
        switch (action.Name)
        {
            case ActionPatrol:
                BeginPatrol(action.Argument(0));
                break;
            // The gait flag is set before the walk begins, and RunAction turns it into a gait
            // press each tick.
            case "AIAction_RunToNode":
                _scriptedRunGait = true;
                BeginGoTo(action.Argument(0));
                break;
            case "AIAction_WalkToNode":
                _scriptedRunGait = false;
                BeginGoTo(action.Argument(0));
                break;
            case ActionCombat:
                EnterCombat();
                break;
            case "AIAction_SetCombat":
                PostCombatEvent();
                break;
            case "AIAction_FallFlat":
                BeginFallFlat(action.Real(0));
                break;
            case "AIAction_FireAtTask":
                BeginFireAtTask(action);
                break;
            case "AIAction_FireAtNode":
                BeginFireAtNode(action);
                break;
            case "AIAction_Dead":
                Kill();
                break;
            case "AIAction_Idle":
                Activity = AiSoldierActivity.Idle;
                break;
            case ActionActivate:
                BeginActivate(action.Argument(0), action.Argument(1) != 0);
                break;
            case "AIAction_LookAtEvent":
                BeginLookAtEvent(action);
                break;
            case "AIAction_MoveToEvent":
                BeginMoveToEvent();
                break;
            case "AIAction_RunPanicking":
                BeginRunPanicking(action.Real(0));
                break;
            case "AIAction_PlayAnimation":
                BeginPlayAnimation(action);
                break;
            case "AIAction_PlaySound":
                PlayScriptSound(action);
                break;
            case "AIAction_Stunned":
                BeginStunned(action.Real(0));
                break;
            case "AIAction_KickGrenade":
                BeginKickGrenade();
                break;
        }
    }

    /// <summary>
    /// Invoked through the pending record's callback. Every step reads _lastTick, which the current
    /// TickAmong sets, as its tick.
    /// </summary>
    private void RunAction(AiPendingAction action)
    {
        _runningAction = action.Name;
        var guardCombatTick = _lastTick;
        switch (action.Name)
        {
            case ActionCombat:
                RunCombat(guardCombatTick);
                break;
            case ActionPatrol:
                RunPatrolCommand(guardCombatTick);
                break;
            case ActionActivate:
                // Requests the walking gait unless the activation asked to run.
                SetGait(_activate is not { Run: true });
                RunActivate();
                break;
            case "AIAction_FallFlat":
                RunFallFlat(guardCombatTick);
                break;
            case "AIAction_Stunned":
                RunStunned(guardCombatTick);
                break;
            case "AIAction_FireAtNode":
            case "AIAction_FireAtTask":
                Activity = AiSoldierActivity.FiringAtTask;
                RunScriptedFire();
                break;
            case "AIAction_RunPanicking":
                RunPanicking();
                break;
            case "AIAction_LookAtEvent":
                RunLookAtEvent(guardCombatTick);
                break;
            case "AIAction_WalkToNode":
            case "AIAction_MoveToEvent":
            case "AIAction_RunToNode":
                SetGait(!_scriptedRunGait);
                // The node is cleared on arrival, so the active check fails and the action
                // finishes below.
                if (StepTowardsNode(_goToNode))
                {
                    _goToNode = -1;
                    Activity = AiSoldierActivity.Idle;
                }

                break;
            case "AIAction_Idle":
                Activity = AiSoldierActivity.Idle;
                // Idle levels the view. It clamps the pitch error -ViewPitch by whatever pitch
                // clamp the last steering left, then normalises by PI as SteerTowards does.
                _pitchInput = Math.Clamp(
                    -ViewPitch,
                    -_steering.PitchClamp,
                    _steering.PitchClamp) / MathF.PI;
                break;
            case "AIAction_PlayAnimation":
                Activity = AiSoldierActivity.Idle;
                break;
        }

        if (!IsActionActive(action.Name))
            FinishAction(action);
    }

    // -- The scripted logic ----------------------------------------------------

    /// <summary>
    /// Runs the guard's logic image when it has one. Without it, a guard that sees its target
    /// or has a threat waiting enters combat, and the waiting events are drained.
    /// </summary>
    private void RunScript()
    {
        // Without a logic image, any visible target or pending combat, gunshot, miss or alert
        // event counts as a threat.
        if (_host == null || _script == null)
        {
            if (TargetSlot.IsVisible
                || Events.PendingCount(AiEvent.Combat) > 0
                || Events.PendingCount(AiEvent.Gunshot) > 0
                || Events.PendingCount(AiEvent.GunshotMiss) > 0
                || Events.PendingCount(AiEvent.Alert) > 0)
            {
                // The first threat installs combat as a pending action at the Combat event's
                // priority position. Later threats only re-enter combat to refresh the target.
                if (!_combatInstalled)
                {
                    ApplyActions([
                        new AiProducedAction(
                            ActionCombat,
                            [1],
                            PriorityPositionOf(AiEvent.Combat))
                    ]);
                }
                else
                    EnterCombat();
            }

            // Drains the queues whether or not a threat was seen, so events pile up only in guards
            // with a script.
            Drain();
            return;
        }

        // The pending list's priority cap is passed to the pump along with the dispatch handler.
        Events.Pump(
            _pendingActions.PriorityCap,
            (type, slot) => Dispatch(type, slot));
    }

    /// <summary>Runs one event through the logic image, routing its actions at that slot.</summary>
    private bool Dispatch(AiEvent type, int slot)
    {
        // The current event fields are set for the length of the host run. Begin methods reached
        // through ApplyActions read them, for example BeginMoveToEvent reading the position.
        var head = Events.HeadOf(type);
        _currentEventType = type;
        _currentEventPosition = head?.Position;
        _currentEventSource = head?.Source ?? 0;
        _currentEventSubject = head?.Subject ?? 0;
        if (_currentEventPosition is { } eventPosition)
            LastEventDistance = Vector3d.Distance(EyePosition(), eventPosition);
        Dispatched?.Invoke(type, slot);
        var ran = _host!.Run(_script!, this, type, slot, _archetypeScript);
        LastDispatchedEvent = type;
        if (ran)
            ApplyActions(_host.Produced);
        // The fields are cleared afterwards, so a later ApplyActions outside a dispatch does not
        // see this event's data.
        _currentEventType = null;
        _currentEventPosition = null;
        _currentEventSource = 0;
        _currentEventSubject = 0;
        return ran;
    }

    private void FinishAction(AiPendingAction action)
    {
        _pendingActions.Remove(action);
        EndAction(action.Name);
    }

    /// <summary>
    /// Clears the state that IsActionActive tests for each action. PopToPushable also calls it for
    /// actions that a new batch supersedes.
    /// </summary>
    private void EndAction(string name)
    {
        switch (name)
        {
            case ActionPatrol:
                Route = null;
                RequestedAnimation = -1;
                break;
            case ActionCombat:
                EndCombat();
                break;
            case ActionActivate:
                ReleaseActivateClaims();
                break;
            case "AIAction_FallFlat":
                _fallFlatDeadline = -1;
                break;
            case "AIAction_WalkToNode":
            case "AIAction_MoveToEvent":
            case "AIAction_RunToNode":
                _goToNode = -1;
                _scriptedRunGait = false;
                break;
            case "AIAction_FireAtNode":
            case "AIAction_FireAtTask":
                EndScriptedFire();
                break;
            case "AIAction_PlayAnimation":
                if (_scriptedAnimation)
                {
                    RequestedAnimation = -1;
                    _scriptedAnimation = false;
                }

                break;
            case "AIAction_LookAtEvent":
                LookingAt = null;
                break;
            case "AIAction_Stunned":
                // The requested animation is reset only while the stun still held it, so an
                // expired stun leaves a later request alone.
                if (_stunnedDurationTicks >= 0)
                    RequestedAnimation = -1;
                _stunnedDurationTicks = -1;
                _stunnedDeadline = -1;
                break;
            case "AIAction_RunPanicking":
                _panicDestination = -1;
                break;
        }
    }

    /// <summary>
    /// Whether the named action still has the state its start set up, the state its end clears.
    /// An action that sets nothing up (a sound, a posted event, a death) is never active.
    /// </summary>
    internal bool IsActionActive(string name) => name switch
    {
        ActionPatrol => Route is not null,
        ActionCombat => _combatInstalled,
        ActionActivate => _activate is not null,
        "AIAction_FallFlat" => _fallFlatDeadline != -1,
        "AIAction_WalkToNode" or "AIAction_MoveToEvent" or "AIAction_RunToNode" => _goToNode >= 0,
        "AIAction_FireAtNode" or "AIAction_FireAtTask" => _scriptedFire is not null,
        "AIAction_PlayAnimation" => _scriptedAnimation,
        "AIAction_LookAtEvent" => LookingAt is not null,
        "AIAction_Stunned" => _stunnedDurationTicks >= 0,
        "AIAction_RunPanicking" => _panicDestination >= 0,
        "AIAction_KickGrenade" => _hasKickableGrenade,
        "AIAction_Idle" => true,
        _ => false,
    };

    /// <summary>Whether a walk the patrol fight installed (a follow, a reposition, a look) is under way.</summary>
    internal bool PatrolMoveUnderWay => IsPatrolMovementInstalled;

    /// <summary>Drains waiting events whose type nothing consumes, so the queues cannot grow.</summary>
    private void Drain()
    {
        // A handler that always returns true consumes every pending event up to the cap.
        Events.Pump(UseObjectSlot, (_, _) => true);
    }

    /// <summary>The priority position at which an event type dispatches.</summary>
    private int PriorityPositionOf(AiEvent type)
    {
        // Returns the event type's index in the priority order. A type that is not in the order
        // gets UseObjectSlot.
        var order = Events.PriorityOrder;
        for (int i = 0; i < order.Count; i++)
        {
            if (order[i] == type)
                return i;
        }

        return UseObjectSlot;
    }
}
