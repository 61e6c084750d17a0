using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Flow;

/// <summary>
/// One objective slot of a <see cref="DefineComputerObjectiveTask"/>: the text it shows, the task
/// whose position it points at, and the expressions that complete or fail it.
/// </summary>
public sealed class ComputerObjective
{
    public string TextResource { get; set; } = string.Empty;

    /// <summary>The id of the task the objective points at; negative for none.</summary>
    public int LinkToPosition { get; set; } = -1;

    public string CompleteExpression { get; set; } = string.Empty;

    public string FailedExpression { get; set; } = string.Empty;

    /// <summary>Whether the complete expression held when the definition last ran.</summary>
    public bool IsComplete { get; internal set; }

    /// <summary>Whether the failed expression held when the definition last ran.</summary>
    public bool IsFailed { get; internal set; }

    /// <summary>
    /// The compiled expressions, built on the definition's first run; later edits to the texts take
    /// no effect after that.
    /// </summary>
    internal LevelExpression? Complete { get; set; }

    internal LevelExpression? Failed { get; set; }
}
