using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.World;

namespace FentaTec.Game.Igi1;

/// <summary>
/// Installs the IGI-1 task types into a registry, leaving alone any name that a code task already
/// holds.
/// </summary>
public static class Igi1TaskTypes
{
    public static void Register(TaskTypeRegistry types)
    {
        // A null registry throws here, before any name is registered.
        ArgumentNullException.ThrowIfNull(types);

        // Bespoke native tasks, registered unless a code task already
        // holds the name.
        Add<Igi1AmbientAreaTask>(types, "AmbientArea");
        Add<Igi1MineFieldTask>(types, "MineField");

        // Code tasks that replace the declared forms of these task types.
        AddDeclared<Igi1AlarmControlTask>(types, "AlarmControl");
        AddDeclared<Igi1SmokeTask>(types, "Smoke");
        AddDeclared<Igi1GunTask>(types, "Gun");
    }

    /// <summary>
    /// Registers a code task over a declared task type, unless a code task
    /// already holds the name.
    /// </summary>
    private static void AddDeclared<T>(TaskTypeRegistry types, string name) where T : DeclaredTask, new()
    {
        // Only a declaration-only entry may be replaced; a name already held by a code task keeps
        // that task.
        if (types.TryGet(name, out TaskType existing) && !existing.IsDeclarationOnly)
        {
            return;
        }

        // Also runs when the name is not registered yet, so the code task is added either way.
        types.RegisterDeclared<T>(name);
    }

    private static void Add<T>(TaskTypeRegistry types, string name) where T : GameTask, new()
    {
        // Same rule as AddDeclared: only a missing or declaration-only entry is overwritten.
        if (types.TryGet(name, out TaskType existing) && !existing.IsDeclarationOnly)
        {
            return;
        }

        types.Register<T>(name);
    }
}
