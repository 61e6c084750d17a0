/*
 * A declared task that a level runs directly through ILevelTicked, with a typed lookup of its
 * declared values.
 */
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Level;

public abstract class DeclaredLevelTask : DeclaredTask, ILevelTicked
{
    public abstract void Run(LevelRun level);

    protected T Declared<T>(string name, T fallback)
    {
        // Returns the fallback both when the name is absent and when its value is not a T, such as
        // a stored int read as a string.
        return TryGetValue(name, out object? value) && value is T typed ? typed : fallback;
    }
}
