namespace FentaTec.Editor.Core.Commands;

/// <summary>One change somewhere in the document, that the history can redo and undo.</summary>
public interface IEditorCommand
{
    /// <summary>The change in words, for the Edit menu.</summary>
    string Name { get; }

    /// <summary>Does the change.</summary>
    void Apply();

    /// <summary>Takes the change back, restoring what was there before.</summary>
    void Undo();

    /// <summary>Absorbs what follows when it is a continuation of this one, so both undo as one.</summary>
    public bool TryMerge(IEditorCommand following) => false;

    /// <summary>Whether what follows could be absorbed by this one.</summary>
    public bool CanMerge(IEditorCommand following) => false;
}
