namespace FentaTec.Engine.Tasks;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One state's per-frame body. The first argument is the machine, so the body
/// polices and redirects its own transitions; the second is the task that owns
/// it, which the body casts.
/// </summary>
public delegate void TaskStateFunction(TaskStateMachine machine, object owner);

/// <summary>
/// The state machine a task runs its implementation under: one flags word, a
/// current state and the immediately previous one, per-state exit functions and
/// the trigger sequences the flags advance.
/// </summary>
public sealed class TaskStateMachine {
    /// <summary>
    /// Marks the absence of a previous state; PreviousState holds it until the first transition.
    /// </summary>
    public const int NoState = -1;

    readonly TaskStateFunction[] _states;
    readonly TaskStateFunction[] _exits;
    readonly TaskStateTrigger[] _triggers;
    /// <summary>
    /// Per-trigger index of the next step to match; 0 means the trigger has not begun.
    /// </summary>
    readonly int[] _triggerStep;
    /// <summary>
    /// Frames a begun trigger may still miss before it resets; meaningful only while its step is
    /// above 0.
    /// </summary>
    readonly byte[] _triggerTolerance;
    readonly TaskStateFunction _prologue;

    public TaskStateMachine(
        TaskStateFunction prologue,
        IReadOnlyList<TaskStateFunction> states,
        int initialState,
        IReadOnlyList<TaskStateTrigger>? triggers = null,
        IReadOnlyList<TaskStateFunction>? exits = null) {
        ArgumentNullException.ThrowIfNull(states);
        if (states.Count == 0) {
            throw new ArgumentException("A state machine needs at least one state.", nameof(states));
        }
        ArgumentOutOfRangeException.ThrowIfNegative(initialState);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(initialState, states.Count);
        if (exits is not null && exits.Count != states.Count) {
            throw new ArgumentException($"{exits.Count} exit functions for {states.Count} states.", nameof(exits));
        }

        _prologue = prologue;
        _states = states.ToArray();
        // Without exits the table is all null, so Enter's exit call is skipped for every state.
        _exits = exits is null ? new TaskStateFunction[states.Count] : exits.ToArray();
        _triggers = triggers is null ? [] : triggers.ToArray();
        // Each trigger's progress is kept beside it here, so the same trigger object can be shared
        // without sharing progress.
        _triggerStep = new int[_triggers.Length];
        _triggerTolerance = new byte[_triggers.Length];
        // Current starts as the initial state's body, and no exit runs for it until the first
        // Enter.
        CurrentState = initialState;
        Current = _states[initialState];
        PreviousState = NoState;
        FiredTrigger = -1;
    }

    /// <summary>How many states the table carries.</summary>
    public int StateCount => _states.Length;

    /// <summary>The machine's status word. The body sets and clears bits; the triggers read them.</summary>
    public uint Flags { get; set; }

    /// <summary>
    /// The state the machine was in before the current one, or <see cref="NoState"/>
    /// before the first transition.
    /// </summary>
    public int PreviousState { get; private set; }

    /// <summary>Sets <see cref="PreviousState"/> directly.</summary>
    public void RestorePreviousState(int state) {
        // No range check, so any value, NoState included, can be stored.
        PreviousState = state;
    }

    public int CurrentState { get; private set; }

    /// <summary>The state body that runs each frame.</summary>
    public TaskStateFunction Current { get; set; }

    /// <summary>The trigger that fired on the last frame, or -1.</summary>
    public int FiredTrigger { get; private set; }

    /// <summary>
    /// Sets the current state and the body that realises it.
    /// </summary>
    public void TransitionTo(int state) {
        ArgumentOutOfRangeException.ThrowIfNegative(state);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(state, _states.Length);
        // PreviousState holds only one step back; a second transition overwrites it.
        PreviousState = CurrentState;
        CurrentState = state;
        Current = _states[state];
    }

