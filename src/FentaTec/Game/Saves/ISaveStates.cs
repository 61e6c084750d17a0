using System.Collections.Generic;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Saves;

/// <summary>
/// Save/load answers for each task class. An absent answer means no state and no children.
/// </summary>
public interface ISaveStates
{
    /// <summary>
    /// Default: a task answers for itself only when it implements ISavedState; otherwise it has no
    /// state and no parts.
    /// </summary>
    public ISavedState? StateOf(GameTask task) => task as ISavedState;

    public IReadOnlyList<SavedPart> PartsOf(GameTask task) => StateOf(task)?.SavedParts ?? [];

    /// <summary>Whether a listed part is present.</summary>
    public bool IsPresent(GameTask task) => true;

    /// <summary>A part with no task of its own is reconstructed before it is defined onto its parent.</summary>
    public ISavedState? Recreate(GameTask parent, string typeName, int id) => null;
}

/// <summary>The default save/load answers for every task class.</summary>
public sealed class TaskSaveStates : ISaveStates
{
    /// <summary>
    /// Relies entirely on the interface defaults; overriding classes change answers per task class.
    /// </summary>
    public TaskSaveStates() { }
}
