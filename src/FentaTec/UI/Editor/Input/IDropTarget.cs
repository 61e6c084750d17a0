using FentaTec.UI.Layout;

namespace FentaTec.UI.Editor.Input;

/// <summary>Anything within reach of a drag — a timeline, the layer list's gutter, a graph
/// canvas.</summary>
public interface IDropTarget
{
    /// <summary>
    /// Checked before DragOver and Drop are called for a given drag.
    /// </summary>
    bool CanDrop(DragDropData drag);
    /// <summary>
    /// The point is in the same UiVec2 space that Drop receives.
    /// </summary>
    void DragOver(DragDropData drag, UiVec2 point);
    void Drop(DragDropData drag, UiVec2 point);
}
