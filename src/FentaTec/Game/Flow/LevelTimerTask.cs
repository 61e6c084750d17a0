/*
 * A scripted level timer task that counts its runs in Tick. Each Run runs the task's children
 * first. When the level evaluates expressions, Run then compiles the On and Reset scripts on first
 * use and applies them. Last, it increments Tick while the run flag is set. The flag and Tick are
 * also exchanged as state and exported as the script variables isRun and nTick.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;
using FentaTec.Game.Saves;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Flow;

/// <summary>
/// Level timer.  After its children run, the On expression decides whether
/// the count runs and a non-zero Reset expression restarts it at zero; the
/// count then advances once per run while it is running.
/// </summary>
public sealed class LevelTimerTask : TickedTask, IExchangedState, ISavedState
{
    public const string TypeName = "LevelTimer";

    /// <summary>
    /// Starts at 1, so a timer with no Initial run input and an empty On expression counts from its
    /// first run.
    /// </summary>
    private byte _isRun = 1;
    /// <summary>
    /// Compiled on the first Run that evaluates expressions and reused after that, so later changes
    /// to OnScript or ResetScript are not recompiled.
    /// </summary>
    private LevelExpression? _on;
    private LevelExpression? _reset;

    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Position", ScriptParamType.Real64x3),
        new("Orientation", ScriptParamType.Real32x9),
        new("On", ScriptParamType.LevelExpression),
        new("Reset", ScriptParamType.LevelExpression),
        new("Initial run", ScriptParamType.Bool8),
    ];

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.Real32x9, "Orientation")]
    public Vector3f Orientation { get; set; }

    [ScriptParam(ScriptParamType.LevelExpression, "On")]
    public string OnScript { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.LevelExpression, "Reset")]
    public string ResetScript { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Bool8, "Initial run")]
    public bool InitialRun
    {
        get => _isRun != 0;
        set => _isRun = value ? (byte)1 : (byte)0;
    }

    public bool IsRun => _isRun != 0;
    public int Tick { get; private set; }

    public override void Run(LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);

        // Children run first, so On and Reset read any state the children changed in this same
        // run.
        level.RunChildren(this);
        // When expressions are not evaluated, the flag keeps its last value and the count still
        // advances if it was running.
        if (level.EvaluatesExpressions)
        {
            _on ??= level.Compile(OnScript, this);
            if (!_on.IsEmpty)
                _isRun = (byte)LevelExpression.Truncate(level.Evaluate(_on));

            _reset ??= level.Compile(ResetScript, this);
            // The increment below still follows a reset, so a reset run ends with Tick at 1 if
            // running and at 0 if stopped.
            if (!_reset.IsEmpty && level.Evaluate(_reset) is < 0 or > 0)
                Tick = 0;
        }

        if (_isRun != 0)
            Tick++;
    }

    public void Exchange(StateExchange exchange)
    {
        ArgumentNullException.ThrowIfNull(exchange);
        // The flag crosses the exchange as a bool, so any non-zero byte comes back as 1.
        _isRun = exchange.Bool(_isRun != 0) ? (byte)1 : (byte)0;
        Tick = exchange.Int(Tick);
    }

    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        // A script write to isRun is cast to byte, and a write to nTick replaces the count
        // directly.
        variables.BindInt(this, "isRun", () => _isRun, value => _isRun = (byte)value, 1);
        variables.BindInt(this, "nTick", () => Tick, value => Tick = value, 4);
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters
        => GeneratedScriptParameters;

    protected override void BindScriptParameters(
        ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
        OnScript = reader.ReadString();
        ResetScript = reader.ReadString();
        // This sets the flag directly, so a loaded timer starts running or stopped as scripted
        // until a non-empty On overrides it.
        InitialRun = reader.ReadBool8();
    }

    public override bool TryGetScriptValue(
        string name,
        out object? value)
    {
        switch (name)
        {
            case "Position":
                value = Position;
                return true;
            case "Orientation":
                value = Orientation;
                return true;
            case "On":
                value = OnScript;
                return true;
            case "Reset":
                value = ResetScript;
                return true;
            case "Initial run":
                value = InitialRun;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// A value of the wrong type leaves the property unchanged and returns false. A new On or Reset
    /// text does not replace an expression that is already compiled.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Position":
                if (value is not Vector3d position) return false;
                Position = position;
                return true;
            case "Orientation":
                if (value is not Vector3f orientation) return false;
                Orientation = orientation;
                return true;
            case "On":
                if (value is not string on) return false;
                OnScript = on;
                return true;
            case "Reset":
                if (value is not string reset) return false;
                ResetScript = reset;
                return true;
            case "Initial run":
                if (value is not bool initial) return false;
                InitialRun = initial;
                return true;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
