using System.Globalization;
using FentaTec.Editor.Core.Commands;

namespace FentaTec.Editor.Core.Missions;

/// <summary>A soldier patrol, as the operator draws one: the nodes to stop at and what to do at each.</summary>
/// <remarks>
/// A route is an ordered list of nodes, each followed by the actions to perform on arrival. It is written as a flat list of
/// commands in the order the soldier performs them: walk or run to a node, then that node's actions, then the next node.
/// </remarks>
public sealed record PatrolRoute(IReadOnlyList<PatrolWaypoint> Waypoints)
{
    /// <summary>Actions performed before the first node is reached.</summary>
    public IReadOnlyList<PatrolAction> Start { get; init; } = [];

    /// <summary><c>True</c> when the route stops for good at the end; otherwise it goes round again.</summary>
    /// <remarks>This is the very last patrol command - <c>Stop</c> - not the last action of a waypoint.</remarks>
    public bool Stops =>
        ((Waypoints.Count > 0 ? Waypoints[^1].Actions : Start) is { Count: > 0 } last) && last[^1].Kind is PatrolPause.Stop;

    /// <summary>The same route, with <paramref name="stop"/> set: appends a Stop action to the last waypoint, or removes it.</summary>
    public PatrolRoute WithStop(bool stop)
    {
        // With no waypoints there is nowhere to attach a Stop, so the route is returned unchanged
        // even when Start ends in one; asking for the state it already has also returns this
        // instance.
        if (stop == Stops || Waypoints.Count is 0)
        {
            return this;
        }

        PatrolWaypoint last = Waypoints[^1];
        // Removing drops only the final action, which Stops has shown to be the Stop, so the
        // waypoint's other actions survive.
        PatrolAction[] actions = stop
            ? [.. last.Actions, new PatrolAction(PatrolPause.Stop, 0)]
            : [.. last.Actions.Take(last.Actions.Count - 1)];
        // Records are immutable, so the last waypoint is rebuilt and the list recreated around it;
        // earlier waypoints are reused as they are.
        return this with {Waypoints = [.. Waypoints.Take(Waypoints.Count - 1), last with {Actions = actions}]};
    }

    /// <summary>An empty route.</summary>
    public static PatrolRoute Empty { get; } = new([]);

    /// <summary>Game ticks per second.</summary>
    public const int TicksPerSecond = 30;

    /// <summary>The task type a patrol path is read from.</summary>
    public const string PathType = "PatrolPath";

    /// <summary>The task type of a patrol path command.</summary>
    public const string CommandType = "PatrolPathCommand";

    /// <summary>
    /// These codes are the numbers stored in a command's "Command" parameter; Read and Command must
    /// agree on them, and any unknown code reads back as an animation.
    /// </summary>
    private const int Animation = 0;
    private const int Delay = 1;
    private const int WalkTo = 2;
    private const int RunTo = 3;
    private const int Crouch = 4;
    private const int LookAt = 5;
    private const int LoopMark = 6;
    private const int Stop = 7;

    /// <summary>Reads the route out of a "PatrolPath" binding: its commands, in order.</summary>
    public static PatrolRoute Read(MissionTask path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Each walk or run opens a group, and every later non-movement command joins that group
        // until the next movement.
        List<(int Node, bool Runs, List<PatrolAction> Actions)> groups = [];
        List<PatrolAction> start = [];

        foreach (MissionTask command in path.Children.Where(c => c.TypeName == CommandType))
        {
            (int code, int value) = Numbers(command);
            // A command missing its "Command" parameter reads as code -1 and so falls through to
            // an animation below.
            if (code is WalkTo or RunTo) // a walk/run starts a new group, with its own actions after it
            {
                groups.Add((value, code is RunTo, []));
                continue;
            }

            (groups.Count > 0 ? groups[^1].Actions : start).Add(code switch
            {
                Delay => new PatrolAction(PatrolPause.Wait, value / (double)TicksPerSecond),
                LookAt => new PatrolAction(PatrolPause.LookAt, value),
                Crouch => new PatrolAction(PatrolPause.Crouch, value),
                LoopMark => new PatrolAction(PatrolPause.LoopMark, value),
                Stop => new PatrolAction(PatrolPause.Stop, value),
                _ => new PatrolAction(PatrolPause.Animation, value)
            });
        }

        return new PatrolRoute([.. groups.Select(g => new PatrolWaypoint(g.Node, g.Runs, g.Actions))])
        {
            Start = start
        };
    }

