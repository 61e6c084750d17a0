namespace FentaTec.Game.Ai;

/// <summary>
/// A guard's patrol route: steps through the commands of a patrol path.
/// </summary>
public sealed class AiPatrolRoute
{
    /// <summary>
    /// A fixed size that this class never reads.
    /// </summary>
    public const int Size = 28;

    /// <summary>The look-at tolerance, three degrees in radians.</summary>
    public const float LookAtToleranceRadians = 0.05235988f;

    /// <summary>Marks a command whose deadline has not been set.</summary>
    public const int NoDeadline = -1;

    /// <summary>No command.</summary>
    public const int NoCommand = -1;

    /// <summary>The command the route rests on.</summary>
    public int CurrentIndex { get; private set; } = NoCommand;

    /// <summary>The last End command the route passed.</summary>
    public int EndIndex { get; private set; } = NoCommand;

    /// <summary>The latest movement command.</summary>
    public int LastMoveIndex { get; private set; } = NoCommand;

    /// <summary>The movement command before the latest one.</summary>
    public int PreviousMoveIndex { get; private set; } = NoCommand;

    /// <summary>Walk rather than run to the next node.</summary>
    public bool IsWalking { get; private set; } = true;

    /// <summary>The tick a delay command releases the guard, or NoDeadline while the current command has not begun.</summary>
    public int Deadline { get; private set; } = NoDeadline;

    private AiPatrolRoute(AiPatrolPath path)
    {
        Path = path;
    }

    /// <summary>The commands the route runs over.</summary>
    public AiPatrolPath Path { get; }

    /// <summary>Whether the guard crouches.</summary>
    public bool IsCrouching { get; private set; }

    /// <summary>True once Advance found no command to go on to.</summary>
    public bool HasStopped { get; private set; }

    /// <summary>True once the current animation command asked for its playback.</summary>
    public bool AnimationRequested { get; private set; }

    /// <summary>
    /// The command that follows the current one, or <see langword="null"/> when there is none.
    /// </summary>
    public AiPatrolCommand? Next
    {
        get
        {
            var index = Peek();
            return index < 0 ? null : Path.Commands[index];
        }
    }

    /// <summary>The command the route is resting on, or <see langword="null"/> before the first.</summary>
    public AiPatrolCommand? Current =>
        CurrentIndex >= 0 && CurrentIndex < Path.Commands.Count ? Path.Commands[CurrentIndex] : null;

    /// <summary>
    /// Begins a route at a command, as a guard is spawned at a chosen point of his
    /// patrol rather than at its start. Null when no command remains.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when the spawn index is negative.</exception>
    public static AiPatrolRoute Start(AiPatrolPath path, int startIndex = 0)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentOutOfRangeException.ThrowIfNegative(startIndex);
        var route = new AiPatrolRoute(path);
        int index;
        // Replays the commands before the spawn point so the last movement and End seen are known,
        // as if walked there.
        for (index = 0; index < path.Commands.Count && index < startIndex; index++)
        {
            var kind = path.Commands[index].Kind;
            if (kind.IsMovement())
                route.LastMoveIndex = index;
            else if (kind == AiPatrolCommandKind.End)
                route.EndIndex = index;
        }
        // A start index at or past the end yields no route rather than an empty one.
        if (index >= path.Commands.Count)
            return null;
        route.CurrentIndex = index;
        // Spawning on an End makes it the wrap target and resumes at the command Peek picks after
        // it, so the route never rests on an End.
        if (path.Commands[index].Kind == AiPatrolCommandKind.End)
        {
            route.EndIndex = index;
            var resumed = route.Peek();
            if (resumed == NoCommand || resumed == index)
                return null;
            route.CurrentIndex = resumed;
        }
        return route;
    }

    /// <summary>
    /// Takes the route on to the command that follows the one it rests on. False
    /// ends the route.
    /// </summary>
    public bool Advance()
    {
        // Cleared first, so the next command's Begin sets a fresh delay or animation.
        Deadline = NoDeadline;
        var index = Peek();
        if (index == NoCommand)
        {
            HasStopped = true;
            return false;
        }
        var kind = Path.Commands[index].Kind;
        if (kind == AiPatrolCommandKind.End)
        {
            // An End reached, new or wrapped back to, becomes the wrap target and the route steps
            // past it, so the commands after it repeat.
            var end = index;
            CurrentIndex = index;
            EndIndex = index;
            index = Peek();
            // Stops when the End is the last command and Peek leads back to itself.
            if (index == NoCommand || index == end)
            {
                HasStopped = true;
                return false;
            }
            kind = Path.Commands[index].Kind;
            // Two End commands in a row give nothing to do, so the route stops.
            if (kind == AiPatrolCommandKind.End)
            {
                HasStopped = true;
                return false;
            }
        }
        if (kind.IsMovement())
        {
            // Only movement commands shift the move history; other kinds leave both indexes
            // unchanged.
            PreviousMoveIndex = LastMoveIndex;
            LastMoveIndex = index;
        }
        CurrentIndex = index;
        return true;
    }

    private int Peek()
    {
        // Past the last command, the route loops back to the latest End, or to the start when none
        // was passed.
        if (CurrentIndex >= 0 && CurrentIndex + 1 < Path.Commands.Count)
            return CurrentIndex + 1;
        if (EndIndex != NoCommand)
            return EndIndex;
        return Path.Commands.Count > 0 ? 0 : NoCommand;
    }

    /// <summary>
    /// Begins the current command and says whether its owner may advance at once.
    /// </summary>
    public bool Begin(int tick)
    {
        if (Current is not { } command)
            return false;
        switch (command.Kind)
        {
            case AiPatrolCommandKind.Walk:
                IsCrouching = false;
                IsWalking = true;
                return false;
            case AiPatrolCommandKind.Run:
                IsCrouching = false;
                IsWalking = false;
                return false;
            case AiPatrolCommandKind.Crouch:
                IsCrouching = true;
                return true;
            case AiPatrolCommandKind.Wait:
                // The deadline is set once, so repeated Begin calls on one delay do not push it
                // back.
                if (Deadline == NoDeadline)
                    Deadline = command.Operand + tick;
                // Strictly later, so a zero delay still holds for one tick.
                return tick > Deadline;
            case AiPatrolCommandKind.Animation:
                // Played once only.
                AnimationRequested = Deadline == NoDeadline;
                if (AnimationRequested)
                    Deadline = 0;
                return false;
            default:
                return false;
        }
    }
}
