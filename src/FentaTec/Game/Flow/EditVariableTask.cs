/*
 * Keeps an integer level variable that each level run changes by evaluating two expressions, and
 * that scripts and saved games can read and write. Run first runs the child tasks. Then, only when
 * the level evaluates expressions, it compiles Add and Sub on first use and applies them to Value.
 * BindScriptParameters puts the authored initial value straight into Value, so no separate start
 * value is kept. Exchange carries Value through saves.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;
using FentaTec.Game.Saves;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Flow;

/// <summary>
/// A level variable: <see cref="Value"/> starts at the authored initial value and, each time the
/// level runs the task, has its Add expression added and its Sub expression taken away (each
/// truncated toward zero). Scripts see the value as <c>nValue</c>.
/// </summary>
public sealed class EditVariableTask : TickedTask, IExchangedState
{
    public const string TypeName = "EditVariable";

    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Position", ScriptParamType.Real64x3),
        new("Initial value", ScriptParamType.Int32),
        new("Add", ScriptParamType.LevelExpression),
        new("Sub", ScriptParamType.LevelExpression),
    ];

    /// <summary>
    /// Null until the first evaluating run; after that the cached compile is reused, so later edits
    /// to Add or Sub change nothing.
    /// </summary>
    private LevelExpression? _add;
    private LevelExpression? _sub;

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    /// <summary>The variable; the authored initial value is bound straight into it.</summary>
    [ScriptParam(ScriptParamType.Int32, "Initial value")]
    public int Value { get; set; }

    [ScriptParam(ScriptParamType.LevelExpression, "Add")]
    public string Add { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.LevelExpression, "Sub")]
    public string Sub { get; set; } = string.Empty;

    public override void Run(LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        level.RunChildren(this);
        // Where the level does not evaluate expressions, Value changes only through Exchange or
        // the nValue binding.
        if (!level.EvaluatesExpressions)
        {
            return;
        }

        // Compiled once on the first run; Add is applied before Sub.
        _add ??= level.Compile(Add, this);
        _sub ??= level.Compile(Sub, this);
        // An empty expression is skipped, not evaluated. Example: with Value 5, Add evaluating to
        // 2.7 adds 2 and Sub evaluating to -1.5 takes away -1, giving 8.
        if (!_add.IsEmpty)
        {
            Value += (int)LevelExpression.Truncate(level.Evaluate(_add));
        }

        if (!_sub.IsEmpty)
        {
            Value -= (int)LevelExpression.Truncate(level.Evaluate(_sub));
        }
    }

    /// <summary>The saved state is the value alone.</summary>
    public void Exchange(StateExchange exchange)
    {
        ArgumentNullException.ThrowIfNull(exchange);
        // Value is replaced by whatever the exchange returns for it.
        Value = exchange.Int(Value);
    }

    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        // Script writes go straight into Value, so they carry into the next run's Add and Sub.
        variables.BindInt(this, "nValue", () => Value, value => Value = value, 4);
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Read in the order of GeneratedScriptParameters.
        Position = reader.ReadReal64x3();
        Value = reader.ReadInt32();
        Add = reader.ReadString();
        Sub = reader.ReadString();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Position":
                value = Position;
                return true;
            // This reports the live Value, which no longer matches the authored start once any run
            // has changed it.
            case "Initial value":
                value = Value;
                return true;
            case "Add":
                value = Add;
                return true;
            case "Sub":
                value = Sub;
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
            case "Initial value" when value is int initial:
                Value = initial;
                return true;
            case "Add" when value is string add:
                Add = add;
                return true;
            case "Sub" when value is string sub:
                Sub = sub;
                return true;
            // A known name given a value of the wrong type is refused here rather than passed on
            // to the base.
            case "Position" or "Initial value" or "Add" or "Sub":
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
