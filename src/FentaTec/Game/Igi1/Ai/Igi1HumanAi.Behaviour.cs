using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;
using FentaTec.Game.Saves;

namespace FentaTec.Game.Igi1.Ai;

public sealed partial class Igi1HumanAi : IExchangedState
{
    /// <summary>The attached behaviours, or null while none is attached.</summary>
    internal GuardBehaviourSet? Behaviours => _behaviours is { Any: true } set ? set : null;

    /// <summary>The attached behaviour of the named type, when there is one.</summary>
    public T? BehaviourOf<T>() where T : class =>
        _behaviours?.Find<T>();

    /// <summary>
    /// Connects one behaviour. The factory is invoked here with the driver the host built,
    /// under containment, so a factory that throws attaches nothing.
    /// </summary>
    internal void Attach(Func<GuardControl, IGuardBehaviour> factory, IFentaTecLogger logger)
    {
        // One driver is shared by every attached behaviour.
        _control ??= new GuardControl(this);
        if (Contained.Run(
                logger, "Ai.Behaviour", "A guard behaviour's factory",
                (factory, _control), f => f.Item1(f.Item2), out var behaviour) &&
            behaviour is not null)
        {
            var hadSenses = _behaviours?.HasSenses == true;
            (_behaviours ??= new GuardBehaviourSet(logger)).Add(factory, behaviour);
            // The first behaviour with senses takes over the sweep results the host had.
            if (!hadSenses && _behaviours.HasSenses)
                foreach (var human in _tracked.Values) human.SweepVisible = human.Slot.IsVisible;
        }
    }

    /// <summary>Lets one behaviour go.</summary>
    internal void Detach(Func<GuardControl, IGuardBehaviour> factory) =>
        _behaviours?.Remove(factory);

    /// <summary>The waypoints of the route being stepped.</summary>
    internal IReadOnlyList<AiWaypoint> Waypoints => _route;

    /// <summary>Where the body is turning to face, when a turning action holds it.</summary>
    internal Vector3d? LookingAt { get; set; }

    /// <summary>The action the run is stepping.</summary>
    internal string? RunningActionName => _runningAction;

    /// <summary>The node graph the guard stands on.</summary>
    internal GraphFile? Graph => _graph;

    /// <summary>The node claims shared between the guards.</summary>
    internal AiNodeOccupancy? Occupancy => _occupancy;

    /// <summary>
    /// The humans offered to the guard this tick: the candidates handed over, or the
    /// tracked records built once on the first read when references were offered.
    /// </summary>
    internal IReadOnlyList<AiDetectionCandidate> OfferedHumans
    {
        get
        {
            // Handed-over candidates are returned as they are. The reference list is rebuilt at
            // most once per tick.
            if (!_offeredByReference)
                return _offeredCandidates;
            if (!_offeredReadThisTick)
            {
                _offeredRead.Clear();
                foreach (var human in _tracked.Values)
                    _offeredRead.Add(human.Candidate);
                _offeredReadThisTick = true;
            }

            return _offeredRead;
        }
    }

    private IReadOnlyList<AiDetectionCandidate> _offeredCandidates = [];
    private readonly List<AiDetectionCandidate> _offeredRead = [];

    /// <summary>Records what the host offered this tick, for whoever reads it during it.</summary>
    private void TakeOffer(bool byReference, IReadOnlyList<AiDetectionCandidate> candidates)
    {
        _offeredByReference = byReference;
        _offeredCandidates = candidates;
        _offeredReadThisTick = false;
    }

    /// <summary>Whether the fire path to a point is unobstructed.</summary>
    internal bool CanSeeBetween(Vector3d from, Vector3d to, int? seen = null) =>
        _sight == null || _sight(from, to, seen);

    /// <summary>Fires one burst at a given position by the host's own weapon model.</summary>
    internal void FireBurstAt(Vector3d point)
    {
        if (_weapon != null)
            RunSharedSubAction(_weapon(), point);
    }

    /// <summary>Fires one burst at the target's aim point, by the host's weapon model.</summary>
    internal void FireAtEnemy(Vector3d enemy)
    {
        // The enemy point is not used; the aim comes from the target's node query point.
        if (_weapon is not null)
            RunSharedSubAction(_weapon());
    }