    /// <summary>
    /// Writes the route as the <c>PatrolPathCommand</c> children - in order, ready to be put under a "PatrolPath" binding.
    /// </summary>
    public IReadOnlyList<MissionTask> ToCommands(MissionDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Start's commands go first so the written order matches the order Read rebuilds, letting
        // a route round-trip.
        List<(int Kind, int Value, string Description)> plan = [.. Start.Select(Command)];
        foreach (PatrolWaypoint waypoint in Waypoints)
        {
            plan.Add(waypoint.Run
                ? (RunTo, waypoint.Node, Text($"Runs to node id {waypoint.Node}"))
                : (WalkTo, waypoint.Node, Text($"Walks to node id {waypoint.Node}")));
            plan.AddRange(waypoint.Actions.Select(Command));
        }

        List<MissionTask> commands = [];
        foreach ((int kind, int value, string description) in plan)
        {
            // Each command is declared against the document before its parameters are set; the
            // parameter lookups are null-conditional, so a declaration lacking either parameter
            // leaves that value unset instead of throwing.
            MissionTask command = new(CommandType, description, -1);
            document.ApplyDeclaration(command);
            command.FindParameter("Command")?.SetNumbers(kind);
            command.FindParameter("Command Parameter")?.SetNumbers(value);
            commands.Add(command);
        }

        return commands;
    }

    /// <summary>The edit that puts this route under <paramref name="path"/> in place of its existing commands - one undoable unit.</summary>
    public IEditorCommand WriteInto(MissionDocument document, MissionTask path)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(path);
        // Every existing command is removed before any insert, and the new ones go in from index 0
        // up, so the rebuilt route ends up ahead of any non-command children in its own order.
        List<IEditorCommand> edits = [.. path.Children.Where(c => c.TypeName == CommandType).Select(c => new RemoveTaskCommand(document, c))];
        var at = 0;
        foreach (MissionTask command in ToCommands(document))
        {
            edits.Add(new InsertTaskCommand(document, command, new TaskLocation(path, at++)));
        }

        // Wrapping removals and inserts in one composite makes undo restore the old route in a
        // single step.
        return new CompositeCommand("Edit patrol", edits);
    }

    /// <summary>The command a patrol action is encoded as.</summary>
    private static (int Kind, int Value, string Description) Command(PatrolAction action) => action.Kind switch
    {
        PatrolPause.Wait => (Delay, (int)Math.Round(action.Value * TicksPerSecond),
            Text($"Delays the script execution for {(int)Math.Round(action.Value * TicksPerSecond)} ticks")),
        PatrolPause.LookAt => (LookAt, (int)action.Value, Text($"Looks at node id {(int)action.Value}")),
        PatrolPause.Crouch => (Crouch, (int)action.Value, "Crouches"),
        PatrolPause.LoopMark => (LoopMark, (int)action.Value, "End script, only runs commands after this one. Takes no paramet"),
        PatrolPause.Stop => (Stop, (int)action.Value, "Quit script, stops script. Takes no parameters"),
        _ => (Animation, (int)action.Value, Text($"Plays predefined animation {(int)action.Value}"))
    };

    /// <summary>The two numeric parameters of a patrol command.</summary>
    private static (int Command, int Value) Numbers(MissionTask command)
    {
        MissionParameter? code = command.FindParameter("Command");
        MissionParameter? value = command.FindParameter("Command Parameter");
        // A missing or non-numeric code becomes -1, which matches no known code; a missing value
        // becomes 0.
        return (code is not null && code.TryGetNumbers(out var codes) ? (int)codes[0] : -1,
            value is not null && value.TryGetNumbers(out var values) ? (int)values[0] : 0);
    }

    /// <summary>The <paramref name="text"/> formatted for the invariant culture.</summary>
    private static string Text(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
