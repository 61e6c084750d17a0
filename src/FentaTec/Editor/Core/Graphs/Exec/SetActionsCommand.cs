using FentaTec.Editor.Core.Commands;

namespace FentaTec.Editor.Core.Graphs.Exec;

/// <summary>
/// Swaps the action layer between two snapshots as one undoable step and notifies the layout.
/// </summary>
public sealed class SetActionsCommand : IEditorCommand
{
    private string _name;
    private GraphLayout _layout;
    private ExecLayerState _before;
    private ExecLayerState _after;

    public SetActionsCommand(string name, GraphLayout layout, ExecLayerState before, ExecLayerState after)
    {
        _name = name;
        _layout = layout;
        _before = before;
        _after = after;
    }

    public string Name => _name;

    public void Apply()
    {
        // Layout is notified after every swap, in both directions, so views redraw on undo as well
        // as apply.
        _after.Into(_layout.Actions);
        _layout.NotifyChanged();
    }

    public void Undo()
    {
        _before.Into(_layout.Actions);
        _layout.NotifyChanged();
    }
}
