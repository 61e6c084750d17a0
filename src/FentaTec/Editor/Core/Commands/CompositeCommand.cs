/*
 * Bundles an ordered list of commands into one change: applying runs them first to last, undoing
 * runs them last to first, and a following composite with the same name and count merges into this
 * one pair by pair.
 */
namespace FentaTec.Editor.Core.Commands;

/// <summary>Several changes, gathered so an undo takes them all back at once.</summary>
public sealed class CompositeCommand(string name, IReadOnlyList<IEditorCommand> commands) : IEditorCommand
{
    public string Name { get; } = name;

    public IReadOnlyList<IEditorCommand> Commands { get; } = commands;

    public void Apply()
    {
        foreach (var command in Commands)
        {
            command.Apply();
        }
    }

    public void Undo()
    {
        // Walks backwards so each command is undone against the state its own Apply left; with
        // three commands, Undo runs index 2, then 1, then 0.
        for (var i = Commands.Count - 1; i >= 0; i--)
        {
            Commands[i].Undo();
        }
    }

    public bool CanMerge(IEditorCommand following) =>
        following is CompositeCommand composite
        && composite.Name == Name
        && composite.Commands.Count == Commands.Count
        && Enumerable.Range(0, Commands.Count).All(i => Commands[i].CanMerge(composite.Commands[i]));

    public bool TryMerge(IEditorCommand following)
    {
        if (!CanMerge(following))
        {
            return false;
        }

        var composite = (CompositeCommand)following;

        for (var i = 0; i < Commands.Count; i++)
        {
            Commands[i].TryMerge(composite.Commands[i]);
        }

        return true;
    }
}
