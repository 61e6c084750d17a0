using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// Something a contributor attaches to a guard to take part in its life; a behaviour answers at
/// the call sites of whichever of <see cref="IGuardLife"/>, <see cref="IGuardSenses"/>,
/// <see cref="IGuardMovement"/> and <see cref="IGuardCombat"/> it implements.
/// </summary>
public interface IGuardBehaviour
{
}

/// <summary>Internal state, boring-death and the life timeout. The original runs this,
/// and 0x597c0 aborts at its head once 0x0d03ca0c is zero — so dead guards keep it
/// in every mode.</summary>
public interface IGuardLife : IGuardBehaviour
{
    /// <summary>Whether a new animation destination may be selected. A dead or
    /// overridden actor follows the original's two suppression bytes.</summary>
    bool AllowsIdleAnimation => true;

    /// <summary>Whether a living actor may retain one unseen body placement.
    /// Dead actors clear that body state after their streamed model leaves view.</summary>
    bool KeepsUnseenBody => false;

    /// <summary>The tick that opens, before anything reads the life word.</summary>
    void TickStarted(int tick)
    {
    }

    /// <summary>The point idle coordination has reached and silent idle is next.</summary>
    void BeforeIdle()
    {
    }

    /// <summary>The tick's last word: the per-tick reset, then the reaction letter,
    /// in that order, because a recovered brain zeroes reaction 6 and the event
    /// layer writes it back in the same tick.</summary>
    void TickEnded()
    {
    }

    /// <summary>After the mode dispatch — 0x5be660 returns before its cleanup once a
    /// one-shot finishes, and 0x5bf260 reports a refusal by its state.</summary>
    void ActionsApplied(AiEvent? cause, System.Collections.Generic.IReadOnlyList<AiProducedAction> actions)
    {
    }
}

/// <summary>Hearing and sight. NOTARGET holds this off but leaves the five other
/// streams running — 0x0595b0's latch only clears the two lookers, at 0x0d03ccc0
/// and 0x0d03f758.</summary>
public interface IGuardSenses : IGuardBehaviour
{
    /// <summary>The writer's head — 0x0d03dc0b, its level, the column each 1024 cell
    /// leans down, and the facing that reaches BACK on a retreat.</summary>
    Vector3d EyeOffset => default;

    /// <summary>How far the looking body turns against the writer's facing — none
    /// until the posture previews it.</summary>
    float EyeTurn => 0;

    /// <summary>One stimulus, at the guard's hearing or at the watcher itself.
    /// <see langword="null"/> declines; otherwise it is the outcome and whether the
    /// arbiter should re-plan.</summary>
    bool? Stimulus(ref GuardStimulus stimulus) => null;

    /// <summary>One target candidate after the shared limb tests. The solo brain and
    /// a team's lead share the gates; a teammate never detects (0x0595b0 does not
    /// call 0x059c00).</summary>
    bool Sighting(in GuardSighting sighting) => sighting.Visible;
}

/// <summary>Travel and its economy. <see cref="ShapeStep"/> is what a posture owns:
/// 0x5af940 forces only the NORMAL SILENT_IDLE and AIMED_STANDOFF steps, every other
/// posture keeping whatever <c>0x0d03cbcc</c> last weighted.</summary>
public interface IGuardMovement : IGuardBehaviour
{
    /// <summary>0x05950a, with the economy on, at 0x5a6275 — a throttled teammate's
    /// step is weighted by 0.44 (0x0d03b66c) and shaped by 0x5afa00. A posture
    /// overrides the weighting while it owns the legs.</summary>
    void ShapeStep(ref GuardStep shaped)
    {
    }

    /// <summary>An early waypoint the walk has already reached — 0x058fe5's fourth
    /// branch, a node within half a metre of a guard still short of the destination,
    /// which is how the guard skipped sub-node 7 at `-5280, 1817, -2304`. The
    /// arbiter's planning radius settles a guard along the way, from 0x0d03ee80
    /// (0x5947ed); a posture that draws its own gait keeps that gait to destination.</summary>
    bool PassesWaypoint(AiWaypoint waypoint, int remaining) => false;

    /// <summary>The point the step is sent toward. A teammate substitutes its
    /// formation slot (0x5b5640).</summary>
    Vector3d SteerToward(AiWaypoint waypoint) => waypoint.Point;

    /// <summary>A patrol's stop point — 0x05ae24 reads <c>0x0d03dbcc</c>.
    /// <para>
    /// The patrol command reaches the steering act as 0x59e260's PATROL format:
    /// it runs the six-frame aim and fires a 3-round burst in 4-round bursts with
    /// the normal 0xb4 rate, then draws a random wait of 0x0–0x7f ticks before the
    /// next burst (0x04e8a0). While that wait runs, 0x5ae24 forces a zero step;
    /// when the draw reaches zero the same burst repeats.
    /// </para>
    /// </summary>
    bool HoldsPatrolStop(int tick) => false;

    /// <summary>One patrol burst has finished; the original draws the next wait.</summary>
    void PatrolCommandFinished(int tick)
    {
    }
}

/// <summary>Aiming and firing live in one stream, never with movement — 0x597c0 runs
/// this and then returns, and 0x058100 clamps the legs to zero while the drawn gun's
/// own 0x40 idle plays, so a moving guard only shows its weapon arm.</summary>
public interface IGuardCombat : IGuardBehaviour
{
    /// <summary>Whether a shot leaves the muzzle — the ATTACK darken flags at
    /// 0x0d03cab8 and the INOFFENSIVE propagation at 0x58167/0x595eb bytes.</summary>
    bool MayFire => true;

    /// <summary>One contact from the solo brain: whether it drew a step, and whether
    /// the original's four-sub-node rehash should run before the move.</summary>
    bool Fight(Vector3d enemy) => false;

    /// <summary>Raised once an event command has left its leg — 0x0597c0's checker
    /// at 0x0d03cab3 comes down with the character.</summary>
    void CombatEnded()
    {
    }
}