    /// <summary>Applies a batch of actions as if raised by an event at the given position.</summary>
    internal void ApplyActionsAt(Vector3d eventPosition, IReadOnlyList<AiProducedAction> actions)
    {
        // The previous position is restored even if applying the batch throws.
        var previous = _currentEventPosition;
        _currentEventPosition = eventPosition;
        try
        {
            ApplyActions(actions);
        }
        finally
        {
            _currentEventPosition = previous;
        }
    }

    /// <summary>Sets the gait the next event-time steering step walks at.</summary>
    internal void SetEventGait(bool run) => _scriptedRunGait = run;

    /// <summary>Stops the body, for a behaviour that holds the guard under a command.</summary>
    internal void HoldStill()
    {
        Activity = AiSoldierActivity.Idle;
        RequestedAnimation = -1;
    }

    /// <summary>Drops the move and fire commands the body is being driven by.</summary>
    internal void ClearFightCommand()
    {
        _channelWrites.Clear();
        Combat = default;
    }

    /// <summary>Moves along the route in combat.</summary>
    internal void RunAlongRoute()
    {
        _tenseRunThisTick = true;
        SetGait(false);
        AdvanceInCombat();
    }

    /// <summary>Drops the route.</summary>
    internal void StopRoute()
    {
        _route.Clear();
        DestinationNode = -1;
        _movingInCombat = false;
    }

    /// <summary>Holds the trigger on the target, for a behaviour's fire.</summary>
    internal void PullTrigger(float hitProbability)
    {
        Combat = new AiCombatCommand { PullTrigger = true };
        Target?.Aim(this, AiAimMode.Aiming);
        HitProbability = hitProbability;
    }

    /// <summary>Sets the accuracy the current burst is drawn with.</summary>
    internal void SetHitProbability(float value) => HitProbability = value;

    /// <summary>Cuts the burst in progress, for a behaviour's interruption.</summary>
    internal void CancelBurst()
    {
        _combat?.CancelChild();
        _repositionLatched = false;
        _lookForTargetLatched = false;
    }

    /// <summary>Starts a grenade throw.</summary>
    internal bool ThrowGrenade()
    {
        // A throw needs the patrol combat record and a grenade.
        if (_patrol is null || !HasGrenade)
            return false;
        _channelWrites.Clear();
        _patrolOneShotChild = AiPatrolAction.ThrowGrenade;
        WriteChannel(AiCombatChannel.ThrowGrenade, 1f);
        return true;
    }

    /// <summary>Lets go of a pending grenade throw.</summary>
    internal void ForgetGrenadeThrow()
    {
        if (_patrolOneShotChild == AiPatrolAction.ThrowGrenade)
            _patrolOneShotChild = null;
    }

    /// <summary>Offers a stimulus to the behaviours' senses; null when no behaviour has senses.</summary>
    private bool? Sensed(
        GuardStimulusKind kind, ref Vector3d position, int source, double range = 0,
        AiEvent? type = null, bool sameSide = false, Vector3d? from = null)
    {
        var behaviours = _behaviours;
        if (behaviours is not { HasSenses: true })
            return null;
        var stimulus = new GuardStimulus
        {
            Kind = kind,
            Position = position,
            Source = source,
            Range = range,
            Event = type,
            SameSide = sameSide,
            From = from
        };
        var result = behaviours.Stimulus(ref stimulus);
        position = stimulus.Position;
        return result;
    }

    /// <summary>
    /// A guard whose logic image raised no action falls back on the level's authored
    /// route, or stands idle.
    /// </summary>
    private void RunWithoutAction()
    {
        _runningAction = null;
        if (HasScript || _route.Count == 0)
        {
            _scriptedRunGait = false;
            Activity = AiSoldierActivity.Idle;
            return;
        }

        Activity = AiSoldierActivity.Patrolling;
        Advance();
    }

