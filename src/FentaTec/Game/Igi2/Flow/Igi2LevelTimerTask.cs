/*
 * Counts steps while a running flag is set. An On expression can switch the flag on or off, and a
 * Reset expression zeroes the count. Each Run first runs child tasks, then updates the flag, then
 * applies the reset, then increments, so a step that resets while running ends with the count at
 * 1. Both expressions compile on the first Run and are cached. The Initial run parameter, IsRun
 * and the exported isRun variable all share one flag byte, and saved state holds only that flag
 * and the count.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Saves;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Flow;

/// <summary>
/// Port of the IGI 2 native <c>LevelTimer</c> task.
/// Each step: run children, evaluate <see cref="OnScript"/> to update
/// <see cref="IsRun"/>, evaluate <see cref="ResetScript"/> and zero
/// <see cref="Tick"/> when the reset expression is true, then increment
/// the tick counter while running.
/// </summary>
public sealed class Igi2LevelTimerTask : Igi2Task, IIgi2Serialized
{
    /// <summary>Substrate task name, exactly as authored in the world file.</summary>
    public const string TypeName = "LevelTimer";

    /// <summary>
    /// Parameter order matches the positional reads in BindScriptParameters.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    {
        new TaskParameter("Position", ScriptParamType.Real64x3),
        new TaskParameter("Orientation", ScriptParamType.Real32x3),
        new TaskParameter("On", ScriptParamType.LevelExpression),
        new TaskParameter("Reset", ScriptParamType.LevelExpression),
        new TaskParameter("Initial run", ScriptParamType.Bool8),
    };

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "Orientation")]
    public Vector3f Orientation { get; set; }

    [ScriptParam(ScriptParamType.LevelExpression, "On")]
    public string OnScript { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.LevelExpression, "Reset")]
    public string ResetScript { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Bool8, "Initial run")]
    public bool InitialRun
    {
        // InitialRun is not a separate setting: it reads and writes the live running flag, so
        // getting it after Run reports the current state.
        get => _isRun != 0;
        set => _isRun = (byte)(value ? 1 : 0);
    }

    /// <summary>
    /// Starts at 1, so the timer counts from its first Run unless Initial run is bound or set to
    /// false.
    /// </summary>
    private byte _isRun = 1;
    private int _tick;
    private LevelExpression? _on;
    private LevelExpression? _reset;

    /// <summary>True while the timer is counting. Stored as an 8-bit byte.</summary>
    public bool IsRun => _isRun != 0;

    /// <summary>Tick counter. Reset to 0 each time the reset expression evaluates non-zero.</summary>
    public int Tick => _tick;

    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);

        // Children run before this timer updates, so they see the flag and count from the previous
        // step.
        level.RunChildren(this);
        _on ??= Igi2LevelExpressions.Create(OnScript, Name, level.Natives);
        // When On is empty the flag keeps its previous value; otherwise the truncated result is
        // stored as a byte, and any non-zero value means running.
        if (!_on.IsEmpty)
        {
            _isRun = (byte)LevelExpression.Truncate(level.Evaluate(_on));
        }

        _reset ??= Igi2LevelExpressions.Create(ResetScript, Name, level.Natives);
        // Reset fires on any non-zero result and only zeroes the count; it does not change the
        // running flag.
        if (!_reset.IsEmpty && level.Evaluate(_reset) != 0.0d)
        {
            _tick = 0;
        }

        // Example: with the count at 7, reset true and the timer running, the count becomes 0 and
        // then 1; with reset true but the timer stopped, it stays at 0.
        if (_isRun != 0)
        {
            _tick++;
        }
    }

    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        // Both variables alias the live fields, and isRun writes are cast to byte before storing.
        variables.BindInt(this, "isRun", () => _isRun, value => _isRun = (byte)value, 1);
        variables.BindInt(this, "nTick", () => _tick, value => _tick = value, 4);
    }

    public void WriteState(Igi2StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // Writes isRun then tick. The expressions (On/Reset) are not saved.
        writer.Bool(_isRun != 0);
        writer.Int(_tick);
    }

    public void ReadState(Igi2StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Reads in the same order WriteState writes, flag then count, so the two methods must
        // change together.
        _isRun = (byte)(reader.Bool() ? 1 : 0);
        _tick = reader.Int();
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
        OnScript = reader.ReadString();
        ResetScript = reader.ReadString();
        InitialRun = reader.ReadBool8();
    }

    public override bool TryGetScriptValue(string name, out object value)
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
                // Returns the current running flag rather than the bound starting value.
                value = InitialRun;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object value)
    {
        // Each case needs the exact runtime type; otherwise it returns false without changing
        // anything, and unknown names go to the base task.
        switch (name)
        {
            case "Position":
                if (value is Vector3d position)
                {
                    Position = position;
                    return true;
                }
                return false;
            case "Orientation":
                if (value is Vector3f orientation)
                {
                    Orientation = orientation;
                    return true;
                }
                return false;
            case "On":
                if (value is string on)
                {
                    // Changing On or Reset after the first Run does not affect evaluation, since
                    // the cached _on and _reset are kept.
                    OnScript = on;
                    return true;
                }
                return false;
            case "Reset":
                if (value is string reset)
                {
                    ResetScript = reset;
                    return true;
                }
                return false;
            case "Initial run":
                if (value is bool initialRun)
                {
                    InitialRun = initialRun;
                    return true;
                }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
