using FentaTec.Engine.Titles;

namespace FentaTec.Engine.Tasks;

/// <summary>
/// Hands a level's services to a settled tree: the one wiring point between
/// level services and tasks, kept off the task base so a gameplay group holds
/// no knowledge of what it is given.
/// </summary>
public static class TaskServiceBinder
{
    /// <summary>
    /// Hands the level's services to the root and every task beneath it.
    /// </summary>
    public static void Bind(GameTask root, IServiceCatalog services)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(services);

        // Includes the root itself, and visits every descendant whatever its type.
        foreach (GameTask task in root.DescendantsAndSelf())
            task.InvokeBindLevelServices(services);
    }

    /// <summary>
    /// Hands services to one task — for tasks resolved at run time rather than
    /// settled into the tree when the level loaded.
    /// </summary>
    public static void BindOne(GameTask task, IServiceCatalog services)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(services);
        task.InvokeBindLevelServices(services);
    }
}
