namespace FentaTec.UI;

/// <summary>An element the mouse wheel scrolls when the pointer is over it.</summary>
public interface IWheelScrollable
{
    /// <summary>
    /// Scrolls by <paramref name="notches"/> wheel notches, positive towards the top; false when the
    /// element has nothing to scroll, so the wheel passes to its ancestors.
    /// </summary>
    bool ScrollByWheel(float notches);
}
