namespace GarnoVik.Engine.Tasks;

/// <summary>
/// The per-task flag-driven state machine. It owns CurrentState / PreviousState, an optional current-state function the
/// task's update invokes, and an optional table of trigger-driven transitions — each a short sequence of typed
/// <see cref="TaskStateStep"/>s sampled against the owner's flag word, firing when the whole sequence matches in order
/// within each step's tolerance.
/// </summary>
public sealed class TaskStateMachine
{
    /// <summary>Sentinel for <see cref="PreviousState"/> before the first transition.</summary>
    public const int NoState = -1;

    private readonly TaskStateFunction[] _states;
    private readonly TaskStateFunction?[] _exits;
    private readonly TaskStateTrigger[] _triggers;
    private readonly int[] _triggerStep;
    private readonly byte[] _triggerTolerance;
    private readonly TaskStateFunction? _prologue;

    /// <summary>
    /// Creates a machine over its prologue, its state table, its initial state, and optionally the trigger table sampled
    /// against the flag word on every tick and the per-state exit functions. The initial state's function becomes current
    /// without being invoked.
    /// </summary>
    public TaskStateMachine(
        TaskStateFunction? prologue,
        IReadOnlyList<TaskStateFunction> states,
        int initialState,
        IReadOnlyList<TaskStateTrigger>? triggers = null,
        IReadOnlyList<TaskStateFunction?>? exits = null)
    {
        ArgumentNullException.ThrowIfNull(states);
        if (states.Count == 0)
        {
            throw new ArgumentException("A state machine needs at least one state.", nameof(states));
        }

        ArgumentOutOfRangeException.ThrowIfNegative(initialState);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(initialState, states.Count);
        if (exits is not null && exits.Count != states.Count)
        {
            throw new ArgumentException($"{exits.Count} exit functions for {states.Count} states.", nameof(exits));
        }

        _prologue = prologue;
        _states = states.ToArray();
        // With no exit table each state gets a null exit, so Enter skips the exit call.
        _exits = exits is null ? new TaskStateFunction?[states.Count] : exits.ToArray();
        _triggers = triggers is null ? [] : triggers.ToArray();
        // Each trigger starts at step 0 with a tolerance of 0; a miss at step 0 never uses the
        // tolerance.
        _triggerStep = new int[_triggers.Length];
        _triggerTolerance = new byte[_triggers.Length];
        CurrentState = initialState;
        // The initial state is made current here without being invoked; its function first runs on
        // the first Tick.
        Current = _states[initialState];
        PreviousState = NoState;
        FiredTrigger = NoState;
    }

    /// <summary>The number of states in the table.</summary>
    public int StateCount => _states.Length;

    /// <summary>The index of the state whose function is running.</summary>
    public int CurrentState { get; private set; }

    /// <summary>The state left by the most recent transition, or <see cref="NoState"/>.</summary>
    public int PreviousState { get; private set; }

    /// <summary>
    /// The function the current state runs on each update. Settable so a concrete task can swap the behaviour of
    /// its current state (or null it) without going through a state-table index.
    /// </summary>
    public TaskStateFunction? Current { get; set; }

    /// <summary>
    /// The 32-bit flag word the trigger sequences sample each tick. Settable so an owner task can set bits and so the
    /// machine is testable in isolation.
    /// </summary>
    public uint Flags { get; set; }

    /// <summary>
    /// The trigger index that fired on the most recent <see cref="Tick"/>, or
    /// <see cref="NoState"/> when no trigger's sequence completed that tick.
    /// </summary>
    public int FiredTrigger { get; private set; }

