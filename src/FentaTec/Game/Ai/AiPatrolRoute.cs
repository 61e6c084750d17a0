/*
 * Steps a cursor through a patrol path's command list and applies the command under it. Start
 * places the cursor, Advance moves it by one command, and Begin applies the current command's
 * gait, crouch, wait or animation effect for a given tick. Both cursor moves use Peek, which takes
 * the next index, or past the end of the list wraps to the most recent End command reached, or to
 * index 0 if none was reached.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Ai;

/// <summary>The command cursor over a patrol path.</summary>
public sealed class AiPatrolRoute
{
    public const int Size = 28;
    /// <summary>
    /// Three degrees expressed in radians.
    /// </summary>
    public const float LookAtToleranceRadians = 3F * MathF.PI / 180F;

    public const int NoDeadline = -1;
    public const int NoCommand = -1;

    private AiPatrolRoute(AiPatrolPath path) => Path = path;

    public AiPatrolPath Path { get; }
    public int CurrentIndex { get; private set; } = NoCommand;
    /// <summary>
    /// Index of the most recent End command reached; Peek wraps here once the cursor runs off the
    /// end of the list.
    /// </summary>
    public int EndIndex { get; private set; } = NoCommand;
    public int LastMoveIndex { get; private set; } = NoCommand;
    /// <summary>
    /// Takes the old LastMoveIndex each time Advance lands on a movement command.
    /// </summary>
    public int PreviousMoveIndex { get; private set; } = NoCommand;
    public bool IsWalking { get; private set; } = true;
    /// <summary>
    /// Tick after which a Wait completes; Advance clears it, and Animation sets it to 0 to mark
    /// that its request was already made.
    /// </summary>
    public int Deadline { get; private set; } = NoDeadline;
    public bool IsCrouching { get; private set; }
    public bool HasStopped { get; private set; }
    public bool AnimationRequested { get; private set; }
    public AiPatrolCommand? Next
    {
        get
        {
            // This is the raw Peek target, so it can be an End command that Advance would step
            // past.
            int index = Peek();
            return index >= 0 ? Path.Commands[index] : null;
        }
    }
    /// <summary>
    /// Null when the cursor is unset or beyond the command list, and Begin then returns false.
    /// </summary>
    public AiPatrolCommand? Current =>
        CurrentIndex is >= 0 and < int.MaxValue
            ? CurrentIndex < Path.Commands.Count ? Path.Commands[CurrentIndex] : null
            : null;

    /// <summary>Starts at a raw index, recording the moves and loop passed on the way.</summary>
    public static AiPatrolRoute? Start(
        AiPatrolPath path,
        int startIndex = 0)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentOutOfRangeException.ThrowIfNegative(startIndex);
        var route = new AiPatrolRoute(path);
        int index = 0;
        // Scans only the commands before startIndex, so the End and movement indices match what a
        // walk from the top would have passed.
        while (index < path.Commands.Count && index < startIndex)
        {
            AiPatrolCommandKind kind = path.Commands[index].Kind;
            if (kind.IsMovement())
            {
                route.LastMoveIndex = index;
            }
            else if (kind == AiPatrolCommandKind.End)
            {
                route.EndIndex = index;
            }
            index++;
        }

        // A start index at or past the command count, including any index into an empty path,
        // gives no route.
        if (index >= path.Commands.Count)
        {
            return null;
        }

        route.CurrentIndex = index;
        // A path can start on the splice; it becomes the wrap target and is resolved immediately.
        if (path.Commands[index].Kind == AiPatrolCommandKind.End)
        {
            route.EndIndex = index;
            int next = route.Peek();
            // If the End is the last command, Peek returns the End itself, so nothing is left to
            // patrol after it.
            if (next == NoCommand || next == index)
            {
                return null;
            }
            route.CurrentIndex = next;
        }

        return route;
    }

    /// <summary>Advances the command cursor and loop tracks.</summary>
    public bool Advance()
    {
        // Clears any Wait or Animation deadline so that Begin on the next command starts fresh.
        Deadline = NoDeadline;
        int next = Peek();
        if (next == NoCommand)
        {
            HasStopped = true;
            return false;
        }
        AiPatrolCommandKind kind = Path.Commands[next].Kind;
        // Reaching a Loop, new or wrapped back to, makes it the wrap target; the command after it is
        // taken in the same call.
        if (kind == AiPatrolCommandKind.End)
        {
            // Example with four commands and an End at index 1: from index 0 the cursor goes to 2,
            // then 3; from 3 Peek wraps to 1, which is recorded again, and 2 is taken, so indices
            // 2 and 3 repeat.
            int pairStart = next;
            CurrentIndex = next;
            EndIndex = next;
            next = Peek();
            // Stops when the End is the last command, because Peek then wraps straight back onto
            // it.
            if (next == NoCommand || next == pairStart)
            {
                HasStopped = true;
                return false;
            }
            kind = Path.Commands[next].Kind;
            // Two End commands in a row give no real command to land on, so this also stops.
            if (kind == AiPatrolCommandKind.End)
            {
                HasStopped = true;
                return false;
            }
        }
        if (kind.IsMovement())
        {
            PreviousMoveIndex = LastMoveIndex;
            LastMoveIndex = next;
        }
        CurrentIndex = next;
        return true;
    }

    private int Peek()
    {
        if (CurrentIndex >= 0 && CurrentIndex + 1 < Path.Commands.Count)
        {
            return CurrentIndex + 1;
        }
        if (EndIndex != NoCommand)
        {
            return EndIndex;
        }

        // No splice: wrap to the first command.
        return Path.Commands.Count > 0 ? 0 : NoCommand;
    }

    public bool Begin(int tick)
    {
        if (Current is not { } command)
        {
            return false;
        }

        switch (command.Kind)
        {
            // Walk and Run set the gait and clear crouching; only Crouch and an expired Wait
            // return true.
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
                // The deadline is set once per command, on the first Begin; for example, Operand
                // 30 at tick 100 gives 130, and true is returned from tick 131.
                if (Deadline == NoDeadline)
                {
                    Deadline = command.Operand + tick;
                }
                return tick > Deadline;
            case AiPatrolCommandKind.Animation:
                // True only on the first Begin since the deadline was last cleared; setting
                // Deadline to 0 stops later calls from requesting again.
                AnimationRequested = Deadline == NoDeadline;
                if (AnimationRequested)
                {
                    Deadline = 0;
                }
                return false;
            default:
                return false;
        }
    }
}
