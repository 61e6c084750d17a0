namespace FentaTec.Engine.Tasks;

/// <summary>
/// A state of a task state machine, run with the machine itself and the owner
/// object the machine passes to every state function it runs.
/// </summary>
public delegate void TaskStateFunction(TaskStateMachine machine, object? owner);
