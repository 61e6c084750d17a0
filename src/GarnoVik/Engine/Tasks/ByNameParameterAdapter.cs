namespace GarnoVik.Engine.Tasks;

/// <summary>
/// The general-purpose adapter: each value under the declaration's own name, so a
/// <see cref="GameTask"/> declares its parameters and reads them by name and never touches layout
/// offsets at run time.
/// </summary>
public sealed class ByNameParameterAdapter : ITaskParameterAdapter
{
    public void Apply(TaskParameterValues values, GameTask task)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(task);
        // Values are matched to declarations by index; the result of each write is ignored, so
        // names the task does not handle are skipped.
        for (int i = 0; i < values.Count; i++)
        {
            task.TrySetScriptValue(values.Parameters[i].Name, values[i]);
        }
    }

    public static ByNameParameterAdapter Instance { get; } = new ByNameParameterAdapter();
}