    /// <summary>Switches to a state: remembers the current one as previous and makes the new state's function current.</summary>
    /// <param name="state">The state index to switch to.</param>
    public void TransitionTo(int state)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(state);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(state, _states.Length);
        PreviousState = CurrentState;
        CurrentState = state;
        Current = _states[state];
    }

    /// <summary>
    /// Switches state by calling the outgoing state's exit function, transitioning, then calling the incoming
    /// state's function.
    /// </summary>
    /// <param name="state">The state to transition to; its function is invoked on entry.</param>
    /// <param name="owner">The owner passed to the exit and entry functions.</param>
    public void Enter(int state, object owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // The exit runs for the state being left, before TransitionTo overwrites CurrentState.
        _exits[CurrentState]?.Invoke(this, owner);
        TransitionTo(state);
        // Current is read after the transition, so the new state's function runs on entry.
        Current?.Invoke(this, owner);
    }

    /// <summary>
    /// Reads one state's function from the state table by index.
    /// </summary>
    /// <param name="state">The state index to read.</param>
    /// <returns>The state's function.</returns>
    public TaskStateFunction StateFunction(int state)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(state);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(state, _states.Length);
        return _states[state];
    }

    /// <summary>
    /// One update: run the prologue, clear the fired-trigger marker, advance every trigger sequence against the flag word
    /// sampled at entry, then invoke the current state's function with the owner.
    /// </summary>
    public void Tick(object owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // The flags are read before the prologue runs, so bits the prologue changes are only seen
        // by the triggers on the next tick.
        uint flags = Flags;
        _prologue?.Invoke(this, owner);
        // This is cleared after the prologue, so the prologue still sees the previous tick's fired
        // trigger.
        FiredTrigger = NoState;
        for (int index = 0; index < _triggers.Length; index++)
        {
            // Every trigger advances each tick; when several complete on the same tick, the
            // highest index is the one left in FiredTrigger.
            AdvanceTrigger(index, flags);
        }

        Current?.Invoke(this, owner);
    }

    // A matching step advances the step pointer once per tick; a completed sequence fires and resets. A miss past the
    // first step spends one tick of the tolerance budget and resets the sequence when it runs out.
    private void AdvanceTrigger(int index, uint flags)
    {
        TaskStateTrigger trigger = _triggers[index];
        int step = _triggerStep[index];

        if (trigger.Matches(step, flags))
        {
            int next = step + 1;
            _triggerStep[index] = next;
            if (next == trigger.Length)
            {
                FiredTrigger = index;
                ResetTrigger(index);
            }
            else
            {
                // The budget comes from the step now awaited. For example, a tolerance of 3 lets
                // the sequence survive two misses and resets it on the third.
                _triggerTolerance[index] = trigger.ToleranceOf(next);
            }
        }
        else if (step != 0)
        {
            // A step tolerance of 0 makes the byte wrap to 255 here, so that step survives 255
            // misses before the reset.
            if (--_triggerTolerance[index] == 0)
            {
                ResetTrigger(index);
            }
        }
    }

    private void ResetTrigger(int index)
    {
        _triggerStep[index] = 0;
        _triggerTolerance[index] = 0;
    }
}

/// <summary>
/// One step of a state-machine trigger sequence: the step matches when every flag bit of its <see cref="Mask"/> is — or,
/// when <see cref="RequireSet"/> is false, is not — set in the sampled flag word; a miss is survived for up to
/// <see cref="Tolerance"/> ticks before the sequence resets.
/// </summary>
/// <param name="RequireSet">Whether every masked bit must be set (true) or must all be clear (false).</param>
/// <param name="Tolerance">The tick budget the step may be missed for.</param>
/// <param name="Mask">The flag bits the step constrains.</param>
public readonly record struct TaskStateStep(bool RequireSet, byte Tolerance, uint Mask);

/// <summary>
/// A trigger sequence of the state machine: a short ordered walk of <see cref="TaskStateStep"/>s sampled
/// against the owner's flag word, consuming a step on each matching sample, and firing when the last step matches.
/// </summary>
public sealed class TaskStateTrigger
{
    private readonly TaskStateStep[] _steps;

    /// <summary>Creates the sequence; an empty sequence could never match and is rejected.</summary>
    /// <param name="steps">The ordered steps — at least one.</param>
    public TaskStateTrigger(IReadOnlyList<TaskStateStep> steps)
    {
        ArgumentNullException.ThrowIfNull(steps);
        if (steps.Count == 0)
        {
            throw new ArgumentException("A trigger needs at least one step.", nameof(steps));
        }

        _steps = steps.ToArray();
    }

    /// <summary>The ordered steps.</summary>
    public IReadOnlyList<TaskStateStep> Steps => _steps;

    /// <summary>The number of steps.</summary>
    public int Length => _steps.Length;

    /// <summary>
    /// Samples one step against a flag word: with <see cref="TaskStateStep.RequireSet"/> every masked bit must be set
    /// (<c>(flags &amp; mask) == mask</c>); without it no masked bit may be set (<c>(flags &amp; mask) == 0</c>). Unmasked bits
    /// never affect the result.
    /// </summary>
    /// <param name="index">The step's position within the sequence.</param>
    /// <param name="flags">The owner's flag word for this tick.</param>
    /// <returns>True when the sampled bits satisfy the step.</returns>
    public bool Matches(int index, uint flags)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, _steps.Length);
        TaskStateStep step = _steps[index];
        // An empty mask matches every flag word whichever way RequireSet is set.
        return step.RequireSet ? (flags & step.Mask) == step.Mask : (flags & step.Mask) == 0;
    }

    /// <summary>
    /// The tolerance of one step — how many ticks it may be missed before the sequence resets.
    /// </summary>
    /// <param name="index">The step's position within the sequence.</param>
    /// <returns>The tolerance, in ticks.</returns>
    public byte ToleranceOf(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, _steps.Length);
        return _steps[index].Tolerance;
    }
}
