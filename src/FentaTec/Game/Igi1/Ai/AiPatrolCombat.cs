/*
 * Decides, one tick at a time, what a patrolling AI does in combat and whether it dodges when shot
 * at. The caller fills an AiPatrolSense each tick and passes it to Choose, which returns an action
 * and may set DestinationNodeId. The caller then reports arrival through ArrivedAtDestination, or
 * overrides the target with RedirectTo. ChooseEvasion is a separate roll with its own cooldown,
 * and Begin resets all shared state. Every random draw comes from the injected function, so the
 * order of calls decides which numbers each decision sees.
 */
namespace FentaTec.Game.Igi1.Ai;
/// <summary>
/// The two callbacks are invoked only on the branch that needs a free node, so the query is skipped
/// otherwise; either may be null or return null, which counts as no node.
/// </summary>
public readonly record struct AiPatrolSense(bool HasDetectionSlot, bool Visible,
    double DistanceToTargetInUnits, int CurrentNodeId, bool StandingOnOwnNode,
    int AmmoInClip, bool HasGrenade, int AimersOnTarget,
    Func<int?>? FreePositionTowardTarget, Func<int?>? FreePositionAwayFromTarget);

public sealed class AiPatrolCombat
{
    public const double CloseCombatRangeInUnits = 6144.0;
    public const int CrowdedAimerCount = 3;
    public const int SearchCycleTicks = 30;
    public const int SearchWatchTicks = 15;
    public const int EvasionCooldownTicks = 10;

    private readonly AiCombatParameters _parameters;
    private readonly Func<double> _random;
    private readonly bool _closeQuarters;
    /// <summary>
    /// Consecutive ticks without sight of the target; it carries over between calls only through
    /// the not-visible branch of Choose.
    /// </summary>
    private int _notVisibleTicks;
    /// <summary>
    /// Last tick on which ChooseEvasion refuses to act; -1 means no cooldown is active.
    /// </summary>
    private int _evasionAllowedAtTick = -1;
    /// <summary>
    /// Side of the last roll, kept so the same side is never rolled twice in a row; lying down
    /// leaves it unchanged.
    /// </summary>
    private AiEvasiveAction _lastRoll = AiEvasiveAction.None;

