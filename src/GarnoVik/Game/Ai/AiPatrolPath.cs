namespace GarnoVik.Game.Ai;

/// <summary>
/// One patrol path, reconstructed from the task tree: the writable form of an <c>AIPatrolData</c> body
/// (<c>doc/analysis/SCRIPTED_AI.md</c> §17).
/// </summary>
public sealed class AiPatrolPath
{
    /// <summary>
    /// Copied once in the constructor, so the path never changes after it is built and a later
    /// change to the source sequence has no effect on it.
    /// </summary>
    private readonly AiPatrolCommand[] _commands;

    /// <param name="id">The path's <c>TaskID</c>, which is how a character names it.</param>
    /// <param name="commands">The commands in slot order, exactly as the gathering task's children stand.</param>
    public AiPatrolPath(int id, IEnumerable<AiPatrolCommand> commands)
    {
        ArgumentNullException.ThrowIfNull(commands);
        this.Id = id;
        // ToArray copies the commands here, which also runs a lazy source such as the registry's
        // iterator once and only once.
        this._commands = commands.ToArray();
    }

    /// <summary>The path's <c>TaskID</c>, which is how a character names it.</summary>
    public int Id { get; }

    /// <summary>
    /// The commands in slot order, exactly as the gathering task's children stand. A command slot
    /// whose type is not the PatrolPath one is already gone: the engine reads it with a
    /// <c>DYNAMIC_CAST</c> and treats a miss as a dead slot
    /// (<c>doc/analysis/SCRIPTED_AI.md</c> §17.9).
    /// </summary>
    public IReadOnlyList<AiPatrolCommand> Commands => this._commands;

    /// <summary>
    /// The slot of the first <see cref="AiPatrolCommandKind.End"/>, the one a movement command
    /// pointed at with Step 0 walks to, or <c>-1</c>. A path that runs off its last command with
    /// none of them wraps around here (<c>doc/analysis/SCRIPTED_AI.md</c> §17.9).
    /// </summary>
    public int EndIndex
    {
        get
        {
            // This is a linear scan on every read. It returns the first End only, so a later End
            // is never the one a Step 0 move is aimed at.
            for (var i = 0; i < this._commands.Length; i++)
            {
                if (this._commands[i].Kind == AiPatrolCommandKind.End)
                {
                    return i;
                }
            }

            // -1 is the value for a path with no End at all. Callers compare against it, so it
            // must not change to another value.
            return -1;
        }
    }

    /// <summary>
    /// Whether the path is a patrol a mission maker's tool could have written
    /// (<c>doc/analysis/SCRIPTED_AI.md</c> §17.7): nothing that tool cannot. A path outside that is a task
    /// sequence, still walked (<c>doc/analysis/SCRIPTED_AI.md</c> §17.1), but anything reading this as
    /// written would get a wrong answer from it.
    /// </summary>
    public bool IsWalkableByAHuman => Array.TrueForAll(
        this._commands,
        static c => c.Kind is AiPatrolCommandKind.End || c.Kind.IsExecutableByAHuman());

    /// <summary>A one-line description: the path's number and its command count.</summary>
    public override string ToString() => $"PatrolPath {this.Id} ({this._commands.Length} command(s))";
}
