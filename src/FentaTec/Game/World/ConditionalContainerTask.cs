using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;
using FentaTec.Game.Saves;

namespace FentaTec.Game.World;

/// <summary>
/// The <c>cConditionalContainerTask</c> level-tree node: a container whose child subtree is in the
/// world only while a level condition holds.
/// </summary>
public class ConditionalContainerTask : TickedTask, IExchangedState, ISavedState
{
    /// <summary>The type name the level loader dispatches on (<c>ConditionalContainer</c>).</summary>
    public const string TypeName = "ConditionalContainer";

    /// <summary>The have-run latch; unset until it is resolved, run or restored.</summary>
    private byte? _isRun;

    void IExchangedState.Exchange(StateExchange exchange)
    {
        _isRun = (byte?)exchange.Int(_isRun);
        IsActive = exchange.Bool(IsActive);
    }

    /// <summary>
    /// Resolves this container's condition: whether it holds, or <see langword="null"/> where there is
    /// nothing to decide.
    /// </summary>
    internal Func<ConditionalContainerTask, bool?>? ConditionResolver { get; set; }

    /// <summary>
    /// Whether the have-run latch is set. An unset latch is resolved once through
    /// <see cref="ConditionResolver"/>, and reads set when there is no resolver.
    /// </summary>
    public bool IsRun
    {
        get
        {
            if (_isRun is byte stored)
            {
                return stored != 0;
            }

            if (ConditionResolver is null)
            {
                return true;
            }

            // A condition that reads this container's own latch while it is being resolved sees
            // closed instead of recursing without end.
            if (_resolving)
            {
                // A read made while the latch is being resolved reads closed.
                return false;
            }

            _resolving = true;
            try
            {
                // A null result latches closed, so a container with nothing to decide starts
                // asleep once a resolver is set.
                _isRun = ConditionResolver(this) ?? false ? (byte)1 : (byte)0;
            }
            finally
            {
                _resolving = false;
            }

            // The latch is stored even when the resolver says false, so the resolver runs at most
            // once per unset latch.
            return _isRun is not 0;
        }
    }

    private bool _resolving;

    /// <summary>Whether the gate settles this container's latch outside the tick.</summary>
    public virtual bool SettlesOutsideTheTick => true;

    /// <summary>The stored latch, zero when unset.</summary>
    protected byte RunByte => _isRun ?? 0;

    /// <summary>Replaces the latch with a fixed value.</summary>
    protected void SetRunByte(byte value) => _isRun = value;

    /// <summary>
    /// Re-reads the condition through the level's rules, moves the children into or out of the world
    /// and runs <see cref="RunAtStart"/> or <see cref="RunAtStop"/> when the latch changes.
    /// </summary>
    public override void Run(LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        if (level is not IConditionalContainerRules rules)
        {
            level.RunChildren(this);
            return;
        }

        // An unset latch counts as closed here, so the first tick whose condition holds runs the
        // start script.
        bool wasRun = _isRun.GetValueOrDefault() != 0;
        // A null condition leaves the latch as it was instead of closing it.
        if (rules.Condition(this) is bool condition)
        {
            _isRun = condition ? (byte)1 : (byte)0;
        }

        bool isRun = _isRun.GetValueOrDefault() != 0;
        // The latch is fixed to zero once ticked, so IsRun never consults the resolver for it
        // afterwards.
        _isRun ??= 0;

        // Under RunsChildrenTheTickItStops, the children run one last tick on the tick the latch
        // closes.
        if (isRun || wasRun && rules.RunsChildrenTheTickItStops)
        {
            if (!IsActive)
            {
                rules.PutChildrenInWorld(this);
                IsActive = true;
            }

            level.RunChildren(this);
        }
        else if (IsActive)
        {
            rules.TakeChildrenOutOfWorld(this);
            IsActive = false;
        }

        // The start script runs after the children tick; returning here keeps the stop script from
        // running on the same tick.
        if (isRun && !wasRun)
        {
            rules.RunScript(this, RunAtStart);
            return;
        }

        if (!isRun && wasRun)
        {
            rules.RunScript(this, RunAtStop);
        }
    }

    /// <summary>Sets the latch to <paramref name="run"/>.</summary>
    internal void Latch(bool run) => _isRun = run ? (byte)1 : (byte)0;

    /// <summary>
    /// Re-evaluates the latch through <see cref="ConditionResolver"/>, keeping its value where the
    /// resolver has nothing to decide.
    /// </summary>
    /// <param name="started">Whether the latch went from closed to set.</param>
    /// <returns>Whether the latch changed.</returns>
    public bool Refresh(out bool started)
    {
        bool wasRun = _isRun.GetValueOrDefault() != 0;
        // With no resolver the latch always reads set; a null answer keeps the previous value, an
        // unset latch counting as closed.
        bool isRun = ConditionResolver is null || (ConditionResolver(this) ?? wasRun);
        _isRun = isRun ? (byte)1 : (byte)0;
        started = !wasRun && isRun;
        return wasRun != isRun;
    }

    /// <summary>Exports the latch as the script variable <c>isRun</c>.</summary>
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        // Script writes store the raw value cast to a byte, so any nonzero byte reads as set.
        variables.BindInt(this, "isRun", ReadRunByte, value => _isRun = (byte)value, 1);
    }

    private int ReadRunByte()
    {
        bool isRun = IsRun;
        // Reading IsRun first resolves an unset latch, so the export reports the resolved byte
        // rather than zero.
        return _isRun is byte stored ? stored : isRun ? 1 : 0;
    }

    /// <summary>The level condition that opens this container.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Condition")]
    public string Condition { get; set; } = string.Empty;

    /// <summary>The script run once when the flag goes false → true.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Run at start")]
    public string RunAtStart { get; set; } = string.Empty;

    /// <summary>The script run once when the flag goes true → false.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Run at stop")]
    public string RunAtStop { get; set; } = string.Empty;

    /// <summary>The three string parameters.</summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    private static readonly TaskParameter[] GeneratedScriptParameters = [new("Condition", ScriptParamType.LevelExpression), new("Run at start", ScriptParamType.LevelExpression), new("Run at stop", ScriptParamType.LevelExpression)];

    /// <summary>Reads the condition and the two scripts, in that order.</summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // The argument order is fixed: condition, start script, stop script.
        Condition = reader.ReadString();
        RunAtStart = reader.ReadString();
        RunAtStop = reader.ReadString();
    }

    /// <summary>The three string parameters by name; any other name is the base's.</summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Condition":
                value = Condition;
                return true;
            case "Run at start":
                value = RunAtStart;
                return true;
            case "Run at stop":
                value = RunAtStop;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// Sets one of the three string parameters when <paramref name="value"/> is a string; any other
    /// name is the base's.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Condition" when value is string condition:
                Condition = condition;
                return true;
            case "Run at start" when value is string runAtStart:
                RunAtStart = runAtStart;
                return true;
            case "Run at stop" when value is string runAtStop:
                RunAtStop = runAtStop;
                return true;
            // A known name with a non-string value is refused here rather than passed to the base.
            case "Condition" or "Run at start" or "Run at stop":
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>Whether this container's subtree is in the world.</summary>
    public bool IsActive { get; set; } = true;
}
