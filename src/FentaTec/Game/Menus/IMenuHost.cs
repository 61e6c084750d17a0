using System.Collections.Generic;

namespace FentaTec.Game.Menus;

/// <summary>
/// What the menu model needs from its backend: pointer state, input events, window
/// preparation, drawing, sounds and leaving the menus. The host owns when input is gathered
/// and when surfaces are sent to the renderer, so the model works under any backend.
/// </summary>
public interface IMenuHost
{
    /// <summary>
    /// Reads the pointer state since the last poll, leaving the button state and the position
    /// in <paramref name="x"/> / <paramref name="y"/>.
    /// </summary>
    /// <returns>False when there is no pointer at all.</returns>
    bool TryGetPointer(out int x, out int y, out bool buttonDown);

    /// <summary>The host-observed input that belongs to screen navigation, in order.</summary>
    /// <remarks>One event corresponds to one keystroke; a held key must not repeat it.</remarks>
    IEnumerable<MenuInputEvent> DrainEvents();

    /// <summary>Prepares a window before it is drawn.</summary>
    void PrepareWindow(MenuWindowTask window);

    /// <summary>Draws the finished screen.</summary>
    void DrawScreen(MenuScreenTask screen);

    /// <summary>Draws an active dialog over the finished frame at the given alpha.</summary>
    void DrawPopup(DialogWindowTask popup, int alpha);

    /// <summary>Draws the mouse pointer at the given screen position, after everything else.</summary>
    void DrawPointer(int x, int y);

    /// <summary>Plays a menu sound by name.</summary>
    void PlaySound(string name);

    /// <summary>Ends the menus and continues with the given state.</summary>
    void LeaveMenus(MenuManagerState state);

    /// <summary>The printable characters typed since the last poll, in order.</summary>
    IEnumerable<char> DrainTypedText() => System.Array.Empty<char>();

    /// <summary>Whether a key is currently down, by raw scan code.</summary>
    bool IsKeyDown(int scanCode) => false;

    /// <summary>The current mouse-button mask.</summary>
    int MouseButtons => 0;
}
