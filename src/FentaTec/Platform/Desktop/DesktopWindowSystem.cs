namespace FentaTec.Platform.Desktop;

/// <summary>
/// The native windowing system behind a desktop window, which decides how a renderer reads
/// <see cref="DesktopWindowHandles"/>.
/// </summary>
public enum DesktopWindowSystem
{
    /// <summary>Win32: the display is the module instance, the window an HWND.</summary>
    Windows,

    /// <summary>Xlib: the display is the X connection, the window an X window id.</summary>
    X11,

    /// <summary>Wayland: the display is the wl_display, the window its wl_surface.</summary>
    Wayland,

    /// <summary>AppKit: no display; the window is the NSWindow.</summary>
    Cocoa,
}
