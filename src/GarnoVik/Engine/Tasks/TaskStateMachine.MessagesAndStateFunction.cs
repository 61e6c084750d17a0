using GarnoVik.Core.Diagnostics;

namespace GarnoVik.Engine.Tasks;

public enum TaskMessage
{
    /// <summary>Task has been created but not yet parsed or set up.</summary>
    Create,

    /// <summary>Normal per-frame update message.</summary>
    Update,

    /// <summary>Final destroy message — called when the task is about to be removed.</summary>
    Destroy,

    /// <summary>Fires just as the task enters the destroy state.</summary>
    PreDestroy,

    /// <summary>Rendering message.</summary>
    Render = 32,

    /// <summary>Fired once after the script argument list has been fully decoded.</summary>
    Parsed,

    /// <summary>Fired after the task has settled in its first non-create state.</summary>
    PostLoad
}

/// <summary>
/// Handler for a task state, given the machine and the task's owner.
/// </summary>
public delegate void TaskStateFunction(TaskStateMachine machine, object owner);
