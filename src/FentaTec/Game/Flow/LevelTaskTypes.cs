/*
 * Registers the task types the game shares, EditVariable and LevelTimer, into a TaskTypeRegistry
 * through two generic helpers.
 */
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Flow;

/// <summary>
/// Registers task types shared by the game.
/// </summary>
public static class LevelTaskTypes
{
    public static void RegisterShared(TaskTypeRegistry types)
    {
        ArgumentNullException.ThrowIfNull(types);

        Add<EditVariableTask>(types, "EditVariable");
        Add<LevelTimerTask>(types, "LevelTimer");
    }

    public static void AddDeclared<T>(TaskTypeRegistry types, string name)
        where T : DeclaredTask, new()
    {
        if (types.TryGet(name, out var existing) && !existing.IsDeclarationOnly) return;

        types.RegisterDeclared<T>(name);
    }

    public static void Add<T>(TaskTypeRegistry types, string name)
        where T : GameTask, new()
    {
        // An existing name blocks registration only when its entry is a full type; a missing or
        // declaration-only entry falls through to Register.
        if (types.TryGet(name, out var existing) && !existing.IsDeclarationOnly) return;

        types.Register<T>(name);
    }
}
