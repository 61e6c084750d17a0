namespace FentaTec.Game.Menus;

/// <summary>
/// The pointer as the menu system sees it – screen coordinates in the 640x480 frame, and the
/// button state with derived press/release edges.
/// </summary>
/// <remarks>
/// This is engine state, not a device read: a menu item hit-tests against the last place the
/// pointer was, and the press edge lasts one update so one click drives one action.
/// </remarks>
public sealed class MenuPointer
{
    /// <summary>X in the 640x480 screen frame (0..640 where visible).</summary>
    public int X { get; private set; }

    /// <summary>Y in the 640x480 screen frame (0..480 where visible).</summary>
    public int Y { get; private set; }

    /// <summary>Whether the button is held this frame.</summary>
    public bool IsDown { get; private set; }

    /// <summary>The button went down this frame – a click to trigger.</summary>
    public bool Pressed { get; private set; }

    /// <summary>The button went up this frame.</summary>
    public bool Released { get; private set; }

    /// <summary>
    /// Sets the pointer from a host's window coordinates, converting to the 640x480 frame.
    /// </summary>
    /// <param name="screenX">Pointer X in the presentation surface.</param>
    /// <param name="screenY">Pointer Y in the presentation surface.</param>
    /// <param name="screenWidth">Presentation surface width.</param>
    /// <param name="screenHeight">Presentation surface height.</param>
    /// <param name="buttonDown">Primary-button state.</param>
    /// <param name="scale">The presentation surface's integer scale over the 640x480 frame.</param>
    public void Update(int screenX, int screenY, int screenWidth, int screenHeight, bool buttonDown, int scale = 1)
    {
        bool wasDown = IsDown;
        // A scale below 1 is treated as 1, so a zero scale cannot divide by zero.
        int factor = scale < 1 ? 1 : scale;
        // Maps the surface centre to (320, 240) and divides by scale. Example: on a 1280-wide
        // surface at scale 2, screenX 0 gives (0 - 640) / 2 + 320 = 0. Integer division truncates
        // toward zero. A pointer outside the scaled frame gives values below 0 or above 640/480.
        X = (screenX - (screenWidth >> 1)) / factor + 320;
        Y = (screenY - (screenHeight >> 1)) / factor + 240;
        IsDown = buttonDown;
        // The edges are true only on the frame the state changes. The next Update with the same
        // button state clears them, so one click triggers once.
        Pressed = buttonDown && buttonDown != wasDown;
        Released = !buttonDown && buttonDown != wasDown;
    }

    /// <summary>Sets the pointer directly, for tests and for hosts that already work in the
    /// 640x480 frame.</summary>
    public void Set(int x, int y, bool buttonDown)
    {
        // Same edge rules as Update, so a host can mix the two calls without producing a spurious
        // click.
        bool wasDown = IsDown;
        X = x;
        Y = y;
        IsDown = buttonDown;
        Pressed = buttonDown && buttonDown != wasDown;
        Released = !buttonDown && buttonDown != wasDown;
    }

    /// <summary>Releases the button, for a menu whose pointer was switched off (the keyboard took
    /// over).</summary>
    public void ClearButtons()
    {
        // All three flags are cleared together. The next Update then sees wasDown false, so a
        // button still held produces a fresh Pressed.
        IsDown = false;
        Pressed = false;
        Released = false;
    }
}
