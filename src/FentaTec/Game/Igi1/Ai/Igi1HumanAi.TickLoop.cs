/*
 * Runs one tick of the guard. Both Tick and the reference overload feed the candidate overload,
 * which does the work. The order is: the offer is recorded, the one-tick state is reset, then the
 * first tick runs creation alone. After that, death is handled once. Then come sensing and target
 * choice, detection, alarm and idle events, the script, the pending action step and the body step.
 * A dead guard returns at once.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;
using FentaTec.Game;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;

namespace FentaTec.Game.Igi1.Ai;

public sealed partial class Igi1HumanAi
{
    /// <summary>Whether the human this guard animates has died.</summary>
    public bool HumanDead { get; set; }

    /// <summary>
    /// Ticks the guard against a single enemy: the player, or a soldier.
    /// </summary>
    public void Tick(
        int tick, Vector3d enemy, double rootMotionThisTick, bool alarmOn = false, bool alarmWasOn = false,
        bool enemyAlive = true, Vector3d? enemyFeet = null, bool enemyCrouching = false,
        bool enemyIsSoldier = false, double rootMotionLateral = 0)
    {
        // With feet given, the detection mark sits at the feet plus the standing or crouched mark
        // height. Without them, the single point serves as both mark and feet.
        var enemyTargetPoint = enemyFeet ?? enemy;
        var enemyMark = enemyFeet is null
            ? enemy
            : new Vector3d(
                enemyTargetPoint.X, enemyTargetPoint.Y,
                enemyTargetPoint.Z + DetectionMarkAboveFeet(enemyCrouching));
        // A soldier enemy gets OfferedSoldierId, and the player gets the player source id.
        var candidate = new AiDetectionCandidate(
            enemyIsSoldier ? OfferedSoldierId : PlayerSource, PlayerIsEnemy || enemyIsSoldier, enemyAlive,
            enemyMark, enemyTargetPoint, enemyCrouching, _defaultTarget, null);
        TickAmong(
            tick, [candidate], rootMotionThisTick, alarmOn, alarmWasOn, rootMotionLateral);
    }

    /// <summary>
    /// Ticks the guard against humans offered by reference, then settles the target.
    /// </summary>
    internal void TickAmong(
        int tick, List<AiHumanReference> humans, double rootMotionThisTick,
        bool alarmOn = false, bool alarmWasOn = false, double rootMotionLateral = 0)
    {
        // The references stay visible only for the inner tick. The finally clears them, so a later
        // candidate tick does not reuse them.
        _offeredReferences = humans;
        try
        {
            TickAmong(
                tick, Array.Empty<AiDetectionCandidate>(), rootMotionThisTick, alarmOn, alarmWasOn, rootMotionLateral);
        }
        finally
        {
            _offeredReferences = null;
        }

        // The target is settled after the whole tick has run.
        TargetHuman?.Settle();
    }

    /// <summary>
    /// Ticks the guard against this frame's offered humans. Tracked slots survive between
    /// ticks, keyed by id.
    /// </summary>
    public void TickAmong(
        int tick, IReadOnlyList<AiDetectionCandidate> candidates, double rootMotionThisTick,
        bool alarmOn = false, bool alarmWasOn = false, double rootMotionLateral = 0)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        if (Activity == AiSoldierActivity.Dead)
            return;

        _lastTick = tick;
        _rootMotionThisTick = rootMotionThisTick;
        _rootLateralThisTick = rootMotionLateral;
        if (_offeredReferences is not null)
            OfferReferences(_offeredReferences);
        else
            OfferCandidates(candidates);
        TakeOffer(_offeredReferences is not null, candidates);
        Behaviours?.TickStarted(tick);
        // With no tracked target, the enemy counts as alive.
        _enemyAlive = TargetHuman?.Candidate.Alive is not false;
        _rawInputWrites.Clear();
        _channelWrites.Clear();
        _gaitPress = false;
        WalksForward = false;
        _tenseRunThisTick = false;
        Combat = default;
        // One-tick requests must not replay their last frame.
        DetectionShoutRequestedThisTick = false;
        AlertPingDueThisTick = false;
        // A scripted animation that reported finished releases its request. PlayAnimation then
        // reads as inactive and finishes on its next run.
        if (_scriptedAnimation && _animationFinished)
        {
            _animationFinished = false;
            RequestedAnimation = -1;
            _scriptedAnimation = false;
        }

        // The first tick only dispatches creation, runs the script and steps the body. There is no
        // sensing until the next tick.
        if (!_created)
        {
            _created = true;
            if (HasScript)
                Events.DispatchCreate(Dispatch);
            else
                Events.Post(AiEventRecord.Simple(AiEvent.Create), 0);
            RunScript();
            if (_pendingActions.Tick() is null)
                RunWithoutAction();
            Behaviours?.TickEnded();
            StepBodyOrWait();
            return;
        }

        // Death finishes every action and dispatches the death event once.
        if (HumanDead)
        {
            // Death finishes every action through EndAction, and the Dead event goes through the
            // script only if one is installed.
            if (!_deathDispatched)
            {
                _deathDispatched = true;
                foreach (var action in _pendingActions.Actions.ToArray())
                    FinishAction(action);
                if (HasScript)
                    Dispatch(AiEvent.Dead, PriorityPositionOf(AiEvent.Dead));
            }

            return;
        }

        // Sweeps only on the schedule's ticks, but registers once beforehand, so the slots exist
        // from the first tick.
        if (_schedule.SweepsOn(tick))
            Scan(tick);
        else if (!_registeredOnce)
            Register(tick);
        _registeredOnce = true;

        // Outside a fight, the first visible enemy in list order becomes the target, and a fight
        // keeps its target.
        if (!_combatInstalled)
        {
            // Outside a fight, the first visible enemy becomes the target.
            var sighted = _enemies.Find(human => human.Slot.IsVisible);
            if (sighted is not null)
                _targetId = sighted.Id;
        }

        if (TargetSlot.IsVisible)
        {
            LastEventDistance = TargetSlot.Distance;
            _lastSeenFeet = TargetFeet;
            SetTarget(TargetRecord);
            Target?.Refresh(_lastSeenFeet);
        }

        // A detection event is posted every tick for each visible living enemy, not just on first
        // sight.
        foreach (var human in _enemies)
        {
            if (human.Slot.IsVisible && human.Candidate.Alive)
                PostDetection(AiEvent.EnemyDetection, human);
        }

        foreach (var friend in _fallenFriends)
        {
            if (!friend.Slot.IsVisible || friend.Candidate.Alive)
                continue;
            var feet = friend.Candidate.Feet;
            // A fallen-friend event is posted only when no behaviour has senses. A sensing
            // behaviour takes the stimulus instead.
            if (Sensed(GuardStimulusKind.FallenFriend, ref feet, friend.Candidate.Id) is null)
                PostDetection(AiEvent.FriendlyDetection, friend);
        }

        if (alarmOn)
        {
            Events.Post(AiEventRecord.Simple(AiEvent.AlarmOn), 0);
        }
        else if (alarmWasOn)
        {
            Events.Post(AiEventRecord.Simple(AiEvent.AlarmOff), 0);
        }

        TickIdleAnimation();
        // A fight alerts the guard only while it has a target record and the target is registered.
        Alerted = alarmOn || (_combatInstalled && Target is not null && TargetSlot.IsRegistered);
        Behaviours?.BeforeIdle();

        // The restocking event is posted only while no action is pending.
        bool restocked = !_pendingActions.HasPending;
        if (restocked)
            Events.Post(AiEventRecord.Simple(AiEvent.Idle), 0);
        RunScript();
        // With no action to step, the guard falls back on its authored route, or stands idle.
        if (_pendingActions.Tick() is null)
            RunWithoutAction();
        Behaviours?.TickEnded();
        StepBodyOrWait();
    }
}
