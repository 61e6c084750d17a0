namespace FentaTec.Game.Player;

/// <summary>
/// Base of a body's motion state machine: keeps the current and previous state
/// and the animations of the flinch and scripted-animation states.
/// </summary>
public abstract class HumanBodyMachine
{
    /// <summary>
    /// Indexed by the hit zone reported in the input; zones outside the list give no flinch clip.
    /// </summary>
    private readonly IReadOnlyList<HumanHitZone> _hitZones;
    private readonly int _flinchState;
    private readonly int _scriptedAnimationState;
    /// <summary>
    /// Zero means no request; -1 means a request to cancel; it is cleared to zero whenever the
    /// scripted state is entered.
    /// </summary>
    private int _scriptedAnimationRequest;
    // Forces the next state to be entered again even when it repeats the
    // current one.
    private bool _restart;

    /// <summary>
    /// -1 until a flinch with a zone arrives; the last zone is kept across ticks.
    /// </summary>
    private int _lastHitZone = -1;
    private int _flinchAnimation = -1;
    private int _scriptedAnimation = -1;

    protected HumanBodyMachine(
        HumanBodyStateTable table,
        int initialState,
        IReadOnlyList<HumanHitZone> hitZones,
        int flinchState,
        int scriptedAnimationState)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(hitZones);
        StateTable = table;
        InitialState = initialState;
        // State and previous state both start at the initial state, so the first tick that stays
        // there reports no change.
        State = initialState;
        PreviousState = initialState;
        _hitZones = hitZones;
        _flinchState = flinchState;
        _scriptedAnimationState = scriptedAnimationState;
    }

    public abstract bool IsFiring { get; }

    public abstract bool IsMoving { get; }

    public HumanBodyStateTable StateTable { get; private set; }
    public int InitialState { get; }
    public int State { get; private set; }

    /// <summary>
    /// True while the body looks along the view direction.
    /// </summary>
    public bool LooksAlongView { get; protected set; } = true;

    /// <summary>
    /// The crouch flag of the body.
    /// </summary>
    public bool CrouchByte { get; protected set; }

    /// <summary>
    /// The state the body was in before the last change.
    /// </summary>
    public int PreviousState { get; private set; }

    /// <summary>
    /// Which clip the body plays: the hit zone's clip while flinching, the
    /// requested clip in the scripted-animation state, otherwise the table's.
    /// </summary>
    public int CurrentAnimation
    {
        get
        {
            // Flinch and scripted states take their clips from the last entry rather than the
            // table, so swapping the table does not change them.
            if (State == _flinchState)
                return _flinchAnimation;
            if (State == _scriptedAnimationState)
                return _scriptedAnimation;

            return StateTable.AnimationOf(State);
        }
    }

    /// <summary>A scripted draw requested no animation, which cancels it.</summary>
    protected bool ScriptedAnimationCancelled => _scriptedAnimationRequest == -1;

    /// <summary>
    /// Reset goes through Advance, so it only re-enters the initial state when the body is not
    /// already in it.
    /// </summary>
    public void Reset() => Advance(InitialState);

    /// <summary>
    /// Runs one tick and returns the state the body is in afterwards.
    /// </summary>
    public int Tick(in HumanBodyInput input)
    {
        // Remember where the body was hit, for the flinch animation.
        if (input.Flinch && input.HitZone >= 0)
            _lastHitZone = input.HitZone;

        // The hit zone is recorded before choosing the state, so a flinch entered this tick
        // already uses this tick's zone.
        return Advance(NextState(in input));
    }

    /// <summary>
    /// The state an interrupt forces: airborne when off the ground, otherwise
    /// flinch or death, or null when nothing interrupts.
    /// </summary>
    protected static int? Interrupt(in HumanBodyInput input, int airborne, int flinch, int death) =>
        input.OnGround
            ? input.Flinch ? flinch : input.Dead ? death : null
            : airborne;

    /// <summary>
    /// Records the animation requested in the given frame slot, if that slot is set.
    /// </summary>
    protected void NoteScriptedAnimationRequest(in HumanBodyInput input, int slot)
    {
        // A zero slot leaves an earlier request in place until the scripted state consumes it.
        if (input.IsSet(slot))
            _scriptedAnimationRequest = (int)input.Frame[slot];
    }

    /// <summary>
    /// The next state from the current state and this tick's request.
    /// </summary>
    protected abstract int NextState(in HumanBodyInput input);

    /// <summary>Replaces the table the states read their clips from.</summary>
    protected void UseStateTable(HumanBodyStateTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        StateTable = table;
    }

    /// <summary>
    /// Returns the state and makes the next advance enter it again even when it
    /// is the current one.
    /// </summary>
    protected int Restart(int state)
    {
        // The flag lasts only for the next Advance, which clears it whether or not the state
        // changed.
        _restart = true;
        return state;
    }

    /// <summary>Moves to a state and returns the state the body is in.</summary>
    protected int Advance(int next)
    {
        // Repeating the current state does nothing unless Restart was called, which re-runs entry
        // and reports a change.
        ChangedThisTick = next != State || _restart;
        _restart = false;

        if (ChangedThisTick)
        {
            // PreviousState moves only on a change, so it names the state before the last change,
            // not the state of the last tick.
            PreviousState = State;
            State = next;
            Enter(next);
        }

        return State;
    }

    /// <summary>Runs whatever a newly selected state has been built with.</summary>
    protected virtual void OnEntered(int state) { }

    private void Enter(int state)
    {
        if (state == _flinchState)
        {
            // The clip is chosen once on entry; a hit zone outside the list gives -1, meaning no
            // clip.
            _flinchAnimation = _lastHitZone >= 0 && _lastHitZone < _hitZones.Count
                ? _hitZones[_lastHitZone].LimbAnimation
                : -1;
        }
        else if (state == _scriptedAnimationState)
        {
            // The request is consumed on entry so a later re-entry without a new request plays no
            // leftover clip; a cancel request enters as -1.
            _scriptedAnimation = _scriptedAnimationRequest;
            _scriptedAnimationRequest = 0;
        }

        OnEntered(state);
    }

    /// <summary>True when the last tick selected a different state.</summary>
    public bool ChangedThisTick { get; private set; }

    /// <summary>
    /// True when the last tick moved the body from an airborne state to its
    /// initial state.
    /// </summary>
    public bool LandedThisTick => ChangedThisTick && State == InitialState && IsAirborne(PreviousState);

    /// <summary>
    /// True when the last tick changed state and kept the stride.
    /// </summary>
    public bool KeptStrideThisTick => ChangedThisTick && KeepsStride(PreviousState, State);

    protected virtual bool KeepsStride(int left, int entered) => false;

    protected virtual bool IsAirborne(int state) => false;

    /// <summary>
    /// The death animation for the body's posture, if any.
    /// </summary>
    public virtual int? PostureDeathAnimation => null;

    /// <summary>
    /// True while the body is in its flinch state.
    /// </summary>
    public virtual bool IsFlinching => State == _flinchState;
}
