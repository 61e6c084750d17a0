namespace FentaTec.Engine.Tasks;

/// <summary>A task that handles one typed event.</summary>
public interface ITaskEventTarget<TEvent> where TEvent : struct, ITaskEvent
{
	/// <summary>Handles the event, passed by reference.</summary>
	void Handle(ref TEvent context);
}
