/*
 * Holds an integer that each Run adjusts with two level expressions: it adds the Add result, then
 * subtracts the Sub result, each truncated to an integer. The expression strings are compiled on
 * the first Run and cached, so later edits to Add or Sub through script parameters do not change
 * what Run evaluates. Scripts see the same Value as nValue and as the Initial value parameter, and
 * it is the only field written to and read from saved state.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Saves;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Flow;

/// <summary>
/// Port of the IGI 2 native <c>EditVariable</c> task.
/// Holds a <see cref="Value"/> field plus two optional arithmetic
/// expressions (Add / Sub) that are evaluated on every run.
/// The exported script variable <c>nValue</c> aliases the same storage so
/// other script code can read or write the variable directly.
/// </summary>
public sealed class Igi2EditVariableTask : Igi2Task, IIgi2Serialized
{
    /// <summary>Substrate task name, exactly as authored in the world file.</summary>
    public const string TypeName = "EditVariable";

    /// <summary>
    /// Parameter order matches the positional reads in BindScriptParameters: position, initial
    /// value, then the Add and Sub sources.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    {
        new TaskParameter("Position", ScriptParamType.Real64x3),
        new TaskParameter("Initial value", ScriptParamType.Int32),
        new TaskParameter("Add", ScriptParamType.LevelExpression),
        new TaskParameter("Sub", ScriptParamType.LevelExpression),
    };

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Initial value")]
    public int Value { get; set; }

    [ScriptParam(ScriptParamType.LevelExpression, "Add")]
    public string Add { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.LevelExpression, "Sub")]
    public string Sub { get; set; } = string.Empty;

    /// <summary>
    /// Compiled forms of Add and Sub, null until the first Run; once set they are never rebuilt.
    /// </summary>
    private LevelExpression? _add;
    private LevelExpression? _sub;

    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);

        // Compiled here rather than at bind time because compiling needs level.Natives, which only
        // Run receives.
        _add ??= Igi2LevelExpressions.Create(Add, Name, level.Natives);
        _sub ??= Igi2LevelExpressions.Create(Sub, Name, level.Natives);

        // Add is applied before Sub; with Value 10, Add evaluating to 5 and Sub to 2, Value goes
        // to 15 and then 13.
        if (!_add.IsEmpty)
        {
            Value += (int)LevelExpression.Truncate(level.Evaluate(_add));
        }

        if (!_sub.IsEmpty)
        {
            Value -= (int)LevelExpression.Truncate(level.Evaluate(_sub));
        }
    }

    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        // nValue reads and writes Value directly, so a script write is seen by the next Run and by
        // WriteState.
        variables.BindInt(this, "nValue", () => Value, value => Value = value, 4);
    }

    public void WriteState(Igi2StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // Writes only the dynamic value, not script or identity fields.
        writer.Int(Value);
    }

    public void ReadState(Igi2StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Mirrors WriteState's single int, so both must change together.
        Value = reader.Int();
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Position = reader.ReadReal64x3();
        Value = reader.ReadInt32();
        Add = reader.ReadString();
        Sub = reader.ReadString();
    }

    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "Position":
                value = Position;
                return true;
            // Returns the current Value, which Run may have changed, not the value originally
            // bound.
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

    public override bool TrySetScriptValue(string name, object value)
    {
        // Each case needs the exact runtime type; on a mismatch it returns false and leaves the
        // field unchanged, while unknown names go to the base task.
        switch (name)
        {
            case "Position":
                if (value is Vector3d position)
                {
                    Position = position;
                    return true;
                }
                return false;
            case "Initial value":
                if (value is int initial)
                {
                    Value = initial;
                    return true;
                }
                return false;
            case "Add":
                if (value is string add)
                {
                    // Setting Add or Sub after the first Run only changes the stored source, since
                    // the cached _add and _sub are kept.
                    Add = add;
                    return true;
                }
                return false;
            case "Sub":
                if (value is string sub)
                {
                    Sub = sub;
                    return true;
                }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
