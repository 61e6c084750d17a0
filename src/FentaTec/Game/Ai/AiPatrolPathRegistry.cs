using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Ai;

/// <summary>Every patrol path a running map declares, keyed by its id.</summary>
/// <remarks>
/// Connects a <c>PATROLPATH</c> prefab's <c>Id</c> parameter to the patrol path task with the
/// same id. Where two paths share an id, the first one found is kept.
/// </remarks>
public sealed class AiPatrolPathRegistry
{
    private readonly Dictionary<int, AiPatrolPath> _paths = new();

    public IReadOnlyCollection<AiPatrolPath> Paths => _paths.Values;

    public int Count => _paths.Count;

    public bool Add(AiPatrolPath path)
    {
        ArgumentNullException.ThrowIfNull(path);

        // False on a duplicate id, and the path already stored is left in place.
        return _paths.TryAdd(path.Id, path);
    }

    public AiPatrolPath? Find(int id) => _paths.GetValueOrDefault(id);

    /// <summary>Reads every <c>PatrolPath</c> task a running map hangs off <paramref name="root"/>.</summary>
    public static AiPatrolPathRegistry Build(GameTask root)
    {
        ArgumentNullException.ThrowIfNull(root);

        AiPatrolPathRegistry registry = new();
        Collect(root, registry);
        return registry;
    }

    private static void Collect(GameTask task, AiPatrolPathRegistry registry)
    {
        // Tasks with id -1 are skipped, yet their children are still searched.
        if (IsPatrolPath(task) && task.Id != -1)
        {
            registry.Add(new AiPatrolPath(task.Id, ReadCommands(task)));
        }

        foreach (GameTask child in task.Children)
        {
            Collect(child, registry);
        }
    }

    private static bool IsPatrolPath(GameTask task) =>
        task is PatrolPathTask || string.Equals(TypeNameOf(task), "PatrolPath", StringComparison.Ordinal);

    private static IEnumerable<AiPatrolCommand> ReadCommands(GameTask path)
    {
        foreach (GameTask child in path.Children)
        {
            // Children that are not commands, or whose parameters are not both integers, are
            // dropped silently; step order otherwise follows child order.
            if (TryReadCommand(child, out AiPatrolCommand command))
            {
                yield return command;
            }
        }
    }

    private static bool TryReadCommand(GameTask task, out AiPatrolCommand command)
    {
        if (task is PatrolPathCommandTask typed)
        {
            command = typed.Step;
            return true;
        }

        // A declared task of the command type still carries both parameters by name.
        if (task is DeclaredTask declared
            && string.Equals(TypeNameOf(task), "PatrolPathCommand", StringComparison.Ordinal)
            && declared.TryGetValue(AiPatrolCommand.KindParameter, out object? kind)
            && declared.TryGetValue(AiPatrolCommand.OperandParameter, out object? operand)
            && kind is int k && operand is int o)
        {
            // The cast is unchecked, so a kind outside the enum is carried through as its raw
            // value.
            command = new AiPatrolCommand((AiPatrolCommandKind)k, o);
            return true;
        }

        command = default;
        return false;
    }

    private static string TypeNameOf(GameTask task)
    {
        // A task whose type throws InvalidOperationException gets an empty name, which matches
        // neither path nor command.
        try
        {
            return task.Type.Name;
        }
        catch (InvalidOperationException)
        {
            return string.Empty;
        }
    }
}
