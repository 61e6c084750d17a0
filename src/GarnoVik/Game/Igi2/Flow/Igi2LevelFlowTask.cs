/*
 * Drives the top of a level's task tree each tick: it runs its children, then evaluates the
 * level's completion and failure expressions into two byte flags and advances two tick counters.
 * Only the counters are saved and restored. The time-of-day counter plus StartTime gives a camera
 * clock in hours. Script parameters arrive through BindScriptParameters and can be read or changed
 * by name, while the flags and counters are also exposed to scripts as variables. FindNotNull
 * locates the first such task anywhere in a tree.
 */
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Igi2.Saves;
using GarnoVik.Scripting.Expressions;

namespace GarnoVik.Game.Igi2.Flow;

/// <summary>The root task of a level.</summary>
public sealed class Igi2LevelFlowTask : Igi2Task, IIgi2Serialized
{
    public const string TypeName = "LevelFlow";
    public const int Frequency = 30;

    private LevelExpression? _complete;
    private LevelExpression? _failed;
    /// <summary>
    /// Both flags are bytes so they can be exported as one-byte script integers; any nonzero value
    /// counts as set.
    /// </summary>
    private byte _isComplete;
    private byte _isFailed;

    /// <summary>
    /// Only the two counters are written, and ReadState must read them back in this same order; the
    /// flags and compiled expressions are not part of the saved state.
    /// </summary>
    public void WriteState(Igi2StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.Int(Tick);
        writer.Int(TimeOfDayTick);
    }

    public void ReadState(Igi2StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Tick = reader.Int();
        TimeOfDayTick = reader.Int();
    }
    [ScriptParam(ScriptParamType.Vector3d, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.Quaternion, "Orientation")]
    public Vector3f Orientation { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Start time")]
    public float StartTime { get; set; }

    [ScriptParam(ScriptParamType.Expression, "Complete")]
    public string CompleteScript { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Expression, "Failed")]
    public string FailedScript { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Boolean, "Interface timer enabled")]
    public bool InterfaceTimerEnabled { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Max level play time")]
    public float MaxPlayTime { get; set; }

    public int Difficulty { get; set; } = 1;
    public bool IsComplete => _isComplete != 0;
    public bool IsFailed => _isFailed != 0;
    public int Tick { get; private set; }
    public int TimeOfDayTick { get; private set; }

    /// <summary>
    /// Converts ticks to hours with the same 108000 factor SetTimeOfDay uses (3600 times
    /// Frequency), then adds StartTime; e.g. TimeOfDayTick 162000 with StartTime 6 gives 7.5. The
    /// arithmetic runs in X87Single and .F returns it as a float.
    /// </summary>
    public float CameraTime => ((X87Single)(float)TimeOfDayTick / (X87Single)108000d + (X87Single)StartTime).F;

    /// <summary>Finds the level-flow start time before any task has run its creation pass.</summary>
    public static float StartingCameraTime(GameTask levelRoot)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        // With no level-flow task anywhere in the tree the clock defaults to 0.
        return FindNotNull(levelRoot)?.CameraTime ?? 0f;
    }

    /// <summary>
    /// E.g. 1.5 hours becomes 162000 ticks, converted to int by X87Single.ToInt32.
    /// </summary>
    public void SetTimeOfDay(double hours) =>
        TimeOfDayTick = X87Single.ToInt32((X87Single)hours * (X87Single)108000d);

    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // Expressions are compiled on the first Run and cached, so later changes to CompleteScript
        // or FailedScript do not affect a task that has already run.
        _complete ??= Igi2LevelExpressions.Create(CompleteScript, Name, level.Natives);
        _failed ??= Igi2LevelExpressions.Create(FailedScript, Name, level.Natives);

        // Children run first so the expressions see the state they produced this tick.
        level.RunChildren(this);
        // An empty expression leaves its flag untouched, so a value written through the exported
        // isComplete or isFailed variable persists. Otherwise the result is truncated and narrowed
        // to a byte.
        if (!_complete.IsEmpty)
            _isComplete = (byte)LevelExpression.Truncate(level.Evaluate(_complete));
        if (!_failed.IsEmpty)
            _isFailed = (byte)LevelExpression.Truncate(level.Evaluate(_failed));
        // Failure wins: if both hold in the same tick, only IsFailed stays set.
        if (IsFailed)
            _isComplete = 0;

        // Counters advance after evaluation, so this tick's expressions see the pre-increment
        // values.
        Tick++;
        TimeOfDayTick++;
    }

    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        variables.BindInt(this, "isComplete", () => _isComplete, value => _isComplete = (byte)value, size: 1);
        variables.BindInt(this, "isFailed", () => _isFailed, value => _isFailed = (byte)value, size: 1);
        variables.BindInt(this, "nTick", () => Tick, value => Tick = value);
        variables.BindInt(this, "nTimeOfDayTick", () => TimeOfDayTick, value => TimeOfDayTick = value);
        variables.BindInt(this, "eDifficulty", () => Difficulty, value => Difficulty = value);
    }
    private static readonly TaskParameter[] GeneratedScriptParameters = new TaskParameter[]
    {
        new("Position", ScriptParamType.Vector3d),
        new("Orientation", ScriptParamType.Quaternion),
        new("Start time", ScriptParamType.Real32),
        new("Complete", ScriptParamType.Expression),
        new("Failed", ScriptParamType.Expression),
        new("Interface timer enabled", ScriptParamType.Boolean),
        new("Max level play time", ScriptParamType.Real32),
    };

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Reads are positional and follow the order of GeneratedScriptParameters; reordering one
    /// without the other would assign values to the wrong properties.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
        StartTime = reader.ReadReal32();
        CompleteScript = reader.ReadString();
        FailedScript = reader.ReadString();
        InterfaceTimerEnabled = reader.ReadBool8();
        MaxPlayTime = reader.ReadReal32();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Position": value = Position; return true;
            case "Orientation": value = Orientation; return true;
            case "Start time": value = StartTime; return true;
            case "Complete": value = CompleteScript; return true;
            case "Failed": value = FailedScript; return true;
            case "Interface timer enabled": value = InterfaceTimerEnabled; return true;
            case "Max level play time": value = MaxPlayTime; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            // A value of the wrong type returns false without falling through to the base class.
            case "Position": if (value is Vector3d v) { Position = v; return true; } return false;
            case "Orientation": if (value is Vector3f v2) { Orientation = v2; return true; } return false;
            case "Start time": if (value is float v3) { StartTime = v3; return true; } return false;
            case "Complete": if (value is string v4) { CompleteScript = v4; return true; } return false;
            case "Failed": if (value is string v5) { FailedScript = v5; return true; } return false;
            case "Interface timer enabled": if (value is bool v6) { InterfaceTimerEnabled = v6; return true; } return false;
            case "Max level play time": if (value is float v7) { MaxPlayTime = v7; return true; } return false;
            default: return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// Pre-order depth-first search: the task itself is checked before its children, and the first
    /// match in child order is returned.
    /// </summary>
    internal static Igi2LevelFlowTask? FindNotNull(GameTask task)
    {
        if (task is Igi2LevelFlowTask root)
            return root;
        foreach (var child in task.Children)
        {
            Igi2LevelFlowTask? found;
            if ((found = FindNotNull(child)) != null)
                return found;
        }
        return null;
    }
}
