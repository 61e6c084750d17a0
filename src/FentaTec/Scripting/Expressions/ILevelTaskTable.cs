namespace FentaTec.Scripting.Expressions;

/// <summary>Looks up a level's tasks by id.</summary>
public interface ILevelTaskTable
{
    /// <summary>The task with the given id.</summary>
    object FindTask(int id);

    /// <summary>Whether the task is still live.</summary>
    bool IsLive(object task);
}
