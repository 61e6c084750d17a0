/*
 * Keeps every alarm-control script task found under a root task, keyed by task id, and pairs each
 * one with an AiAlarmControlState. That state is advanced from the control's on, trigger and alarm
 * expressions and from an exploded flag read from script variables. Build walks the tree once and
 * exposes the state to scripts as isTrigger, isAlarm and nTriggerLastTick. Ticks arrive in one of
 * two ways: an explicit Tick call over all controls, or, after AttachTo, RunFromWalk for a single
 * control using the tick from the attached delegate.
 */
using System.Collections.Generic;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;
using FentaTec.Game.Saves;
using FentaTec.Game.World;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi1.Ai;

public sealed class AiAlarmControlRegistry
{
    /// <summary>
    /// Keyed by task id, so a later task with the same id replaces the earlier entry during
    /// Collect.
    /// </summary>
    private readonly Dictionary<int, Entry> _controls = new();
    private readonly LevelExpressionRuntime _expressions;
    /// <summary>
    /// Set only by AttachTo, and until then RunFromWalk returns without advancing anything.
    /// </summary>
    private Func<int>? _tick;
    private Action<int>? _ticked;

    private AiAlarmControlRegistry(LevelExpressionRuntime expressions) => _expressions = expressions;

    public IEnumerable<KeyValuePair<GameTask, ISavedState>> SavedStates =>
        _controls.Values.Select(entry => new KeyValuePair<GameTask, ISavedState>(entry.Task, entry.State));
    public int Count => _controls.Count;

    /// <summary>Populates a registry from the live script tree, binding each
    /// <c>missionAlarmControl</c>'s script outputs to its typed state.</summary>
    public static AiAlarmControlRegistry Build(
        GameTask root, ScriptVarRegistry variables, LevelExpressionRuntime? expressions = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(variables);
        var registry = new AiAlarmControlRegistry(expressions ?? new LevelExpressionRuntime(variables));
        registry.Collect(root, variables);
        return registry;
    }

    /// <summary>Advance all controls.</summary>
    public void Tick(int tick)
    {
        foreach (var entry in _controls.Values)
            Tick(entry, tick);
    }

    /// <summary>
    /// Makes the level walk, not the caller, the producer of alarm-control ticks.
    /// <paramref name="ticked"/> lets the caller mark an alarm as
    /// already driven this frame so an explicit pass cannot advance it twice.
    /// </summary>
    public void AttachTo(LevelUpdateWalker walker, Func<int> tick, Action<int>? ticked = null)
    {
        ArgumentNullException.ThrowIfNull(walker);
        ArgumentNullException.ThrowIfNull(tick);
        foreach (var entry in _controls.Values)
            LevelTaskClass.TryAs<Igi1AlarmControlTask>(entry.Task, walker, out _);
        _tick = tick;
        _ticked = ticked;
    }

    internal void RunFromWalk(Igi1AlarmControlTask control)
    {
        // Skips controls that are not registered, and also controls whose registered entry holds a
        // different task instance under the same id, such as one displaced by a later duplicate.
        if (_tick is null || !_controls.TryGetValue(control.Id, out var entry) ||
            !ReferenceEquals(entry.Task, control)) return;
        Tick(entry, _tick());
        _ticked?.Invoke(control.Id);
    }

    private void Tick(Entry entry, int tick)
    {
        bool exploded = entry.IsExploded();
        // An exploded control never evaluates its on expression, so onCondition is false.
        bool onCondition = !exploded && _expressions.EvaluateCondition(entry.OnExpression, true, entry.Task);
        // A blank trigger expression passes null rather than false, so the state sees "no trigger"
        // as distinct from a trigger that evaluated false.
        bool? triggerEvent = string.IsNullOrWhiteSpace(entry.TriggerExpression) ? null
            : _expressions.EvaluateCondition(entry.TriggerExpression, false, entry.Task);
        // The alarm expression is wrapped in a lambda, so it is evaluated only if
        // UpdateWithAlarmExpression invokes it.
        entry.State.UpdateWithAlarmExpression(tick, exploded, onCondition, triggerEvent,
            () => string.IsNullOrWhiteSpace(entry.AlarmExpression) ? null
                : _expressions.EvaluateCondition(entry.AlarmExpression, false, entry.Task));
    }

    /// <summary>
    /// Unknown ids report off instead of throwing.
    /// </summary>
    public bool IsOn(int id) => _controls.TryGetValue(id, out var entry) && entry.State.IsOn;
    public bool AnyOn
    {
        get { foreach (var e in _controls.Values) if (e.State.IsOn) return true; return false; }
    }

    public bool TryGet(int id, out AiAlarmControlState? state)
    {
        if (_controls.TryGetValue(id, out var entry))
        {
            state = entry.State;
            return true;
        }

        state = null;
        return false;
    }

    private void Collect(GameTask task, ScriptVarRegistry variables)
    {
        // Alarm controls with id -1 are not registered, but their children are still searched
        // below.
        if (task is Igi1AlarmControlTask control && task.Id != -1)
        {
            var state = new AiAlarmControlState();
            // Built once per control, so a control named Alarm1 reads "Alarm1.isExploded". Any
            // non-zero value counts as exploded, and a failed read counts as not exploded.
            string explodedSymbol = $"{control.Name}.isExploded";
            var entry = new Entry(
                control, state, control.TriggerExpression, control.AlarmExpression, control.OnExpression,
                () => variables.TryRead(explodedSymbol, out var value) && value.ToInt32() != 0);
            _controls[task.Id] = entry;
            control.Alarms = this;
            // The setters discard writes, so scripts can read these values but never change the
            // state through them.
            variables.BindBool(task, "isTrigger", () => state.IsTriggered, _ => { });
            variables.BindBool(task, "isAlarm", () => state.IsOn, _ => { });
            variables.BindInt(task, "nTriggerLastTick", () => state.LastTriggeredTick, _ => { }, 4);
        }

        foreach (var child in task.Children)
            Collect(child, variables);
    }

    private sealed record Entry(
        DeclaredTask Task,
        AiAlarmControlState State,
        string TriggerExpression,
        string AlarmExpression,
        string OnExpression,
        Func<bool> IsExploded);
}
