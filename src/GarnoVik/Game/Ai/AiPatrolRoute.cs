namespace GarnoVik.Game.Ai;

/// <summary>
/// The state of a patrol in motion: the path the AI follows, and what it remembers between one command
/// and the next. It spends ticks rather than time, which is why it lives here and nowhere else:
/// both the game and an inspector walk a path slot by slot, and only the game's clock turns a
/// <see cref="AiPatrolCommandKind.Delay"/>'s operand into ticks.
/// </summary>
public sealed class AiPatrolRoute
{
    /// <summary>The byte size of the engine's own route state.</summary>
    public const int Size = 0x1c;

    /// <summary>How far round the height axis, in radians, a look counts as reached: Pi/60.</summary>
    public const float LookAtToleranceRadians = 0.05235988f;

    /// <summary>
    /// The <i>deadline</i> sentinel: nothing pending, and so the value every freshly set command resets
    /// it to (<c>doc/analysis/SCRIPTED_AI.md</c> §18.2).
    /// </summary>
    public const int NoDeadline = -1;

    /// <summary>
    /// An index's sentinel: the start is unset, nothing movement-like has run yet, or there is
    /// nowhere to return to.
    /// </summary>
    public const int NoCommand = -1;

    private AiPatrolRoute(AiPatrolPath path)
    {
        this.Path = path;
    }

    /// <summary>The index of the command the route is at, which the next one is judged from.</summary>
    public int CurrentIndex { get; private set; } = NoCommand;

    /// <summary>The index of the End the route wraps around to, or <see cref="NoCommand"/> while none has been passed.</summary>
    public int EndIndex { get; private set; } = NoCommand;

    /// <summary>
    /// The index of the most recent movement command.
    /// </summary>
    public int LastMoveIndex { get; private set; } = NoCommand;

    /// <summary>
    /// The index of the movement command before <see cref="LastMoveIndex"/>.
    /// </summary>
    public int PreviousMoveIndex { get; private set; } = NoCommand;

    /// <summary>Whether the path's most recent movement command was a Walk To rather than a Run To.</summary>
    public bool IsWalking { get; private set; } = true;

    /// <summary>Whether the route has run out of commands.</summary>
    public bool HasStopped { get; private set; }

    /// <summary>Whether the current Animation asked for its animation on this tick.</summary>
    public bool AnimationRequested { get; private set; }

    /// <summary>The tick a Delay is to end at, or <see cref="NoDeadline"/> while none is pending.</summary>
    public int Deadline { get; private set; } = NoDeadline;

    /// <summary>The path being read.</summary>
    public AiPatrolPath Path { get; }

    /// <summary>Whether the character is crouching now.</summary>
    public bool IsCrouching { get; private set; }

    /// <summary>The command the route would move on to, or <see langword="null"/> when there is none.</summary>
    public AiPatrolCommand? Next
    {
        get
        {
            var next = this.Peek();
            if (next < 0)
            {
                return null;
            }

            return this.Path.Commands[next];
        }
    }

    /// <summary>The command the route is at, or <see langword="null"/> when its index lies outside the path.</summary>
    public AiPatrolCommand? Current
    {
        get
        {
            if (this.CurrentIndex < 0 || this.CurrentIndex >= this.Path.Commands.Count)
            {
                return null;
            }

            return this.Path.Commands[this.CurrentIndex];
        }
    }

    /// <summary>
    /// Sets the route up at a command slot, remembering the movement commands and the End passed on the
    /// way there. Returns <see langword="null"/> when the slot lies at or past the path's end; a start on
    /// an End moves on to the command that follows it, or returns <see langword="null"/> when there is none.
    /// </summary>
    public static AiPatrolRoute? Start(AiPatrolPath path, int startIndex = 0)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentOutOfRangeException.ThrowIfNegative(startIndex);
        var route = new AiPatrolRoute(path);

        var slot = 0;
        // The loop walks only the slots before the start, recording the last movement command and
        // the last End seen on the way to it.
        for (; slot < path.Commands.Count && slot < startIndex; slot++)
        {
            var kind = path.Commands[slot].Kind;
            if (kind.IsMovement())
            {
                route.LastMoveIndex = slot;
            }
            else if (kind == AiPatrolCommandKind.End)
            {
                route.EndIndex = slot;
            }
        }

        // A start at or past the command count has no command to stand on. An empty path always
        // ends here.
        if (slot >= path.Commands.Count)
        {
            return null;
        }

        route.CurrentIndex = slot;

