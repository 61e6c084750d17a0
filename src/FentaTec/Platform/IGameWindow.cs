using System;
using System.Collections.Generic;
using FentaTec.Input;

namespace FentaTec.Platform;

/// <summary>
/// Raised when the window changes size. Carries the new client-area dimensions.
/// </summary>
public sealed class WindowResizedEventArgs : EventArgs
{
    public WindowResizedEventArgs(int width, int height)
    {
        // Stores the new client-area size as given; nothing here rejects zero or negative values,
        // so handlers should check before dividing by them.
        Width = width;
        Height = height;
    }

    public int Width { get; }

    public int Height { get; }
}

/// <summary>
/// A single game window owned by the engine. The porting target is the legacy
/// <c>OS_createWindow</c> / <c>OS_toggleWindowReso</c> pair, which together
/// spawned an HWND, queried supported display modes, and switched between
/// windowed and exclusive-fullscreen reso. The new contract has no Win32 surface.
/// </summary>
public interface IGameWindow : IDisposable
{
    /// <summary>
    /// Raised when the user resizes the window (drag, fullscreen switch).
    /// </summary>
    event EventHandler<WindowResizedEventArgs>? Resized;

    /// <summary>
    /// Raised when the user requests close (X button, Alt+F4).
    /// </summary>
    event EventHandler? CloseRequested;

    /// <summary>
    /// Settable at any time, unlike Width and Height, which change only through Resize.
    /// </summary>
    string Title { get; set; }

    int Width { get; }

    int Height { get; }

    /// <summary>
    /// Assigning a mode is expected to raise Resized when the client area changes, as with a
    /// fullscreen switch.
    /// </summary>
    WindowMode Mode { get; set; }

    /// <summary>
    /// Refresh rate (Hz) for fullscreen modes. 0 means "borderless / desktop".
    /// </summary>
    int RefreshRate { get; }

    /// <summary>
    /// Render scale mode. Defaults to 0; the default implementation ignores writes.
    /// </summary>
    int RenderScaleMode
    {
        // Default interface member: implementations that do not override it always report 0 and
        // drop every assignment.
        get => 0;
        set { }
    }

    bool CursorVisible { get; set; }

    /// <summary>
    /// When set, mouse cursor is locked to the window for relative-mouse mode.
    /// </summary>
    bool CursorLocked { get; set; }

    /// <summary>
    /// Clipboard accessor; replaces Win32 clipboard calls.
    /// </summary>
    string ClipboardText { get; set; }

    /// <summary>
    /// Both fullscreen kinds count as fullscreen here; only Windowed yields false, so any new
    /// WindowMode value would also read as fullscreen.
    /// </summary>
    bool IsFullscreen => Mode != WindowMode.Windowed;

    bool IsFocused { get; }

    /// <summary>
    /// Meant to be polled by the main loop alongside CloseRequested to decide when to stop pumping
    /// events.
    /// </summary>
    bool IsClosing { get; }

    /// <summary>
    /// Enumerates display modes the platform supports. Replaces the legacy
    /// <c>OS_getSupportedDisplayModes (WIN/OSWindow.cpp:499)</c> which walked
    /// EnumDisplaySettingsEx. Native uses these to build the
    /// resolution-list for the options menu.
    /// </summary>
    IReadOnlyList<(int width, int height, int bpp)> GetDisplayModes();

    /// <summary>
    /// Resize the window. For fullscreen, switches display modes.
    /// For windowed, updates the inner client area.
    /// </summary>
    void Resize(int width, int height);

    /// <summary>
    /// Live input snapshot. Implementations must hand back the same
    /// <see cref="InputState"/> instance every call — populating it in
    /// place with the latest keyboard/mouse/gamepad sample.
    /// </summary>
    InputState Input { get; }

    /// <summary>
    /// How many physical pixels make one layout pixel: 1 on a desktop display, more on a dense
    /// screen. Layout that must stay readable scales by it.
    /// </summary>
    float PixelDensity => 1f;

    /// <summary>
    /// The margins, in pixels, the system keeps for itself around the client area (a notch, a
    /// rounded corner, a gesture bar); none on a desktop window.
    /// </summary>
    (float Left, float Top, float Right, float Bottom) SafeInsets => default;

    /// <summary>
    /// How far, in pixels, an on-screen keyboard covers the bottom of the client area while text is
    /// being entered; none where typing comes from a real keyboard.
    /// </summary>
    float TextEntryInset => 0f;

    /// <summary>
    /// Holds the platform's text input while a field takes typing: an on-screen keyboard where
    /// there is one. A desktop window takes typed characters anyway, so it does nothing here.
    /// </summary>
    void SetTextEntry(bool active) { }

    /// <summary>
    /// Offers a line of text input seeded with <paramref name="seed"/>, or takes it away with
    /// null. A desktop window, whose keyboard types into the game, does nothing here.
    /// </summary>
    void SetTextLine(string? seed) { }

    /// <summary>
    /// The area of the client area whose touch opens the text line, or none. Only a touch screen
    /// has a use for it.
    /// </summary>
    void SetTextTrigger((float X, float Y, float Width, float Height)? area) { }

    /// <summary>
    /// Turns the device's motion sensors on for aiming by tilting it, or off. A desktop window has
    /// none, so it does nothing here.
    /// </summary>
    void SetMotionSensors(bool enabled) { }

    /// <summary>
    /// Open the window and become visible. Replaces
    /// <c>OSWin_Window::open (WIN/OSWindow.cpp:255)</c>.
    /// </summary>
    void Show();

    /// <summary>
    /// Pump the platform message queue once. Replaces
    /// <c>TranslateMessage / DispatchMessage</c>.
    /// </summary>
    void PumpEvents();

    /// <summary>
    /// Close the window. Implicit via <see cref="IDisposable.Dispose"/> as well.
    /// </summary>
    void Close();
}
