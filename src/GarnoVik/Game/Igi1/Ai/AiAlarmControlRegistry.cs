/*
 * Finds every AlarmControl task in a level design tree, gives each one its own
 * AiAlarmControlState, and publishes that state to scripts as read-only variables on the task.
 * Each evaluation reads the control's exploded flag, then its on, trigger and alarm expressions
 * through one shared expression runtime, and passes the results to the state. Evaluation runs
 * either from Tick over all controls or, after AttachTo, from the level walker as it reaches each
 * control. The private constructor means Build is the only way to create the registry.
 */
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Level;
using GarnoVik.Game.World;
using GarnoVik.Scripting.Expressions;
using GarnoVik.Scripting.Runtime;

namespace GarnoVik.Game.Igi1.Ai;

/// <summary>
/// Runtime shell for the IGI-1 <c>AlarmControl</c> task class, reading its trigger, alarm and on expressions.
/// Each control publishes the isTrigger/isAlarm/nTriggerLastTick symbols.
/// </summary>
public sealed class AiAlarmControlRegistry
{
    private readonly LevelExpressionRuntime _expressions;
    private readonly Dictionary<int, Entry> _controls = new();

    private AiAlarmControlRegistry(LevelExpressionRuntime expressions) => _expressions = expressions;

    public int Count => _controls.Count;

    /// <summary>Builds the registry from a level design tree, wiring exposed task variables.</summary>
    public static AiAlarmControlRegistry Build(GameTask root, ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(variables);

        var registry = new AiAlarmControlRegistry(new LevelExpressionRuntime(variables, null));
        // Collection runs before the registry is returned, so the controls and their variables
        // exist as soon as Build finishes.
        registry.Collect(root, variables);
        return registry;
    }

    /// <summary>Evaluates all registered controls at the given game tick.</summary>
    public void Tick(int tick)
    {
        foreach (var entry in _controls.Values)
        {
            Tick(entry, tick);
        }
    }

    /// <summary>
    /// Binds every control to <paramref name="walker"/> in tree order, replacing its initial update.
    /// </summary>
    public void AttachTo(LevelUpdateWalker walker, Func<int> tick, Action<int>? ticked = null)
    {
        ArgumentNullException.ThrowIfNull(walker);
        ArgumentNullException.ThrowIfNull(tick);
        foreach (var entry in _controls.Values)
        {
            // The bound action replaces the task's own update. Children run first, then the
            // control is evaluated at the tick the delegate returns, and last the optional
            // callback receives the task id.
            walker.Bind(entry.Task, task =>
            {
                walker.RunChildren(task);
                Tick(entry, tick());
                ticked?.Invoke(task.Id);
            });
        }
    }

    private void Tick(Entry entry, int tick)
    {
        // Because of the short-circuit, an exploded control never evaluates its on expression, and
        // the state then switches it off.
        var disabled = entry.IsExploded();
        var enabled = !disabled && _expressions.EvaluateCondition(
            entry.OnExpression, true, entry.Task);
        // An empty trigger expression yields null, which leaves the previous trigger flag
        // unchanged. The alarm expression is wrapped in a delegate so the state evaluates it only
        // when the control is live and enabled.
        var triggerCondition = string.IsNullOrWhiteSpace(entry.TriggerExpression)
            ? new bool?() : _expressions.EvaluateCondition(entry.TriggerExpression, false, entry.Task);
        entry.State.UpdateWithAlarmExpression(tick, disabled, enabled, triggerCondition,
            () => string.IsNullOrWhiteSpace(entry.AlarmExpression)
                ? null : _expressions.EvaluateCondition(entry.AlarmExpression, false, entry.Task));
    }

    public bool IsOn(int id) => _controls.TryGetValue(id, out var e) && e.State.IsOn;

    public bool AnyOn
    {
        get
        {
            foreach (var entry in _controls.Values)
            {
                if (entry.State.IsOn)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public bool TryGet(int id, out AiAlarmControlState state)
    {
        if (_controls.TryGetValue(id, out var entry))
        {
            state = entry.State;
            return true;
        }

        // State is null whenever the id is not registered, so callers must check the return value.
        state = null!;
        return false;
    }

    private void Collect(GameTask task, ScriptVarRegistry variables)
    {
        // Tasks with id -1 are never registered. A later task with an id already seen replaces the
        // earlier entry.
        if (task is DeclaredTask declared && task.Id != -1 && task.Type.Name == "AlarmControl")
        {
            var state = new AiAlarmControlState();
            var explodedSymbol = declared.Name + ".isExploded";
            var entry = new Entry(declared,
                state,
                ReadString(declared, "Trigger Expression"),
                ReadString(declared, "Alarm Expression"),
                ReadString(declared, "On Expression"),
                () =>
                {
                    // The exploded variable is read by name on each evaluation. A missing variable
                    // or a value of zero counts as not exploded.
                    var value = default(QvmValue);
                    return variables.TryRead(explodedSymbol, out value) && value.ToInt32() != 0;
                });
            _controls[task.Id] = entry;

            // The setters do nothing, so scripts can read these values but anything they write is
            // discarded.
            variables.BindBool(task, "isTrigger", () => state.IsTriggered, static _ => { });
            variables.BindBool(task, "isAlarm", () => state.IsOn, static _ => { });
            variables.BindInt(task, "nTriggerLastTick", () => state.LastTriggeredTick, static _ => { }, 4);
        }

        foreach (var child in task.Children)
        {
            Collect(child, variables);
        }
    }

    /// <summary>
    /// A missing property or a non-string value becomes an empty string.
    /// </summary>
    private static string ReadString(DeclaredTask task, string name)
        => task.TryGetValue(name, out object? value) && value is string text ? text : string.Empty;

    private sealed record Entry(
        DeclaredTask Task,
        AiAlarmControlState State,
        string TriggerExpression,
        string AlarmExpression,
        string OnExpression,
        Func<bool> IsExploded);
}