        // A start on an End makes it the wrap target and begins at the command after it.
        if (path.Commands[slot].Kind == AiPatrolCommandKind.End)
        {
            // Peek runs after CurrentIndex has been set to the End, so it looks from the End
            // itself; an End in the last slot would lead back to itself, so there is no route.
            route.EndIndex = slot;
            var next = route.Peek();
            if (next == NoCommand || next == slot)
            {
                return null;
            }

            route.CurrentIndex = next;
        }

        return route;
    }

    /// <summary>
    /// Moves on to the next command.
    /// Returns <see langword="false"/> when the route has run out, which also sets <see cref="HasStopped"/>.
    /// Beginning that command is the caller's, since clocks and poses do not belong to the route.
    /// </summary>
    /// <remarks>
    /// Mirrors the engine's step (<c>doc/analysis/SCRIPTED_AI.md</c> §19.3).
    /// </remarks>
    public bool Advance()
    {
        // Every step clears the deadline first, so the next Delay sets a fresh one and the next
        // Animation asks for its animation again.
        this.Deadline = NoDeadline;

        var next = this.Peek();
        if (next == NoCommand)
        {
            this.HasStopped = true;
            return false;
        }

        var kind = this.Path.Commands[next].Kind;
        if (kind == AiPatrolCommandKind.End)
        {
            // The End ahead, new or the one the route wraps back to, becomes the point the path
            // wraps around to, and the route steps past it, so the commands after it repeat.
            var previous = next;
            this.CurrentIndex = next;
            this.EndIndex = next;

            next = this.Peek();
            // next == previous happens when the End is the last slot and is its own wrap target.
            // That would loop in place forever, so the route stops.
            if (next == NoCommand || next == previous)
            {
                this.HasStopped = true;
                return false;
            }

            kind = this.Path.Commands[next].Kind;

            // Two Ends in a row leave nothing to do between them, so the route stops instead of
            // wrapping from one to the other.
            if (kind == AiPatrolCommandKind.End)
            {
                this.HasStopped = true;
                return false;
            }
        }

        if (kind.IsMovement())
        {
            // The previous-move slot is shifted before the last-move slot is overwritten. If the
            // order were swapped, both would hold the same index.
            this.PreviousMoveIndex = this.LastMoveIndex;
            this.LastMoveIndex = next;
        }

        this.CurrentIndex = next;
        return true;
    }

    private int Peek()
    {
        // The next slot, while there is one.
        if (this.CurrentIndex >= 0 && this.CurrentIndex + 1 < this.Path.Commands.Count)
        {
            // Example: in a path of 5 slots, slot 3 gives 4, and slot 4 falls through to the wrap.
            return this.CurrentIndex + 1;
        }

        // Past the last slot, back to the End the route wraps around to.
        if (this.EndIndex != NoCommand)
        {
            return this.EndIndex;
        }

        // With no End seen, back to the start.
        return this.Path.Commands.Count > 0 ? 0 : NoCommand;
    }

    /// <summary>
    /// Sets the current command going for this tick: the pose and the clock.
    /// Returns <see langword="true"/> when the command is done and the route may advance this tick: a Crouch
    /// at once, a Delay once its deadline has passed.
    /// </summary>
    public bool Begin(int tick)
    {
        // Nothing to begin when the current index lies outside the path.
        if (this.Current is not { } command)
        {
            return false;
        }

        switch (command.Kind)
        {
            case AiPatrolCommandKind.WalkTo:
                this.IsCrouching = false;
                this.IsWalking = true;
                return false;

            case AiPatrolCommandKind.RunTo:
                this.IsCrouching = false;
                this.IsWalking = false;
                return false;

            case AiPatrolCommandKind.Crouch:
                this.IsCrouching = true;
                return true;

            // The deadline is set on the first tick and kept until Advance resets it.
            case AiPatrolCommandKind.Delay:
                if (this.Deadline == NoDeadline)
                {
                    // Example: an operand of 500 read at tick 1000 gives a deadline of 1500. The
                    // operand is added to ticks as it stands, with no unit conversion.
                    this.Deadline = command.Operand + tick;
                }

                // The comparison is strict, so a Delay ends on the first tick after the deadline.
                // That is one tick later than a >= test would give.
                return tick > this.Deadline;

            // Only the first tick requests the animation; the deadline marks it as requested.
            case AiPatrolCommandKind.Animation:
                // The value is 0 rather than a real tick. It only has to differ from NoDeadline,
                // and Advance clears it again.
                this.AnimationRequested = this.Deadline == NoDeadline;
                if (this.AnimationRequested)
                {
                    this.Deadline = 0;
                }

                return false;

            default:
                return false;
        }
    }
}
