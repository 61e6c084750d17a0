namespace FentaTec.Game.World;

/// <summary>
/// Dynamic task list. Each run calls every task once in order; a task that returns false
/// is removed.
/// </summary>
public sealed class DynamicTasks
{
    private readonly List<IDynamicTask> _tasks = [];

    public IReadOnlyList<IDynamicTask> Tasks => _tasks;

    public void Add(IDynamicTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        _tasks.Add(task);
    }

    public bool Contains(IDynamicTask task) => _tasks.Contains(task);

    public void Clear() => _tasks.Clear();

    public void Run()
    {
        for (var index = 0; index < _tasks.Count;)
        {
            // Checked before running so a removal does not shift a later task into this slot and
            // get skipped or rerun wrongly.
            var hasSuccessor = index + 1 < _tasks.Count;
            if (_tasks[index].Run())
                index++;
            else
                _tasks.RemoveAt(index);
            // Stops after the task that was last when it started, so tasks added during this run
            // wait for the next one.
            if (!hasSuccessor)
                break;
        }
    }
}
