using FentaTec.Core.Diagnostics;

namespace FentaTec.Engine.Tasks;

/// <summary>
/// A fixed-capacity set of tasks. A list that runs out of room is a runtime
/// limit, not something to grow around.
/// </summary>
public sealed class TaskList<T>
    where T : class
{
    /// <summary>
    /// Entries at or past Count are always null, so Clear and Remove leave nothing reachable.
    /// </summary>
    private readonly T?[] _tasks;

    public TaskList(string name, int capacity)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);

        Name = name;
        _tasks = new T[capacity];
    }

    public string Name { get; }

    public int Capacity => _tasks.Length;

    public int Count { get; private set; }

    public T this[int index]
    {
        get
        {
            // The unsigned cast makes a negative index wrap to a large value, so one comparison
            // rejects both ends: index -1 becomes 4294967295, which is never below Count.
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual((uint)index, (uint)Count);
            return _tasks[index]!;
        }
    }

    /// <summary>
    /// The span views the live array, so a Register or Remove during iteration changes what it
    /// shows.
    /// </summary>
    public ReadOnlySpan<T> AsSpan() => _tasks.AsSpan(0, Count);

    public void Register(T task)
    {
        ArgumentNullException.ThrowIfNull(task);

        // Full is fatal rather than a resize, keeping the capacity a fixed runtime limit.
        if (Count >= _tasks.Length)
        {
            throw new EngineFatalException(
                $"The task list '{Name}' is full ({_tasks.Length})."
            );
        }

        _tasks[Count++] = task;
    }

    /// <summary>
    /// Registers a task that is not yet in the list. Returns false when the
    /// task is already in it.
    /// </summary>
    public bool TryRegister(T task)
    {
        // Membership is by reference, and the scan is linear in Count.
        if (Contains(task))
            return false;

        Register(task);
        return true;
    }

    /// <summary>
    /// Swap-removes <paramref name="task"/>: the last entry moves into the
    /// vacated slot, so list order is not preserved.
    /// </summary>
    public bool Remove(T task)
    {
        int index = IndexOf(task);
        if (index < 0)
            return false;

        // Removing the last entry copies it onto itself and then nulls it, which leaves the list
        // correct.
        Count--;

        // With tasks A, B, C, removing A leaves C, B.
        _tasks[index] = _tasks[Count];
        _tasks[Count] = null;
        return true;
    }

    public bool Contains(T task) => IndexOf(task) >= 0;

    public int IndexOf(T task)
    {
        ArgumentNullException.ThrowIfNull(task);

        for (int i = 0; i < Count; i++)
        {
            if (ReferenceEquals(_tasks[i], task))
                return i;
        }

        return -1;
    }

    public void Clear()
    {
        Array.Clear(_tasks, 0, Count);
        Count = 0;
    }
}
