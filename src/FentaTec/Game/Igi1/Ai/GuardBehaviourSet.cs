/*
 * Keeps the behaviours that sources attach to one guard and passes each of the guard's calls on to
 * them. Add and Remove change the attached list, then rebuild one array for each behaviour
 * interface, so a call only loops over the behaviours that can answer it. Every call goes through
 * Contained.Run, and an answer counts only when Run reports true. Each member then combines the
 * answers in its own way: a veto, a first true, a sum, a chain of reshaped values, or a plain
 * broadcast.
 */
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// The behaviours a guard's contributors attached, built into the fixed call sites the
/// guard's life asks of them - a guard answering a behaviour by lookup would have to be
/// told, in a list, every behaviour a contributor can ever attach. Whatever an attached
/// behaviour throws the guard's means are spent on is absorbed here and named in the
/// diagnostics log, so the guard carries its movement while a behaviour falls silent.
/// </summary>
internal sealed class GuardBehaviourSet(IFentaTecLogger logger)
{
    private IFentaTecLogger _logger = logger;

    /// <summary>
    /// The category passed to every Contained.Run call made from this set.
    /// </summary>
    private const string Category = "Ai.Behaviour";

    /// <summary>
    /// Each behaviour is stored with its source, so Remove can drop everything one source added.
    /// The list keeps the order of insertion, and every array and lookup follows that order.
    /// </summary>
    private readonly List<(object Source, IGuardBehaviour Behaviour)> _attached = [];

    /// <summary>
    /// Cached views of _attached, rebuilt after every change. A behaviour that implements several
    /// interfaces appears in each matching array. They start empty, so calls made before any Add do
    /// nothing and return the default answer.
    /// </summary>
    private IGuardLife[] _life = [];
    private IGuardSenses[] _senses = [];
    private IGuardMovement[] _movement = [];
    private IGuardCombat[] _combat = [];

    public bool Any => _attached.Count > 0;

    public bool HasSenses => _senses.Length > 0;

    public bool HasMovement => _movement.Length > 0;

    public void Add(object source, IGuardBehaviour behaviour)
    {
        _attached.Add((source, behaviour));
        Rebuild();
    }

    public void Remove(object source)
    {
        // Because source is typed object, == compares references. Every entry added under that
        // source is removed, and nothing is rebuilt when no entry matched.
        if (_attached.RemoveAll(entry => entry.Source == source) > 0)
            Rebuild();
    }

    /// <summary>
    /// Searches _attached rather than the arrays, so the first behaviour in insertion order that is
    /// a T is returned, whichever interfaces it has.
    /// </summary>
    public T? Find<T>() where T : class
    {
        foreach ((_, IGuardBehaviour behaviour) in _attached)
            if (behaviour is T found)
                return found;

        return null;
    }

    // ================= Life ======================================================

    public bool AllowsIdleAnimation
    {
        get
        {
            // Works as a veto: one answer of false is enough to return false. A call that Run does
            // not report as succeeding counts as no objection, and an empty set allows the
            // animation.
            foreach (IGuardLife life in _life)
                if (Contained.Run(_logger, Category, "A guard behaviour's AllowsIdleAnimation", life, static b => b.AllowsIdleAnimation, out bool allowed)
                    && !allowed)
                    return false;

            return true;
        }
    }

    public bool KeepsUnseenBody
    {
        get
        {
            // Any single true answer keeps the body; failed calls and an empty set give false.
            foreach (IGuardLife life in _life)
                if (Contained.Run(_logger, Category, "A guard behaviour's KeepsUnseenBody", life, static b => b.KeepsUnseenBody, out bool kept)
                    && kept)
                    return true;

            return false;
        }
    }

    public void TickStarted(int tick)
    {
        // The behaviour and the tick travel as a tuple state, so the static lambda captures
        // nothing.
        foreach (IGuardLife life in _life)
            Contained.Run(_logger, Category, "A guard behaviour's TickStarted", (life, tick), static b => b.life.TickStarted(b.tick));
    }

    public void BeforeIdle()
    {
        foreach (IGuardLife life in _life)
            Contained.Run(_logger, Category, "A guard behaviour's BeforeIdle", life, static b => b.BeforeIdle());
    }

    public void TickEnded()
    {
        foreach (IGuardLife life in _life)
            Contained.Run(_logger, Category, "A guard behaviour's TickEnded", life, static b => b.TickEnded());
    }

    public void ActionsApplied(FentaTec.Game.Ai.AiEvent? cause, IReadOnlyList<AiProducedAction> actions)
    {
        foreach (IGuardLife life in _life)
            Contained.Run(_logger, Category, "A guard behaviour's ActionsApplied", (life, cause, actions), static b => b.life.ActionsApplied(b.cause, b.actions));
    }

    // ================= Senses ====================================================

    public Vector3d EyeOffset
    {
        get
        {
            var offset = default(Vector3d);

            // The offsets of every behaviour are added together. For example, (0,1,0) and
            // (0,0.5,0) give (0,1.5,0). With no answers the result is the default vector.
            foreach (IGuardSenses senses in _senses)
                if (Contained.Run(_logger, Category, "A guard behaviour's EyeOffset", senses, static b => b.EyeOffset, out Vector3d attached))
                    offset += attached;

            return offset;
        }
    }

    public float EyeTurn
    {
        get
        {
            float turn = 0;

            // The turns are summed in the same way, so 10 and -4 give 6.
            foreach (IGuardSenses senses in _senses)
                if (Contained.Run(_logger, Category, "A guard behaviour's EyeTurn", senses, static b => b.EyeTurn, out float attached))
                    turn += attached;

            return turn;
        }
    }

