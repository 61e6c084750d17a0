/*
 * Turns a PatrolPath task's child command tasks into shared AI patrol commands. Commands snapshots
 * the command-typed children in child order. SharedCommands lazily maps each command to an
 * AiPatrolCommand. IndexOfCommand gives a command's position counted the same way as Commands.
 * GraphId comes from the single script parameter.
 */
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Flow;

namespace FentaTec.Game.Igi2.Ai;

public sealed class Igi2PatrolPathTask : Igi2Task
{
    public const string TypeName = "PatrolPath";
    /// <summary>
    /// The pause length in ticks that every Animation command produces, regardless of its own
    /// parameter.
    /// </summary>
    public const int AnimationPauseTicks = 60;

    [ScriptParam(ScriptParamType.Int32, "Graph ID")]
    public int GraphId { get; set; }

    private static readonly TaskParameter[] GeneratedScriptParameters =
[
        new("Graph ID", ScriptParamType.Int32)
    ];
    /// <summary>
    /// Builds a new list on each access, so later changes to the children are not reflected in a
    /// list already obtained.
    /// </summary>
    public IReadOnlyList<Igi2PatrolPathCommandTask> Commands
    {
        get
        {
            List<Igi2PatrolPathCommandTask> commands = [];
            commands.AddRange(Children.OfType<Igi2PatrolPathCommandTask>());
            return commands.AsReadOnly();
        }
    }

    /// <summary>
    /// The sequence is produced lazily, one item per mapped command in Commands order. A command
    /// kind not listed yields nothing, so output positions can fall behind Commands and
    /// IndexOfCommand positions.
    /// </summary>
    public IEnumerable<AiPatrolCommand> SharedCommands()
    {
        foreach (var child in Commands)
        {
            switch (child.Command)
            {
                // An animation ignores the command parameter and always pauses for
                // AnimationPauseTicks.
                case Igi2PatrolCommand.Animation:
                    yield return new AiPatrolCommand(AiPatrolCommandKind.Pause, AnimationPauseTicks);
                    break;
                // The commands the shared kinds know are handed on with their parameter under the
                // shared kind of the same meaning. Commands without one yield nothing.
                case Igi2PatrolCommand.Delay:
                    yield return new AiPatrolCommand(AiPatrolCommandKind.Pause, child.Parameter);
                    break;
                case Igi2PatrolCommand.WalkTo:
                    yield return new AiPatrolCommand(AiPatrolCommandKind.Walk, child.Parameter);
                    break;
                case Igi2PatrolCommand.RunTo:
                    yield return new AiPatrolCommand(AiPatrolCommandKind.Run, child.Parameter);
                    break;
                case Igi2PatrolCommand.Crouch:
                    yield return new AiPatrolCommand(AiPatrolCommandKind.Crouch, child.Parameter);
                    break;
                case Igi2PatrolCommand.LookAtNode:
                    yield return new AiPatrolCommand(AiPatrolCommandKind.LookAtObject, child.Parameter);
                    break;
                case Igi2PatrolCommand.End:
                    yield return new AiPatrolCommand(AiPatrolCommandKind.End, child.Parameter);
                    break;
                case Igi2PatrolCommand.Quit:
                    yield return new AiPatrolCommand(AiPatrolCommandKind.Quit, child.Parameter);
                    break;
                case Igi2PatrolCommand.SetSpeed:
                    yield return new AiPatrolCommand(AiPatrolCommandKind.SetSpeed, child.Parameter);
                    break;
                case Igi2PatrolCommand.WaitForPerson:
                    yield return new AiPatrolCommand(AiPatrolCommandKind.Wait, child.Parameter);
                    break;
            }
        }
    }

    /// <summary>
    /// Only command children are counted. For example, with the children [command A, another task,
    /// command B], B gets index 1. A command that is not a child, compared by reference, returns
    /// -1.
    /// </summary>
    public int IndexOfCommand(Igi2PatrolPathCommandTask command)
    {
        var index = 0;
        foreach (var child in Children)
        {
            if (child is not Igi2PatrolPathCommandTask)
                continue;
            if (ReferenceEquals(child, command))
                return index;
            index++;
        }

        return -1;
    }
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Graph ID is the only parameter, read as one Int32.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        GraphId = reader.ReadInt32();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Graph ID": value = GraphId; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            // Only a boxed int is accepted; any other value returns false and leaves GraphId
            // unchanged.
            case "Graph ID" when value is int typedValue: GraphId = typedValue; return true;
            case "Graph ID": return false;
            default: return base.TrySetScriptValue(name, value);
        }
    }
}
