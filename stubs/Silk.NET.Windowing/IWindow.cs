// Stands in for the Silk.NET.Windowing package, which NuGet does not serve here: it hands each call on
// to GLFW (libglfw.so.3, Debian's libglfw3) through P/Invoke.

using Silk.NET.Core.Contexts;
using Silk.NET.Maths;

namespace Silk.NET.Windowing;

/// <summary>A surface the platform draws and delivers events for.</summary>
public interface IView : IGLContextSource, IVkSurfaceSource, INativeWindowSource, IDisposable
{
    /// <summary>The platform's handle for the view (a GLFWwindow*); zero before <see cref="Initialize"/>.</summary>
    nint Handle { get; }

    /// <summary>The drawable size in pixels.</summary>
    Vector2D<int> FramebufferSize { get; }

    /// <summary>True once the user asked to close, or <see cref="Close"/> was called.</summary>
    bool IsClosing { get; }

    /// <summary>Raised with the new client-area size when the view is resized.</summary>
    event Action<Vector2D<int>>? Resize;

    /// <summary>Raised with true when the view gains keyboard focus and false when it loses it.</summary>
    event Action<bool>? FocusChanged;

    /// <summary>Creates the native window (and its context) from the options.</summary>
    void Initialize();

    /// <summary>Processes the queued platform events, raising the view's and its input's events.</summary>
    void DoEvents();

    /// <summary>Marks the view closing and hides it; it is destroyed by <see cref="IDisposable.Dispose"/>.</summary>
    void Close();
}

/// <summary>A top-level window.</summary>
public interface IWindow : IView
{
    string Title { get; set; }

    /// <summary>The client-area size in screen coordinates.</summary>
    Vector2D<int> Size { get; set; }

    /// <summary>The client area's top-left corner on the desktop.</summary>
    Vector2D<int> Position { get; set; }

    bool IsVisible { get; set; }

    WindowState WindowState { get; set; }

    WindowBorder WindowBorder { get; set; }

    /// <summary>The mode <see cref="WindowState.Fullscreen"/> switches the monitor to; unknown parts keep the monitor's.</summary>
    VideoMode VideoMode { get; set; }

    /// <summary>The monitor the window is fullscreen on, or else the one its centre is over; null with no monitor.</summary>
    IMonitor? Monitor { get; }

    /// <summary>Raised when the user asks the window to close (close button, Alt+F4).</summary>
    event Action? Closing;
}

/// <summary>A connected display.</summary>
public interface IMonitor
{
    /// <summary>The monitor's area on the desktop at its current mode.</summary>
    Rectangle<int> Bounds { get; }

    /// <summary>The monitor's current mode.</summary>
    VideoMode VideoMode { get; }

    /// <summary>Every mode the monitor supports.</summary>
    IEnumerable<VideoMode> GetAllVideoModes();
}

/// <summary>Makes windows.</summary>
public static class Window
{
    /// <summary>A window for the options; nothing native exists until <see cref="IView.Initialize"/>.</summary>
    public static IWindow Create(WindowOptions options) => new GlfwWindow(options);
}