    /// <summary>
    /// Offered the cause of the tick's arousal, first to be answered wins; each behaviour
    /// that runs may reshape the stimulus the next one is offered.
    /// </summary>
    public bool? Stimulus(ref GuardStimulus stimulus)
    {
        foreach (IGuardSenses senses in _senses)
        {
            // A ref parameter cannot be used inside the lambda, so the stimulus is copied there,
            // passed by ref to the behaviour, and the possibly changed copy is returned together
            // with the answer.
            if (Contained.Run(_logger, Category, "A guard behaviour's Stimulus", (senses, stimulus), static b =>
            {
                GuardStimulus value = b.stimulus;

                return (b.senses.Stimulus(ref value), value);
            }, out (bool? Taken, GuardStimulus Value) answer))
            {
                // A reshaped stimulus is kept even when this behaviour answers null, so the next
                // behaviour sees it. When a call fails, the stimulus stays as it was.
                stimulus = answer.Value;

                if (answer.Taken is not null)
                    return answer.Taken;
            }
        }

        return null;
    }

    public bool Sighting(GuardSighting sighting)
    {
        // Each successful answer overwrites Visible, so the last behaviour that answers decides.
        // The new value goes to the local copy only, not to the caller's sighting.
        foreach (IGuardSenses senses in _senses)
            if (Contained.Run(_logger, Category, "A guard behaviour's Sighting", (senses, sighting), static b => b.senses.Sighting(in b.sighting), out bool seen))
                sighting = sighting with { Visible = seen };

        return sighting.Visible;
    }

    // ================= Movement ==================================================

    public void ShapeStep(ref GuardStep step)
    {
        // Each behaviour shapes the step that the previous one left. When a call fails, the last
        // good step is kept.
        foreach (IGuardMovement movement in _movement)
            if (Contained.Run(_logger, Category, "A guard behaviour's ShapeStep", (movement, step), static b =>
            {
                GuardStep value = b.step;
                b.movement.ShapeStep(ref value);
                return value;
            }, out GuardStep shaped))
                step = shaped;
    }

    public bool PassesWaypoint(AiWaypoint waypoint, int remaining)
    {
        // The first true answer returns at once, so later behaviours are not asked for this
        // waypoint.
        foreach (IGuardMovement movement in _movement)
            if (Contained.Run(_logger, Category, "A guard behaviour's PassesWaypoint", (movement, waypoint, remaining), static b => b.movement.PassesWaypoint(b.waypoint, b.remaining), out bool passed)
                && passed)
                return true;

        return false;
    }

    public Vector3d SteerToward(AiWaypoint waypoint)
    {
        // The steer point is chained: each behaviour sees the waypoint with the point the previous
        // one chose. With no answers, the level's own point comes back.
        foreach (IGuardMovement movement in _movement)
            if (Contained.Run(_logger, Category, "A guard behaviour's SteerToward", (movement, waypoint), static b => b.movement.SteerToward(b.waypoint), out Vector3d point))
                waypoint = waypoint with { Point = point };

        return waypoint.Point;
    }

    public bool HoldsPatrolStop(int tick)
    {
        // The first true answer holds the stop; with no true answer the guard does not hold.
        foreach (IGuardMovement movement in _movement)
            if (Contained.Run(_logger, Category, "A guard behaviour's HoldsPatrolStop", (movement, tick), static b => b.movement.HoldsPatrolStop(b.tick), out bool holds)
                && holds)
                return true;

        return false;
    }

    public void PatrolCommandFinished(int tick)
    {
        // A broadcast to every movement behaviour, with no answer collected.
        foreach (IGuardMovement movement in _movement)
            Contained.Run(_logger, Category, "A guard behaviour's PatrolCommandFinished", (movement, tick), static b => b.movement.PatrolCommandFinished(b.tick));
    }

    // ================= Combat ====================================================

    public bool MayFire
    {
        get
        {
            bool may = true;

            // Unlike AllowsIdleAnimation, this loop does not stop at a veto, so every combat
            // behaviour is still asked after one answers false.
            foreach (IGuardCombat combat in _combat)
                if (Contained.Run(_logger, Category, "A guard behaviour's MayFire", combat, static b => b.MayFire, out bool allow)
                    && !allow)
                    may = false;

            return may;
        }
    }

    public bool Fight(Vector3d enemy)
    {
        // The first behaviour that takes the fight ends the loop; the others are not asked.
        foreach (IGuardCombat combat in _combat)
            if (Contained.Run(_logger, Category, "A guard behaviour's Fight", (combat, enemy), static b => b.combat.Fight(b.enemy), out bool fighting)
                && fighting)
                return true;

        return false;
    }

    public void CombatEnded()
    {
        foreach (IGuardCombat combat in _combat)
            Contained.Run(_logger, Category, "A guard behaviour's CombatEnded", combat, static b => b.CombatEnded());
    }

    private void Rebuild()
    {
        // Each array is derived again from _attached in insertion order. This keeps the arrays in
        // step with the list after any Add or Remove.
        _life = [.. _attached.Select(static entry => entry.Behaviour).OfType<IGuardLife>()];
        _senses = [.. _attached.Select(static entry => entry.Behaviour).OfType<IGuardSenses>()];
        _movement = [.. _attached.Select(static entry => entry.Behaviour).OfType<IGuardMovement>()];
        _combat = [.. _attached.Select(static entry => entry.Behaviour).OfType<IGuardCombat>()];
    }
}