    private void RunCombat(int tick)
    {
        // A dead enemy ends the fight; a patrol that was moving keeps its tense run for this tick.
        if (!_enemyAlive)
        {
            if (IsPatrolMovementInstalled)
                _tenseRunThisTick = true;
            EndCombat();
            return;
        }

        Activity = AiSoldierActivity.Engaging;
        if (_combatEntryTick)
        {
            // The first step of the fight is the entry pose.
            _combatEntryTick = false;
            return;
        }

        Fight(tick, _lastSeenFeet);
    }

    /// <summary>
    /// Holds the body turned toward the action's point. The deadline is set on the first
    /// tick the action runs.
    /// </summary>
    private void RunLookAtEvent(int tick)
    {
        // LookingAt is set whenever this action starts; ending the action clears it.
        var point = LookingAt!.Value;
        // A negative deadline marks the first run, so the hold counts from the first tick rather
        // than from the time the script raised it.
        if (_lookAtDeadline < 0)
            _lookAtDeadline = tick + _lookAtDurationTicks;
        Activity = AiSoldierActivity.Idle;
        // The point is released only once the body faces it and the hold time has passed.
        if (TurnTowards(point, 2 * MathF.PI / 180) && tick > _lookAtDeadline)
            LookingAt = null;
    }

    private void RunActivate()
    {
        var task = _activate!.Value;
        // Until the node is reached, the man walks and the task waits.
        if (!StepTowardsNode(task.Node))
        {
            Activity = AiSoldierActivity.Patrolling;
            return;
        }

        var mounted = false;
        // The gun is mounted only when the task is the man's own gun and a gunner record exists.
        if (task.TaskId == GunnerId && _gunnerCombat is not null
                                    && _stationaryGun?.Invoke(task.TaskId) is { } gun)
        {
            _activateTask?.Invoke(task.TaskId);
            mounted = _gunnerCombat.MountImmediately(gun);
            if (mounted)
            {
                _seatedOnGunThisTick = true;
                SeatOn(gun);
            }
        }
        else
            _activateTask?.Invoke(task.TaskId);
        // The claims are released whether or not the task could mount.
        ReleaseActivateClaims();
        Activity = mounted ? AiSoldierActivity.Engaging : AiSoldierActivity.Idle;
    }

    private void RunPanicking()
    {
        if (StepTowardsNode(_panicDestination))
        {
            _panicDestination = -1;
            Activity = AiSoldierActivity.Idle;
        }
        else
            Activity = AiSoldierActivity.Panicking;
    }

    /// <summary>
    /// Runs the one command the patrol route hands out this tick: a step toward a node, a
    /// facing, an animation request, or a wait. A command that finishes advances the route.
    /// </summary>
    private void RunPatrolCommand(int tick)
    {
        var route = Route!;
        SetGait(route.IsWalking);
        if (route.Current is not { } command)
        {
            Activity = AiSoldierActivity.Idle;
            return;
        }

        if (route.IsCrouching)
            WriteChannel(AiCombatChannel.Kneel, 1f);
        // A behaviour may hold the route at its current command.
        if (Behaviours?.HoldsPatrolStop(tick) == true)
            return;
        // Begin reports whether the command's timed part has already finished.
        var finished = route.Begin(tick);

        switch (command.Kind)
        {
            case AiPatrolCommandKind.Animation:
                Activity = AiSoldierActivity.Idle;
                RequestedAnimation = -1;
                if (route.AnimationRequested)
                {
                    WriteChannel(AiCombatChannel.PlayAnimation, command.Operand);
                    // A wait that plays an animation never finishes on its own while the animation
                    // is requested.
                    finished = false;
                }
                else
                    finished = AiCombatChannels.IsInStance(
                        _type,
                        route.IsCrouching ? AiStanceChannel.Kneeling : AiStanceChannel.Standing,
                        CombatState);

                break;
            case AiPatrolCommandKind.Wait:
                Activity = AiSoldierActivity.Idle;
                RequestedAnimation = -1;
                break;
            case AiPatrolCommandKind.Walk or AiPatrolCommandKind.Run:
                RequestedAnimation = -1;
                finished = StepTowardsNode(command.Operand);
                break;
            case AiPatrolCommandKind.Crouch:
                break;
            case AiPatrolCommandKind.LookAtObject:
                Activity = AiSoldierActivity.Idle;
                RequestedAnimation = -1;
                finished = FaceNode(command.Operand);
                break;
            case AiPatrolCommandKind.End:
                Activity = AiSoldierActivity.Idle;
                RequestedAnimation = -1;
                Route = null;
                return;
            default:
                Activity = AiSoldierActivity.Idle;
                return;
        }

        if (finished)
        {
            _animationFinished = false;
            route.Advance();
            Behaviours?.PatrolCommandFinished(tick);
        }
    }

