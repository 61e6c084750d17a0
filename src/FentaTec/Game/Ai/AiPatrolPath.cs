using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Ai;

/// <summary>One patrol path as the map declares it.</summary>
/// <remarks>
/// Kept separate from a <c>PatrolPathTask</c> so that its steps stay available after the map's
/// root task is gone.
/// </remarks>
public sealed class AiPatrolPath
{
    private readonly AiPatrolCommand[] _commands;

    public AiPatrolPath(int id, IEnumerable<AiPatrolCommand> commands)
    {
        ArgumentNullException.ThrowIfNull(commands);

        Id = id;
        // Copied so that later changes to the source sequence do not reach the path.
        _commands = commands.ToArray();
    }

    /// <summary>The id a <c>PATROLPATH</c> prefab asks to patrol.</summary>
    public int Id { get; }

    public IReadOnlyList<AiPatrolCommand> Commands => _commands;

    /// <summary>The first End step, or <c>-1</c>.</summary>
    public int EndIndex
    {
        get
        {
            for (int i = 0; i < _commands.Length; i++)
            {
                if (_commands[i].Kind == AiPatrolCommandKind.End)
                {
                    return i;
                }
            }

            return -1;
        }
    }

    /// <summary>True where every step is one a human could be made to do.</summary>
    public bool IsWalkableByAHuman =>
        Array.TrueForAll(_commands, c => c.Kind == AiPatrolCommandKind.End
                                         || c.Kind.IsExecutableByAHuman());

    public override string ToString() => $"PatrolPath {Id} ({_commands.Length} command(s))";
}
