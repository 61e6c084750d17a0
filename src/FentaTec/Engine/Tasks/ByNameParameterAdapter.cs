namespace FentaTec.Engine.Tasks;

/// <summary>
/// The vocabulary-driven adapter: each given argument becomes the task's value for the
/// parameter named as its <c>VAR=</c> designator, so every parameter the factory
/// declared is present before the factory's apply sees the task. Arguments honoured
/// by this adapter need no handler of their own.
/// </summary>
public sealed class ByNameParameterAdapter : ITaskParameterAdapter
{
    /// <summary>The shared adapter — it holds no state.</summary>
    public static ByNameParameterAdapter Instance { get; } = new();

    public void Apply(TaskParameterValues values, GameTask task)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(task);

        for (int index = 0; index < values.Count; index++)
        {
            // TrySetScriptValue's result is not checked, so a name the task declines is dropped
            // without error.
            task.TrySetScriptValue(values.Parameters[index].Name, values[index]);
        }
    }
}
