using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Ai.Runtime;

/// <summary>
/// One human's cursor into a patrol path.
/// </summary>
public sealed class Igi2PatrolControl
{
    /// <summary>
    /// Gets the path, or <see langword="null"/> for an empty control.
    /// </summary>
    public Igi2PatrolPathTask? Path { get; private set; }

    /// <summary>
    /// Gets the command the human is executing.
    /// </summary>
    public Igi2PatrolPathCommandTask? Current { get; private set; }

    /// <summary>
    /// Gets the last End command scanned past.
    /// </summary>
    public Igi2PatrolPathCommandTask? LastEnd { get; private set; }

    /// <summary>
    /// Gets or sets whether the human patrols crouching.
    /// </summary>
    public bool IsCrouch { get; set; }

    /// <summary>
    /// Gets or sets whether the human walks rather than runs.
    /// </summary>
    public bool IsWalk { get; set; }

    /// <summary>
    /// Gets or sets the command the script deliberately asked for next, or -1.
    /// </summary>
    public int UserModify { get; set; } = -1;

    /// <summary>
    /// Gets the command after the current one.
    /// </summary>
    public Igi2PatrolPathCommandTask? Next
    {
        get
        {
            // An empty control has no current command and no following one.
            if (Path is null || Current is null)
            {
                return null;
            }

            var commands = Path.Commands;
            var currentIndex = IndexOf(commands, Current);

            // Inside the path the next command is the one that follows; past its last command it
            // wraps back to the last End passed, or to the first command when no End has been
            // passed.
            if (currentIndex >= 0 && currentIndex + 1 < commands.Count)
            {
                return commands[currentIndex + 1];
            }

            var next = LastEnd;

            if (next is null)
            {
                if (commands.Count <= 0)
                {
                    return null;
                }

                next = commands[0];
            }

            return next;
        }
    }

    /// <summary>
    /// Points the control at a path, scanning past End commands to the offset.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="offset">The command offset to stop at.</param>
    public void Init(Igi2PatrolPathTask? path, int offset)
    {
        // A missing or empty path empties the control.
        if (path is null || path.Commands.Count <= 0)
        {
            // Current, LastEnd and the flags are left untouched here, so only Path tells that the
            // control is empty.
            Path = null;
            return;
        }

        Path = path;
        LastEnd = null;
        IsWalk = true;
        IsCrouch = false;
        UserModify = -1;

        // An offset past the end of the path leaves Current null.
        Current = ScanToOffset(offset);
        // Landing exactly on an End steps past it, so the human starts on a real command.
        if (Current?.Command == Igi2PatrolCommand.End)
        {
            LastEnd = Current;
            Current = Next;
        }
    }

    /// <summary>
    /// Points the control back at a saved spot in its path.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="currentId">The id of the current command, or -1.</param>
    /// <param name="lastEndId">The id of the last End command scanned past, or -1.</param>
    public void Restore(Igi2PatrolPathTask path, int currentId, int lastEndId)
    {
        ArgumentNullException.ThrowIfNull(path);

        Path = path;
        // An unknown current id falls back to the first command, and an unknown last-End id falls
        // back to null.
        Current = path.Commands.FirstOrDefault(command => command.Id == currentId) ?? (path.Commands.Count > 0 ? path.Commands[0] : null);
        LastEnd = lastEndId < 0 ? null : path.Commands.FirstOrDefault(command => command.Id == lastEndId);
        UserModify = -1;
    }

    // Counts commands from the top until the cut-off, remembering the last End passed.
    private Igi2PatrolPathCommandTask? ScanToOffset(int offset)
    {
        var commands = Path!.Commands;

        for (var index = 0; index < commands.Count; index++)
        {
            // An offset of zero or less stops on the first command without recording any End.
            if (index >= offset)
            {
                return commands[index];
            }

            if (commands[index].Command == Igi2PatrolCommand.End)
            {
                LastEnd = commands[index];
            }
        }

        return null;
    }

    /// <summary>
    /// Advances the control to the next command, wrapping Ends around.
    /// </summary>
    public void StepForward()
    {
        // Stepping an empty control does nothing.
        if (Next is not { } next)
        {
            return;
        }

        if (next.Command == Igi2PatrolCommand.End)
        {
            // Meeting the same End again moves on past it too, so a path whose only way back is
            // that End loops.
            LastEnd = next;
            Current = next;

            var commands = Path!.Commands;
            var nextIndex = IndexOf(commands, next);

            // When the End is the last command, the control rests on the End itself.
            if (nextIndex < 0 || nextIndex + 1 >= commands.Count)
            {
                return;
            }

            next = commands[nextIndex + 1];

            // A level never carries End,End.
            if (next.Command == Igi2PatrolCommand.End)
            {
                throw new EngineFatalException("END command following END command");
            }
        }

        // After an End the control moves on to the command that follows it, so each End is passed
        // in a single step.
        Current = next;
    }

    private static int IndexOf(IReadOnlyList<Igi2PatrolPathCommandTask> commands, Igi2PatrolPathCommandTask command)
    {
        for (var index = 0; index < commands.Count; index++)
        {
            // Commands are matched by reference, so equal-looking copies are not found.
            if (ReferenceEquals(commands[index], command))
            {
                return index;
            }
        }

        return -1;
    }
}
