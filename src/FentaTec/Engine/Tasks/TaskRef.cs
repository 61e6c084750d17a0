using System.Diagnostics.CodeAnalysis;

namespace FentaTec.Engine.Tasks;

/// <summary>
/// A handle to a task that reports it gone once the tree has deleted it.
/// </summary>
public readonly struct TaskRef<T>(T task) : IEquatable<TaskRef<T>>
    where T : GameTask
{
    private readonly T _task = task;

    /// <summary>
    /// The task, or null once it has been deleted.
    /// </summary>
    public T? Target
    {
        get
        {
            T? task = _task;
            // The task is read once into a local, so the null test and the deleted test apply to
            // the same reference.
            return task is null || task.IsDeleted ? null : _task;
        }
    }

    public bool IsAlive
    {
        get
        {
            T? task = _task;
            return task is not null && !task.IsDeleted;
        }
    }

    /// <summary>
    /// Lets a task be passed wherever a handle is expected.
    /// </summary>
    public static implicit operator TaskRef<T>(T task) => new(task);

    public static bool operator ==(TaskRef<T> left, TaskRef<T> right) => left.Equals(right);

    public static bool operator !=(TaskRef<T> left, TaskRef<T> right) => !left.Equals(right);

    /// <summary>
    /// Gets the task when it has not been deleted.
    /// </summary>
    public bool TryGet([NotNullWhen(true)] out T? task)
    {
        task = Target;
        return task is not null;
    }

    /// <summary>
    /// Identity is the wrapped reference, so a handle to a deleted task still equals another handle
    /// to the same task.
    /// </summary>
    public bool Equals(TaskRef<T> other) => ReferenceEquals(_task, other._task);

    public override bool Equals(object? obj) => obj is TaskRef<T> other && Equals(other);

    /// <summary>
    /// Identity hashing matches the reference equality above, whatever the task overrides.
    /// </summary>
    public override int GetHashCode() =>
        _task is null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(_task);

    public override string ToString() => Target?.ToString() ?? "(none)";
}