    public AiPatrolCombat(AiCombatParameters parameters, Func<double> random, bool closeQuarters = true)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(random);
        _parameters = parameters;
        _random = random;
        _closeQuarters = closeQuarters;
    }

    public int DestinationNodeId { get; private set; } = -1;
    public int NotVisibleTicks => _notVisibleTicks;
    public AiEvasiveAction LastRoll => _lastRoll;
    public void Begin()
    {
        DestinationNodeId = -1;
        _notVisibleTicks = 0;
        _evasionAllowedAtTick = -1;
        _lastRoll = AiEvasiveAction.None;
    }

    public AiPatrolAction Choose(in AiPatrolSense sense)
    {
        // The count is cleared up front, so every early return below (no slot, repositioning,
        // target seen) restarts the search timer; only the not-visible path restores it plus one.
        var notVisibleAtEntry = _notVisibleTicks;
        _notVisibleTicks = 0;
        if (!sense.HasDetectionSlot)
        {
            return AiPatrolAction.End;
        }
        // With no destination (-1), an AI that is not on its own node is sent back there before
        // anything else is considered.
        if (DestinationNodeId == -1 && !sense.StandingOnOwnNode)
        {
            return AiPatrolAction.RePosition;
        }
        if (sense.Visible)
        {
            // Close combat takes precedence over ammo and grenades whenever close quarters is
            // enabled and the target is under 6144 units away.
            if (_closeQuarters && sense.DistanceToTargetInUnits < CloseCombatRangeInUnits)
            {
                return AiPatrolAction.CloseCombat;
            }
            if (sense.AmmoInClip > 0)
            {
                // A target beyond tracking distance is chased only when a free node toward it
                // exists and differs from the current node; otherwise control falls through to
                // grenade or fire.
                if (sense.DistanceToTargetInUnits > _parameters.TrackingDistanceInUnits)
                {
                    var position = sense.FreePositionTowardTarget?.Invoke();
                    if (position is { } towards && towards != sense.CurrentNodeId)
                    {
                        DestinationNodeId = towards;
                        return AiPatrolAction.Follow;
                    }
                }
                if (WantsGrenade(sense, _parameters.GrenadeThrowProbability))
                {
                    return AiPatrolAction.ThrowGrenade;
                }
                // With three or more aimers already on the target, this AI holds fire and keeps
                // looking instead.
                return sense.AimersOnTarget < CrowdedAimerCount
                    ? AiPatrolAction.Fire : AiPatrolAction.LookForTarget;
            }
            // With an empty clip, a grenade is tried with the separate while-reloading probability
            // before falling back to Reload.
            return WantsGrenade(sense, _parameters.GrenadeThrowWhenReloadingProbability)
                ? AiPatrolAction.ThrowGrenade : AiPatrolAction.Reload;
        }
        _notVisibleTicks = notVisibleAtEntry + 1;
        // Ticks 1 to 15 of each 30-tick cycle watch in place and ticks 16 to 29 try to step away;
        // at 30 the remainder is 0, so watching resumes. A successful step resets the count to 0.
        var nodeCycle = _notVisibleTicks % SearchCycleTicks;
        if (nodeCycle <= SearchWatchTicks)
        {
            return WatchOrGiveUp();
        }
        var away = sense.FreePositionAwayFromTarget?.Invoke();
        if (away is { } step && step != sense.CurrentNodeId)
        {
            DestinationNodeId = step;
            _notVisibleTicks = 0;
            return AiPatrolAction.Follow;
        }
        return WatchOrGiveUp();
    }
    public AiEvasiveAction ChooseEvasion(int currentTick, double distanceToTargetInUnits, AiRollSpace rollSpace, bool underFire, bool onForbiddenNode)
    {
        // This draw happens before the cooldown check, so every call consumes a random number even
        // when it returns None.
        var chance = _random();
        // Example: a call at tick 5 sets the limit to 15, so later calls at ticks 6 to 15 return
        // None and tick 16 may evade again.
        if (_evasionAllowedAtTick >= 0 && _evasionAllowedAtTick >= currentTick)
        {
            return AiEvasiveAction.None;
        }
        // The cooldown restarts before the under-fire check, so a call made while not under fire
        // still blocks evasion for the next ten ticks.
        _evasionAllowedAtTick = currentTick + EvasionCooldownTicks;
        if (!underFire || onForbiddenNode)
        {
            return AiEvasiveAction.None;
        }
        if (_random() > _parameters.EvasiveActionProbability)
        {
            return AiEvasiveAction.None;
        }
        var withTheLie = _parameters.EvasiveStandRollOrLieDownProbability;
        // A zero lie-down probability forces LieDown; otherwise LieDown needs the first draw to
        // exceed that probability and the target to be beyond the lie-down minimum distance.
        if (withTheLie == 0f
            || withTheLie < chance && distanceToTargetInUnits > _parameters.LieDownMinimumDistanceInUnits)
        {
            return AiEvasiveAction.LieDown;
        }
        var roll = _random();
        var withTheRoll = _parameters.EvasiveStandRollSideProbability;
        var leftPossible = rollSpace.HasFlag(AiRollSpace.Left) && _lastRoll != AiEvasiveAction.RollLeft;
        var rightPossible = rollSpace.HasFlag(AiRollSpace.Right) && _lastRoll != AiEvasiveAction.RollRight;
        // Left wins when the roll draw exceeds the side probability or that probability is 0;
        // right needs the draw at or below it or a probability of 1, so a blocked left side does
        // not hand every draw to the right.
        if (leftPossible && (withTheRoll == 0f || withTheRoll < roll))
        {
            _lastRoll = AiEvasiveAction.RollLeft;
            return AiEvasiveAction.RollLeft;
        }
        if (rightPossible && (withTheRoll == 1f || withTheRoll >= roll))
        {
            _lastRoll = AiEvasiveAction.RollRight;
            return AiEvasiveAction.RollRight;
        }
        return AiEvasiveAction.None;
    }

    public void ArrivedAtDestination() => DestinationNodeId = -1;
    public void RedirectTo(int node) => DestinationNodeId = node;

    /// <summary>
    /// Compares the whole unseen count, not the cycle position, against the targeting timeout.
    /// </summary>
    private AiPatrolAction WatchOrGiveUp()
        => _notVisibleTicks <= _parameters.TargetingTimeoutTicks
            ? AiPatrolAction.LookForTarget : AiPatrolAction.End;

    /// <summary>
    /// The conditions short-circuit, so a random number is drawn only when close quarters, a
    /// grenade, and a distance strictly between the grenade limits all hold.
    /// </summary>
    private bool WantsGrenade(in AiPatrolSense sense, float probability)
        => _closeQuarters && sense.HasGrenade
           && sense.DistanceToTargetInUnits > _parameters.GrenadeMinimumDistanceInUnits
           && sense.DistanceToTargetInUnits < _parameters.GrenadeMaximumDistanceInUnits
           && _random() <= probability;
}
