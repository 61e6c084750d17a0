/*
 * A game task that a level runs through ILevelTicked; its Run does nothing unless a subclass
 * overrides it.
 */
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Level;

public abstract class TickedTask : GameTask, ILevelTicked
{
    public virtual void Run(LevelRun level)
    {
    }
}