    /// <summary>
    /// Goes to ground for the given time. A guard standing on a hold-cover node, or close to
    /// the event's subject, stays up.
    /// </summary>
    private void BeginFallFlat(double seconds)
    {
        // A hold-cover node keeps the guard standing.
        if (_graph?.NodeAt(CurrentNode) is { } currentNode &&
            (currentNode.Criteria & GraphNodeCriteria.View) != 0)
            return;
        if (_currentEventSubject != 0
            && ResolveCurrentEventSubjectOrigin() is { } subject
            && Vector3d.Distance(subject, OriginPosition)
                < (CombatParameters?.LieDownMinimumDistanceInUnits ?? 0d))
            return;
        // Seconds are turned into 30-tick units, and a negative time becomes zero.
        _fallFlatDurationTicks = Math.Max(0, (int)(seconds * 30));
        // -2 marks a pending fall; the first run sets the real deadline.
        _fallFlatDeadline = -2;
        Activity = AiSoldierActivity.FallenFlat;
    }

    /// <summary>
    /// The subject an event names, resolved to an origin position: a tracked human's origin,
    /// or otherwise the location of the task with that id.
    /// </summary>
    private Vector3d? ResolveCurrentEventSubjectOrigin()
    {
        if (_tracked.TryGetValue(_currentEventSubject, out var human))
        {
            var candidate = human.Candidate;
            // Without an origin, it is built from the feet at the standing or crouched origin
            // height.
            return candidate.Origin
                ?? new Vector3d(
                    candidate.Feet.X,
                    candidate.Feet.Y,
                    candidate.Feet.Z + HumanOriginAboveFeet(candidate.Crouching));
        }

        return _locateTask is not null && _locateTask(_currentEventSubject, out var task)
            ? task
            : null;
    }

    /// <summary>
    /// Holds the body down for the fall's length. The deadline is set on the first tick the
    /// action runs.
    /// </summary>
    private void RunFallFlat(int tick)
    {
        if (_fallFlatDeadline < 0)
            _fallFlatDeadline = tick + _fallFlatDurationTicks;
        _channelWrites.Clear();
        WriteChannel(AiCombatChannel.LieDown, 1f);
        Combat = default;
        // The fall lasts one tick past the deadline, because of the strict comparison.
        if (tick > _fallFlatDeadline)
        {
            _fallFlatDeadline = -1;
            Activity = AiSoldierActivity.Idle;
        }
    }

    private void BeginStunned(double seconds)
    {
        _stunnedDurationTicks = Math.Max(0, (int)(seconds * 30));
        _stunnedDeadline = -1;
        // Clip 38 is the flinch clip, which RunStunned keeps requesting.
        RequestedAnimation = 38;
        Activity = AiSoldierActivity.Stunned;
    }

    /// <summary>
    /// Holds the body at the flinch clip for the script's interval. The deadline is set on
    /// the first tick the action runs.
    /// </summary>
    private void RunStunned(int tick)
    {
        if (_stunnedDeadline < 0)
            _stunnedDeadline = tick + _stunnedDurationTicks;
        _channelWrites.Clear();
        Combat = default;
        // The last held tick is the deadline itself.
        if (tick <= _stunnedDeadline)
        {
            WriteChannel(AiCombatChannel.PlayAnimation, 38f);
            return;
        }

        _stunnedDeadline = -1;
        _stunnedDurationTicks = -1;
        RequestedAnimation = -1;
        Activity = AiSoldierActivity.Idle;
    }

