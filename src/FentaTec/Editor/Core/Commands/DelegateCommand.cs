namespace FentaTec.Editor.Core.Commands;

/// <summary>
/// A change described by the actions that do and undo it.
/// </summary>
public sealed class DelegateCommand(string name, Action apply, Action undo) : IEditorCommand
{
    /// <summary>
    /// Takes no part in merging; the interface's defaults always return false.
    /// </summary>
    public string Name { get; } = name;

    public void Apply() => apply();

    public void Undo() => undo();
}
