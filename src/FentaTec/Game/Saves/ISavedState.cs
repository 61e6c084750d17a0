using System.Collections.Generic;

namespace FentaTec.Game.Saves;

/// <summary>
/// Save/load behaviour of a task. <see cref="ISaveStates"/> supplies it for a task.
/// </summary>
public interface ISavedState
{
    void WriteState(StateWriter writer);
    void ReadState(StateReader reader);

    /// <summary>
    /// Defaults: a state is saved on its own, not folded into its parent, and has no child parts.
    /// </summary>
    public bool IsSaved => true;

    public bool IsSavedWithParent => false;

    public IReadOnlyList<SavedPart> SavedParts => [];

    public void LoadDone() { }
}

/// <summary>One child's save record inside a lineage.</summary>
public sealed record SavedPart(string TypeName, ISavedState State, int Id = -1);
