/*
 * Casts a level task to its expected class and returns true on success. On failure it throws
 * InvalidOperationException, so it never returns false. The level argument is only checked for
 * null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;

namespace FentaTec.Game.Level;

public static class LevelTaskClass
{
    public static bool TryAs<T>(GameTask task, LevelRun level, [NotNullWhen(true)] out T? typed)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(level);
        typed = task as T;
        if (typed is not null)
        {
            return true;
        }

        // The message names the task and the wanted type.
        throw new InvalidOperationException(
            task.Name + " was made without its class (" + typeof(T).Name
            + "); a level's loader registers the level task types before it loads.");
    }
}
