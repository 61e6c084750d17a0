using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Level;

namespace FentaTec.Game.Igi2;

/// <summary>
/// Base for IGI-2 mission tasks. A typed task overrides <see cref="Run(Igi2LevelRun)"/> against a
/// vocabulary on <see cref="Igi2LevelRun"/>; the sealed base narrows the reference for the
/// rest - if the dispatcher hands a task to a carrier that is not a mission run, only the task's
/// children are run.
/// </summary>
public abstract class Igi2Task : TickedTask
{
    /// <inheritdoc />
    public sealed override void Run(LevelRun level)
    {
        // A null level throws instead of silently falling through to RunChildren.
        ArgumentNullException.ThrowIfNull(level);
        if (level is Igi2LevelRun run)
        {
            Run(run);
            return;
        }

        // A non-mission carrier never reaches the typed override, so that override's work is
        // skipped and only the children run.
        level.RunChildren(this);
    }

    /// <summary>Runs the task against its mission's vocabulary.</summary>
    public virtual void Run(Igi2LevelRun level)
    {
    }
}
