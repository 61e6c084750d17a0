using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Ai;

/// <summary>
/// The <c>PatrolPath</c> marker guards and vehicles follow: the ordered control points, with no behaviour of
/// its own.
/// </summary>
public sealed class PatrolPathTask : GameTask
{
}

/// <summary>
/// One command of a guard's scripted patrol, carried out along a patrol path.
/// </summary>
public class PatrolPathCommandTask : GameTask
{
    private static readonly TaskParameter[] ParameterTable =
    [
        new TaskParameter("Command", ScriptParamType.Int32),
        new TaskParameter("Command Parameter", ScriptParamType.Int32),
    ];

    /// <summary>
    /// The command the actor carries out, one of <see cref="AiPatrolCommandKind"/>.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "Command")]
    public int Command { get; set; }

    /// <summary>
    /// The command's payload (<see cref="AiPatrolCommand"/>).
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "Command Parameter")]
    public int CommandParameter { get; set; }

    /// <summary>
    /// Gets the command a walker records, read off the placed values.
    /// </summary>
    public AiPatrolCommand Step => new((AiPatrolCommandKind)Command, CommandParameter);

    /// <inheritdoc />
    protected override IReadOnlyList<TaskParameter> ScriptParameters => ParameterTable;

    /// <inheritdoc />
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // Values are read in ParameterTable order.
        Command = reader.ReadInt32();
        CommandParameter = reader.ReadInt32();
    }

    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "Command":
                value = Command;
                return true;
            case "Command Parameter":
                value = CommandParameter;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <inheritdoc />
    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Command":
                // Only a boxed int is accepted. A long or another numeric type returns false and
                // leaves the field unchanged.
                if (value is int command)
                {
                    Command = command;
                    return true;
                }

                return false;
            case "Command Parameter":
                if (value is int commandParameter)
                {
                    CommandParameter = commandParameter;
                    return true;
                }

                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