    /// <summary>Fires at a task's location.</summary>
    private void BeginFireAtTask(AiProducedAction action)
    {
        var taskId = action.Argument(0);
        // The locator is read again each tick, so a moving task is followed.
        BeginScriptedFire(
            () =>
            {
                if (_locateTask is not null && _locateTask(taskId, out var task))
                    return task;
                return null;
            },
            action);
    }

    /// <summary>Fires at a node's position.</summary>
    private void BeginFireAtNode(AiProducedAction action)
    {
        var nodeId = action.Argument(0);
        BeginScriptedFire(() => _graph?.NodeAt(nodeId)?.Position, action);
    }

    /// <param name="locateTarget">
    /// Where the target stands right now, re-read each tick.
    /// </param>
    private void BeginScriptedFire(Func<Vector3d?> locateTarget, AiProducedAction action)
    {
        // A location that will not resolve gives the action nothing to fire at.
        if (locateTarget() == null || CombatParameters == null)
            return;
        _scriptedFire = new Igi1ScriptedFire
        {
            LocateTarget = locateTarget,
            Bursts = new AiGuardCombat(CombatParameters, _random.NextDouble) { DrawsStandDelay = false },
            RemainingTicks = (int)(action.Real(1) * 30),
            BurstDelayTicks = (int)(action.Real(2) * 30),
            ShowReload = action.Argument(3) != 0
        };
        Body.Reset();
        Activity = AiSoldierActivity.FiringAtTask;
    }

    /// <summary>
    /// One tick of the fire hold: keep the body stopped, turn toward the target, and fire
    /// bursts by the host's weapon, until the duration ends.
    /// </summary>
    private void RunScriptedFire()
    {
        var fire = _scriptedFire!;
        _channelWrites.Clear();
        Combat = default;
        // The post-decrement lets the hold run for RemainingTicks + 1 ticks.
        if (fire.RemainingTicks-- < 0 || _weapon == null)
        {
            EndScriptedFire();
            return;
        }
        var weapon = _weapon();
        if (weapon.AmmoInClip <= 0)
        {
            if (fire.ShowReload)
            {
                Combat = new AiCombatCommand { PressReload = true };
                // Raw slot 8 is the reload input, the same slot the guard combat presses.
                WriteRawInputSlot(8, 1f);
            }
            else
            {
                Combat = new AiCombatCommand { ReloadWeaponDirectly = true };
                // A direct reload abandons the unfired burst, so the next one is drawn anew.
                fire.BurstSetUp = false;
            }
            return;
        }
        var target = fire.LocateTarget();
        if (target is not { } position)
        {
            EndScriptedFire();
            return;
        }
        var sense = new AiCombatSense(
            true, true, true, position,
            Vector3d.Distance(Position, position), AiCombatChannels.StateOf(_type, AiStanceChannel.Standing),
            weapon.AmmoInClip, weapon.Category, weapon.ClipSize, weapon.BurstSize, 0);
        if (!fire.BurstSetUp)
        {
            // The accuracy draws once per burst.
            var burst = fire.Bursts.StartScriptedBurst(sense, Vision.Primary.Length);
            HitProbability = burst.HitProbability;
            fire.BurstSetUp = true;
        }

        // A wait of -1 means firing is allowed; after a burst the wait counts down to it.
        if (fire.Wait >= 0)
        {
            fire.Wait--;
            return;
        }

        var result = fire.Bursts.FireScriptedBurst(sense, out var burstEnded);
        Combat = result;
        if (result.FirePose)
            WriteChannel(AiCombatChannel.Fire, 1f);
        if (result.TurnTo is { } turnTo)
            fire.Bursts.ReportAimed(TurnTowards(turnTo, 2 * MathF.PI / 180));
        if (burstEnded)
        {
            fire.BurstSetUp = false;
            fire.Wait = fire.BurstDelayTicks;
        }
    }

    private void EndScriptedFire()
    {
        _scriptedFire = null;
        Combat = default;
        _channelWrites.Clear();
        if (Activity == AiSoldierActivity.FiringAtTask)
            Activity = AiSoldierActivity.Idle;
    }

