namespace FentaTec.UI.Editor.Input;

/// <summary>Anything that wants a non-default cursor sets it while hovered, and the host maps the
/// value to a platform cursor.</summary>
public enum EditorCursor
{
    /// <summary>
    /// The default, used when nothing hovered sets a cursor.
    /// </summary>
    Arrow,

    Text,

    Hand,

    /// <summary>Splitter.</summary>
    ResizeHorizontal,

    /// <summary>Splitter.</summary>
    ResizeVertical,

    /// <summary>
    /// For dragging something as a whole.
    /// </summary>
    Move,
}