    /// <summary>
    /// Runs the leaving state's exit, transitions, then runs the entered state's
    /// body once so the switch takes effect this frame.
    /// </summary>
    public void Enter(int state, object owner) {
        ArgumentNullException.ThrowIfNull(owner);
        // The exit is looked up by the state being left, so it runs before CurrentState changes.
        _exits[CurrentState]?.Invoke(this, owner);
        TransitionTo(state);
        // The body runs now and again on the next Tick, so it must tolerate two runs for one
        // state.
        Current?.Invoke(this, owner);
    }

    /// <summary>
    /// The body of a state.
    /// </summary>
    public TaskStateFunction StateFunction(int state) {
        ArgumentOutOfRangeException.ThrowIfNegative(state);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(state, _states.Length);
        return _states[state];
    }

    /// <summary>
    /// Runs one task's frame: the prologue, then every trigger's sequence
    /// matcher against Flags, then the current state body.
    /// </summary>
    public void Tick(object owner) {
        ArgumentNullException.ThrowIfNull(owner);
        // Flags is read before the prologue, so the triggers see this frame's incoming word and
        // not what the prologue writes.
        var flags = Flags;
        _prologue?.Invoke(this, owner);

        // FiredTrigger reports only this frame. If two triggers complete together, the higher
        // index wins.
        FiredTrigger = -1;
        for (var i = 0; i < _triggers.Length; i++) {
            AdvanceTrigger(i, flags);
        }

        // The body runs after the triggers so it can read FiredTrigger and react in the same
        // frame.
        Current?.Invoke(this, owner);
    }

    void AdvanceTrigger(int index, uint flags) {
        var trigger = _triggers[index];
        var step = _triggerStep[index];

        if (!trigger.Matches(step, flags)) {
            // A trigger that had begun gives way once its tolerance runs out;
            // one that never began has simply not fired.
            if (step != 0 && --_triggerTolerance[index] == 0) {
                ResetTrigger(index);
            }
            return;
        }

        var next = step + 1;
        // A trigger moves at most one step per frame, even when the flags already satisfy the
        // steps that follow.
        _triggerStep[index] = next;

        // Example: for a 3-step trigger, the matches on frames 1, 2 and 3 fire it on frame 3 and
        // set it back to step 0.
        if (next == trigger.Length) {
            FiredTrigger = index;
            ResetTrigger(index);
        } else {
            // The tolerance comes from the step now awaited, not the one just matched.
            _triggerTolerance[index] = trigger.ToleranceOf(next);
        }
    }

    void ResetTrigger(int index) {
        _triggerStep[index] = 0;
        _triggerTolerance[index] = 0;
    }
}

/// <summary>
/// One position in an ordered flag sequence.
///
/// RequireSet=false reads as "every bit of Mask is clear".
/// </summary>
public readonly record struct TaskStateStep(bool RequireSet, byte Tolerance, uint Mask);

/// <summary>
/// An ordered sequence of flag steps, each carrying the tolerance the next
/// step is given to catch up.
/// </summary>
public sealed class TaskStateTrigger {
    readonly TaskStateStep[] _steps;

    public TaskStateTrigger(IReadOnlyList<TaskStateStep> steps) {
        ArgumentNullException.ThrowIfNull(steps);
        if (steps.Count == 0) {
            throw new ArgumentException("A trigger needs at least one step.", nameof(steps));
        }
        _steps = steps.ToArray();
    }

    public IReadOnlyList<TaskStateStep> Steps => _steps;
    public int Length => _steps.Length;

    /// <summary>Whether this step's flags are present.</summary>
    public bool Matches(int index, uint flags) {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, _steps.Length);
        var step = _steps[index];
        // A RequireSet step with Mask 0 always matches, and so does a clear-step with Mask 0.
        return step.RequireSet
            ? (flags & step.Mask) == step.Mask
            : (flags & step.Mask) == 0u;
    }

    /// <summary>What a partially matched step is given to catch up.</summary>
    public byte ToleranceOf(int index) {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, _steps.Length);
        return _steps[index].Tolerance;
    }
}
