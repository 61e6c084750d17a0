using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Level;

/// <summary>
/// What runs a task of type <typeparamref name="T"/> each tick in its place, set on the task by the
/// mission that owns it.
/// </summary>
public interface ITaskRun<in T>
    where T : GameTask
{
    void Run(T task, LevelRun level);
}
