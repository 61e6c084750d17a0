namespace FentaTec.Engine.Tasks;

/// <summary>
/// Marks a struct as a task event context: <see cref="TaskEvents"/> hands it by reference to the
/// tasks that implement <see cref="ITaskEventTarget{TEvent}"/> for its type.
/// </summary>
public interface ITaskEvent
{
}
