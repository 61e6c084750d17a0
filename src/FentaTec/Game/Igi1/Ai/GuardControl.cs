using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// The cycle's means, given to the code that stands a guard's life - the route it sets, the
/// body it reads, the moments a contributor can be asked at. A projection of the guard
/// whose every member a contribution is owed; nothing else of the guard is reachable
/// through it.
/// </summary>
public sealed class GuardControl
{
    /// <summary>
    /// Every member passes straight through to this guard, so a contributor reaches only what is
    /// listed here.
    /// </summary>
    private readonly Igi1HumanAi _guard;

    /// <summary>
    /// Internal, so only this assembly can hand out a control for a guard.
    /// </summary>
    internal GuardControl(Igi1HumanAi guard)
    {
        _guard = guard;
    }

    /// <summary>The guard the cycle runs the rules for.</summary>
    public Igi1HumanAi Guard => _guard;

    /// <summary>The walk the level placed for the guard.</summary>
    public IReadOnlyList<AiWaypoint> Waypoints => _guard.Waypoints;

    /// <summary>The spine the guard's walking is decoded with.</summary>
    public GraphFile? Graph => _guard.Graph;

    /// <summary>The reservations on the level's stand-points.</summary>
    public AiNodeOccupancy Occupancy => _guard.Occupancy;

    /// <summary>The candidates this tick's query offered.</summary>
    public IReadOnlyList<AiDetectionCandidate> OfferedHumans => _guard.OfferedHumans;

    /// <summary>The action the guard is currently running, or <c>null</c>.</summary>
    public string? RunningActionName => _guard.RunningActionName;

    /// <summary>Whether a walk the guard granted is still under way.</summary>
    public bool PatrolMoveUnderWay => _guard.PatrolMoveUnderWay;

    /// <summary>
    /// The point a standing guard's gaze is being aimed at, or <c>null</c> when it faces
    /// where it stands - an accompanying contributor turning a stationary guard's eye on
    /// whoever it is reporting on.
    /// </summary>
    public Vector3d? LookingAt
    {
        // Written straight onto the guard, so the value a contributor sets stays in place until
        // something clears it with null.
        get => _guard.LookingAt;
        set => _guard.LookingAt = value;
    }

    /// <summary>Whether the action with the given name is running.</summary>
    public bool IsRunning(string name) => _guard.IsActionActive(name);

    /// <summary>The nearest graph node to a point.</summary>
    public int NodeNearest(Vector3d point) => _guard.NearestNode(point);

    /// <summary>A number in <c>[0, bound)</c> from one step of the guard's own stream.</summary>
    public int NextRandom(int bound) => _guard.NextBounded(bound);

    /// <summary>Whether there is a line of sight between two points, optionally using the given <paramref name="seen"/> table.</summary>
    public bool CanSeeBetween(Vector3d from, Vector3d to, int? seen = null) => _guard.CanSeeBetween(from, to, seen);

    /// <summary>Whether the guard faces a point with nothing between to shoot for.</summary>
    public bool FacesForMovingFire(Vector3d point) =>
        _guard.FacesForFollowFire(point);

    /// <summary>Apply the produced actions as if caused by an event at the given position.</summary>
    public void ApplyActionsAt(Vector3d eventPosition, IReadOnlyList<AiProducedAction> actions) =>
        _guard.ApplyActionsAt(eventPosition, actions);

    /// <summary>The event-walk gait choice.</summary>
    public void SetEventGait(bool run) =>
        _guard.SetEventGait(run);

    /// <summary>Hold still at once.</summary>
    public void HoldStill() =>
        _guard.HoldStill();

    /// <summary>Steer the body toward the point; <c>true</c> once the heading is within <paramref name="tolerance"/>.</summary>
    public bool TurnToward(Vector3d point, float tolerance, bool level = false) =>
        _guard.TurnTowards(point, tolerance, level);

    /// <summary>Stop the guard's route.</summary>
    public void StopRoute() =>
        _guard.StopRoute();

    /// <summary>Run the guard's own route.</summary>
    public void RunAlongRoute() =>
        _guard.RunAlongRoute();

    /// <summary>Write a level-param channel onto the guard's combat record.</summary>
    public void SetCombatChannel(AiCombatChannel channel, float value) =>
        _guard.WriteChannel(channel, value);

    /// <summary>Stand the standing gun-hold while the fight's posture is being held.</summary>
    public void KeepPosture() =>
        _guard.HoldPosture();

    /// <summary>Clear the fight command.</summary>
    public void ClearFightCommand() =>
        _guard.ClearFightCommand();

    /// <summary>End a fight taken off the sighting - relinquish the channels the standing steps hold.</summary>
    public void EndFight() =>
        _guard.EndCombat();

    /// <summary>Open the visible combat state and shoot a burst aimed at a point.</summary>
    public void FireBurstAt(Vector3d point) =>
        _guard.FireBurstAt(point);

    /// <summary>Turn on the one fire step to the enemy's recent point.</summary>
    public void FireAtEnemy(Vector3d enemy) =>
        _guard.FireAtEnemy(enemy);

    /// <summary>Pull the fire level's rising edge.</summary>
    public void PullTrigger(float hitProbability) =>
        _guard.PullTrigger(hitProbability);

    /// <summary>Set the weapon's hit probability to a known value before a trigger pull.</summary>
    public void SetHitProbability(float value) =>
        _guard.SetHitProbability(value);

    /// <summary>Cancel the burst length the trigger pull drew.</summary>
    public void CancelBurst() =>
        _guard.CancelBurst();

    /// <summary>The grenade throw step.</summary>
    public bool ThrowGrenade() => _guard.ThrowGrenade();

    /// <summary>Forget the guard's last grenade throw.</summary>
    public void ForgetGrenadeThrow() =>
        _guard.ForgetGrenadeThrow();
}
