using GarnoVik.Engine.Titles;

namespace GarnoVik.Engine.Tasks;

/// <summary>
/// Binds level services into the tasks of a built tree.
/// </summary>
public static class TaskServiceBinder
{
    /// <summary>Binds services into <paramref name="root"/> and every task below it.</summary>
    /// <param name="root">The root task to bind.</param>
    /// <param name="services">The service catalog to resolve task-held service handles from.</param>
    public static void Bind(GameTask root, IServiceCatalog services)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(services);
        // DescendantsAndSelf covers the root too, so the root's services are bound as well as
        // those of its subtree.
        foreach (GameTask task in root.DescendantsAndSelf())
        {
            task.InvokeBindLevelServices(services);
        }
    }

    /// <summary>Binds services for one task without walking its subtree.</summary>
    /// <param name="task">The task to bind.</param>
    /// <param name="services">The service catalog to resolve task-held service handles from.</param>
    public static void BindOne(GameTask task, IServiceCatalog services)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(services);
        // Only this task is bound; its children need their own calls or a Bind over the subtree.
        task.InvokeBindLevelServices(services);
    }
}
