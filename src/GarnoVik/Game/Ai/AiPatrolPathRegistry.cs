namespace GarnoVik.Game.Ai;

using GarnoVik.Engine.Tasks;

/// <summary>
/// The paths a tree holds, by the number each is saved under.
/// </summary>
public sealed class AiPatrolPathRegistry
{
    private readonly Dictionary<int, AiPatrolPath> _paths = new();

    /// <summary>Every path in the tree.</summary>
    public IReadOnlyCollection<AiPatrolPath> Paths => this._paths.Values;

    /// <summary>How many paths the tree holds.</summary>
    public int Count => this._paths.Count;

    /// <summary>
    /// Registers a path under its own <see cref="AiPatrolPath.Id"/>, returning <see langword="false"/>
    /// when that number is already taken: the game's pool refuses a second entry under one number too.
    /// </summary>
    public bool Add(AiPatrolPath path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // TryAdd keeps the first path registered under a number, and a later duplicate is dropped
        // without an error.
        return this._paths.TryAdd(path.Id, path);
    }

    /// <summary>The path saved under the given number, or <see langword="null"/> when there is none.</summary>
    public AiPatrolPath? Find(int id) => this._paths.GetValueOrDefault(id);

    /// <summary>
    /// Reads every patrol path out of a built task tree: a node whose type is the PatrolPath one, its
    /// children in slot order. A command slot of any other type is left out exactly as the engine's pool
    /// does (<c>doc/analysis/SCRIPTED_AI.md</c> §17.9).
    /// </summary>
    public static AiPatrolPathRegistry Build(GameTask root)
    {
        ArgumentNullException.ThrowIfNull(root);
        var registry = new AiPatrolPathRegistry();
        // The walk is depth first in child order, so when two paths share a number, the one met
        // first in the tree is the one kept.
        Collect(root, registry);
        return registry;
    }

    private static void Collect(GameTask task, AiPatrolPathRegistry registry)
    {
        // -1 is not a number a character can name a path by.
        if (IsPatrolPath(task) && task.Id != -1)
        {
            // The result of Add is discarded on purpose, so a duplicate number is skipped without
            // an error.
            _ = registry.Add(new AiPatrolPath(task.Id, ReadCommands(task)));
        }

        foreach (var child in task.Children)
        {
            // The walk also goes into a patrol path's own children, so a path nested below another
            // one is still found.
            Collect(child, registry);
        }
    }

    private static bool IsPatrolPath(GameTask task) =>
        task is PatrolPathTask || string.Equals(TypeNameOf(task), "PatrolPath", StringComparison.Ordinal);

    private static IEnumerable<AiPatrolCommand> ReadCommands(GameTask path)
    {
        foreach (var child in path.Children)
        {
            // A child that cannot be read as a command is skipped, so the slots that remain close
            // up and keep their relative order.
            if (TryReadCommand(child, out var command))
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

        // A declared stand-in carries the command in its parameters instead.
        if (task is DeclaredTask declared &&
            string.Equals(TypeNameOf(task), "PatrolPathCommand", StringComparison.Ordinal) &&
            declared.TryGetValue(AiPatrolCommand.KindParameter, out var kind) &&
            declared.TryGetValue(AiPatrolCommand.OperandParameter, out var operand) &&
            kind is int wireKind &&
            operand is int wireOperand)
        {
            // The cast is unchecked, so a wire value outside the enum's members passes through as
            // it stands and falls to the default case later on.
            command = new AiPatrolCommand((AiPatrolCommandKind)wireKind, wireOperand);
            return true;
        }

        command = default;
        return false;
    }

    // A tree assembled to be inspected has declared stand-ins whose type may not resolve.
    private static string TypeNameOf(GameTask task)
    {
        try
        {
            return task.Type.Name;
        }
        catch (InvalidOperationException)
        {
            // An empty name matches neither "PatrolPath" nor "PatrolPathCommand", so a task whose
            // type cannot be resolved is simply not treated as a patrol node.
            return string.Empty;
        }
    }
}