    /// <summary>
    /// Runs to a destination beyond the panic distance from the raised event.
    /// </summary>
    private void BeginRunPanicking(double distanceMetres)
    {
        // A panic run needs both a graph and an event to run from.
        if (_graph is not { } graph || _currentEventPosition is not { } eventPosition)
            return;
        var destination = AiRunPanicking.FindDestination(
            graph, Position, eventPosition, distanceMetres, null);
        // A destination with no route leaves the action with nothing to do.
        if (destination is not { } node || !GoTo(node))
            return;
        _panicDestination = node;
        Activity = AiSoldierActivity.Panicking;
    }

    /// <summary>
    /// Goes to the task's node and performs the task there. A task another man has claimed
    /// is not started again.
    /// </summary>
    private void BeginActivate(int taskId, bool run)
    {
        if (_claims is null || _locateTask is null)
            return;
        // A task already claimed by anyone, this man included, is skipped.
        if (_claims.Contains(taskId))
            return;
        // -1 means no alarm trigger, so it never matches as the alarm.
        var alarm = taskId == AlarmTriggerId && AlarmTriggerId != -1;
        if (!_locateTask(taskId, out var position))
            return;
        var node = NearestNode(position);
        if (node < 0)
            return;
        // Claim A is always the task itself; claim B is set only for the alarm's control.
        _claims.Claim(taskId);
        _activateClaimA = taskId;
        if (alarm && AlarmControlId != -1)
        {
            // The alarm action also claims the alarm control.
            _claims.Claim(AlarmControlId);
            _activateClaimB = AlarmControlId;
        }

        GoTo(node);
        _activate = new ActivateTask(taskId, run, node);
        Activity = AiSoldierActivity.Patrolling;
    }

    private void BeginGoTo(int node)
    {
        // An unknown node leaves the go-to unset, so the action ends at once.
        _goToNode = node >= 0 && _graph?.NodeAt(node) is not null ? node : -1;
        if (_goToNode >= 0)
            Activity = AiSoldierActivity.Patrolling;
    }

    private void ReleaseActivateClaims()
    {
        if (_activateClaimA != -1)
        {
            _claims?.Release(_activateClaimA);
            _activateClaimA = -1;
        }

        if (_activateClaimB != -1)
        {
            _claims?.Release(_activateClaimB);
            _activateClaimB = -1;
        }

        _activate = null;
    }

    /// <summary>
    /// Posts a combat event carrying the current event's position (or the target's mark),
    /// source and subject.
    /// </summary>
    private void PostCombatEvent()
    {
        // The event is posted from this guard's id, so other guards can tell where it came from.
        Events.Post(
            new AiEventRecord(
                AiEvent.Combat,
                -1,
                AiEventFilter.None,
                0f,
                _currentEventPosition ?? TargetMark,
                _currentEventSource,
                _currentEventSubject),
            RuntimeId,
            null);
    }

    /// <summary>
    /// Turns to the current event's position and holds it there for the action's duration.
    /// </summary>
    private void BeginLookAtEvent(AiProducedAction action)
    {
        if (_currentEventPosition is { } point)
        {
            LookingAt = point;
            _lookAtDurationTicks = (int)(action.Real(0) * 30);
            _lookAtDeadline = -1;
        }
    }

    /// <summary>Goes to the node nearest the current event's position.</summary>
    private void BeginMoveToEvent()
    {
        if (_currentEventPosition is { } point)
            BeginGoTo(NearestNode(point));
    }

    /// <summary>Requests the action's animation.</summary>
    private void BeginPlayAnimation(AiProducedAction action)
    {
        // The animation ends when the body reports it finished or when the action ends.
        RequestedAnimation = action.Argument(0);
        _animationFinished = false;
        _scriptedAnimation = true;
    }

    /// <summary>Plays the action's sound once or looped.</summary>
    private void PlayScriptSound(AiProducedAction action)
    {
        var name = action.Text(0);
        if (!string.IsNullOrEmpty(name))
            _scriptSound?.Invoke(name, action.Argument(1) != 0);
    }

    /// <summary>Drops the route and holds at the nearest node while a kickable grenade is about.</summary>
    private void BeginKickGrenade()
    {
        if (_hasKickableGrenade)
        {
            _route.Clear();
            DestinationNode = NearestNode(Position);
        }
    }
}
