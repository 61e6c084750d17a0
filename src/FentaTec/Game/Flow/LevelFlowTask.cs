using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;
using FentaTec.Game.Saves;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Flow;

/// <summary>
/// The mission's progression: each time the level runs it, its Complete and Failed expressions set
/// the <see cref="Complete"/> and <see cref="Failed"/> latches (failure wins when both hold) and
/// the level tick is counted. Scripts see <c>isComplete</c>, <c>isFailed</c>, <c>nTick</c> and
/// <c>eDifficulty</c>.
/// </summary>
public class LevelFlowTask : TickedTask, IExchangedState
{
    public const string TypeName = "LevelFlow";

    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Position", ScriptParamType.Real64x3),
        new("Complete", ScriptParamType.LevelExpression),
        new("Failed", ScriptParamType.LevelExpression),
        new("Interface timer enabled", ScriptParamType.Bool8),
        new("Max level play time", ScriptParamType.Real32),
    ];

    private LevelExpression? _complete;
    private LevelExpression? _failed;

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.LevelExpression, "Complete")]
    public string CompleteExpression { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.LevelExpression, "Failed")]
    public string FailedExpression { get; set; } = string.Empty;

    /// <summary>Whether the interface shows the level's play-time countdown.</summary>
    [ScriptParam(ScriptParamType.Bool8, "Interface timer enabled")]
    public bool InterfaceTimerEnabled { get; set; }

    /// <summary>The level's play time in seconds, for the countdown.</summary>
    [ScriptParam(ScriptParamType.Real32, "Max level play time")]
    public float MaxPlayTime { get; set; }

    /// <summary>Non-zero once the mission is complete; one byte wide, as scripts see it.</summary>
    public sbyte Complete { get; set; }

    /// <summary>Non-zero once the mission has failed.</summary>
    public sbyte Failed { get; set; }

    /// <summary>The level ticks the flow has counted.</summary>
    public int Tick { get; set; }

    /// <summary>The difficulty the mission is played at, which scripts read.</summary>
    public int Difficulty { get; set; }

    public override void Run(LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        level.RunChildren(this);
        if (level.EvaluatesExpressions)
        {
            _complete ??= level.Compile(CompleteExpression, this);
            _failed ??= level.Compile(FailedExpression, this);
            // An empty expression leaves its latch as it was.
            if (!_complete.IsEmpty)
            {
                Complete = (sbyte)LevelExpression.Truncate(level.Evaluate(_complete));
            }

            if (!_failed.IsEmpty)
            {
                Failed = (sbyte)LevelExpression.Truncate(level.Evaluate(_failed));
            }

            // Failure wins: a level that reads failed is not complete.
            if (Failed != 0)
            {
                Complete = 0;
            }
        }

        Tick++;
        OnTickCounted();
    }

    /// <summary>The saved state is the tick count.</summary>
    public virtual void Exchange(StateExchange exchange)
    {
        ArgumentNullException.ThrowIfNull(exchange);
        Tick = exchange.Int(Tick);
    }

    /// <summary>Called after each tick the flow counts.</summary>
    protected virtual void OnTickCounted()
    {
    }

    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        // The last argument is the storage width in bytes.
        variables.BindInt(this, "isComplete", () => Complete, value => Complete = (sbyte)value, 1);
        variables.BindInt(this, "isFailed", () => Failed, value => Failed = (sbyte)value, 1);
        variables.BindInt(this, "nTick", () => Tick, value => Tick = value, 4);
        variables.BindInt(this, "eDifficulty", () => Difficulty, value => Difficulty = value, 4);
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Read in the order of GeneratedScriptParameters.
        Position = reader.ReadReal64x3();
        CompleteExpression = reader.ReadString();
        FailedExpression = reader.ReadString();
        InterfaceTimerEnabled = reader.ReadBool8();
        MaxPlayTime = reader.ReadReal32();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Position":
                value = Position;
                return true;
            case "Complete":
                value = CompleteExpression;
                return true;
            case "Failed":
                value = FailedExpression;
                return true;
            case "Interface timer enabled":
                value = InterfaceTimerEnabled;
                return true;
            case "Max level play time":
                value = MaxPlayTime;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Position" when value is Vector3d position:
                Position = position;
                return true;
            case "Complete" when value is string complete:
                CompleteExpression = complete;
                return true;
            case "Failed" when value is string failed:
                FailedExpression = failed;
                return true;
            case "Interface timer enabled" when value is bool enabled:
                InterfaceTimerEnabled = enabled;
                return true;
            case "Max level play time" when value is float seconds:
                MaxPlayTime = seconds;
                return true;
            case "Position" or "Complete" or "Failed" or "Interface timer enabled" or "Max level play time":
                // A value of the wrong type is refused and the property stays unchanged.
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
