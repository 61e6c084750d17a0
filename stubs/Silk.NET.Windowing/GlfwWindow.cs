// Stands in for the Silk.NET.Windowing package, which NuGet does not serve here: it hands each call on
// to GLFW (libglfw.so.3, Debian's libglfw3) through P/Invoke.

using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Silk.NET.Core.Contexts;
using Silk.NET.Core.Native;
using Silk.NET.Maths;

namespace Silk.NET.Windowing;

/// <summary>A window made by GLFW; its events arrive during <see cref="DoEvents"/>.</summary>
internal sealed unsafe class GlfwWindow : IWindow
{
    private static readonly ConcurrentDictionary<nint, GlfwWindow> Windows = new();

    private readonly WindowOptions _options;
    private string _title;
    private VideoMode _videoMode;
    private GlfwContext? _context;
    private GlfwVkSurface? _surface;
    private GlfwNativeWindow? _native;

    /// <summary>Where and how large the window was before it went fullscreen, to return to.</summary>
    private Vector2D<int> _restorePosition;
    private Vector2D<int> _restoreSize;

    public GlfwWindow(WindowOptions options)
    {
        _options = options;
        _title = options.Title ?? string.Empty;
    }

    public event Action<Vector2D<int>>? Resize;

    public event Action<bool>? FocusChanged;

    public event Action? Closing;

    public nint Handle { get; private set; }

    public IGLContext? GLContext => _context;

    public IVkSurface? VkSurface => _surface;

    public INativeWindow? Native => _native;

    public string Title
    {
        get => _title;
        set
        {
            _title = value ?? string.Empty;
            Glfw.glfwSetWindowTitle(Live, _title);
        }
    }

    public Vector2D<int> Size
    {
        get
        {
            int width, height;
            Glfw.glfwGetWindowSize(Live, &width, &height);
            return new Vector2D<int>(width, height);
        }
        set => Glfw.glfwSetWindowSize(Live, value.X, value.Y);
    }

    public Vector2D<int> FramebufferSize
    {
        get
        {
            int width, height;
            Glfw.glfwGetFramebufferSize(Live, &width, &height);
            return new Vector2D<int>(width, height);
        }
    }

    public Vector2D<int> Position
    {
        get
        {
            int x, y;
            Glfw.glfwGetWindowPos(Live, &x, &y);
            return new Vector2D<int>(x, y);
        }
        set => Glfw.glfwSetWindowPos(Live, value.X, value.Y);
    }

    public bool IsVisible
    {
        get => Glfw.glfwGetWindowAttrib(Live, Glfw.Visible) == Glfw.True;
        set
        {
            if (value)
            {
                Glfw.glfwShowWindow(Live);
            }
            else
            {
                Glfw.glfwHideWindow(Live);
            }
        }
    }

    public bool IsClosing => Handle == 0 || Glfw.glfwWindowShouldClose(Handle) == Glfw.True;

    public WindowState WindowState
    {
        get
        {
            if (Glfw.glfwGetWindowMonitor(Live) != 0)
            {
                return WindowState.Fullscreen;
            }

            if (Glfw.glfwGetWindowAttrib(Handle, Glfw.Iconified) == Glfw.True)
            {
                return WindowState.Minimized;
            }

            return Glfw.glfwGetWindowAttrib(Handle, Glfw.Maximized) == Glfw.True ? WindowState.Maximized : WindowState.Normal;
        }
        set
        {
            var fullscreenOn = Glfw.glfwGetWindowMonitor(Live);
            switch (value)
            {
                case WindowState.Fullscreen:
                    EnterFullscreen(fullscreenOn);
                    break;

                case WindowState.Minimized:
                    Glfw.glfwIconifyWindow(Handle);
                    break;

                case WindowState.Maximized:
                    Glfw.glfwMaximizeWindow(Handle);
                    break;

                default:
                    if (fullscreenOn != 0)
                    {
                        // Leaving the monitor also gives it back its desktop mode.
                        Glfw.glfwSetWindowMonitor(Handle, 0, _restorePosition.X, _restorePosition.Y, _restoreSize.X, _restoreSize.Y, Glfw.DontCare);
                    }
                    else if (WindowState != WindowState.Normal)
                    {
                        Glfw.glfwRestoreWindow(Handle);
                    }

                    break;
            }
        }
    }

    public WindowBorder WindowBorder
    {
        // Silk.NET's WindowBorder also has Fixed, a frame that cannot be resized. This stub has
        // only Resizable and Hidden, so any decorated window reads as Resizable here, and setting
        // any border other than Hidden turns on both the frame and resizing.
        get => Glfw.glfwGetWindowAttrib(Live, Glfw.Decorated) == Glfw.True ? WindowBorder.Resizable : WindowBorder.Hidden;
        set
        {
            var framed = value != WindowBorder.Hidden;
            Glfw.glfwSetWindowAttrib(Live, Glfw.Decorated, framed ? Glfw.True : Glfw.False);
            Glfw.glfwSetWindowAttrib(Handle, Glfw.Resizable, framed ? Glfw.True : Glfw.False);
        }
    }

    public VideoMode VideoMode
    {
        get => _videoMode;
        set
        {
            _videoMode = value;
            // A fullscreen window takes the new mode at once; otherwise it waits for Fullscreen.
            var monitor = Glfw.glfwGetWindowMonitor(Live);
            if (monitor != 0)
            {
                EnterFullscreen(monitor);
            }
        }
    }

    public IMonitor? Monitor
    {
        get
        {
            var fullscreenOn = Glfw.glfwGetWindowMonitor(Live);
            if (fullscreenOn != 0)
            {
                return new GlfwMonitor(fullscreenOn);
            }

            int count;
            var monitors = Glfw.glfwGetMonitors(&count);
            var centre = Position + Size / 2;
            for (var i = 0; i < count; i++)
            {
                var monitor = new GlfwMonitor(monitors[i]);
                if (monitor.Bounds.Contains(centre))
                {
                    return monitor;
                }
            }

            var primary = Glfw.glfwGetPrimaryMonitor();
            return primary == 0 ? null : new GlfwMonitor(primary);
        }
    }

    /// <summary>The window's handle, or an exception when it was never made or is already destroyed.</summary>
    private nint Live => Handle != 0 ? Handle : throw new InvalidOperationException("The window is not initialised.");

    public void Initialize()
    {
        if (Handle != 0)
        {
            throw new InvalidOperationException("The window is already initialised.");
        }

        Glfw.Acquire();
        Glfw.glfwDefaultWindowHints();
        Glfw.glfwWindowHint(Glfw.Visible, _options.IsVisible ? Glfw.True : Glfw.False);

        var api = _options.API;
        if (api.API == ContextAPI.OpenGL)
        {
            Glfw.glfwWindowHint(Glfw.ClientApi, Glfw.OpenGLApi);
            Glfw.glfwWindowHint(Glfw.ContextVersionMajor, api.Version.MajorVersion);
            Glfw.glfwWindowHint(Glfw.ContextVersionMinor, api.Version.MinorVersion);
            Glfw.glfwWindowHint(Glfw.OpenGLProfile, Glfw.OpenGLCoreProfile);
            Glfw.glfwWindowHint(Glfw.OpenGLForwardCompat, api.Flags.HasFlag(ContextFlags.ForwardCompatible) ? Glfw.True : Glfw.False);
            Glfw.glfwWindowHint(Glfw.OpenGLDebugContext, api.Flags.HasFlag(ContextFlags.Debug) ? Glfw.True : Glfw.False);
        }
        else
        {
            Glfw.glfwWindowHint(Glfw.ClientApi, Glfw.NoApi);
        }

        var handle = Glfw.glfwCreateWindow(_options.Size.X, _options.Size.Y, _title, 0, 0);
        if (handle == 0)
        {
            var failure = Glfw.Failure("The window could not be created");
            Glfw.Relinquish();
            throw failure;
        }

        Handle = handle;
        Windows[handle] = this;
        Glfw.glfwSetWindowSizeCallback(handle, &OnSize);
        Glfw.glfwSetWindowCloseCallback(handle, &OnClose);
        Glfw.glfwSetWindowFocusCallback(handle, &OnFocus);
        _native = new GlfwNativeWindow(handle);

        if (api.API == ContextAPI.OpenGL)
        {
            _context = new GlfwContext(this);
            _context.MakeCurrent();
            _context.SwapInterval(_options.VSync ? 1 : 0);
        }
        else if (Glfw.glfwVulkanSupported() == Glfw.True)
        {
            // GLFW makes a surface only for a window without a client API, and only with a Vulkan loader.
            _surface = new GlfwVkSurface(this);
        }
    }

    public void DoEvents()
    {
        Glfw.PollEvents();
        Glfw.RethrowPending();
    }

    public void Close()
    {
        if (Handle != 0)
        {
            Glfw.glfwSetWindowShouldClose(Handle, Glfw.True);
            Glfw.glfwHideWindow(Handle);
        }
    }

    public void Dispose()
    {
        if (Handle == 0)
        {
            return;
        }

        var handle = Handle;
        Handle = 0;
        _context = null;
        _surface = null;
        _native = null;
        Windows.TryRemove(handle, out _);
        Glfw.glfwDestroyWindow(handle);
        Glfw.Relinquish();
    }

    /// <summary>Puts the window on a monitor (the one given, or the one it is over) at <see cref="VideoMode"/>.</summary>
    private void EnterFullscreen(nint monitor)
    {
        if (monitor == 0)
        {
            // Only a windowed window has a place to return to.
            _restorePosition = Position;
            _restoreSize = Size;
            monitor = Monitor is GlfwMonitor over ? over.Handle : throw new InvalidOperationException("No monitor to go fullscreen on.");
        }

        var current = Glfw.glfwGetVideoMode(monitor);
        var resolution = _videoMode.Resolution ?? new Vector2D<int>(current->Width, current->Height);
        Glfw.glfwSetWindowMonitor(Handle, monitor, 0, 0, resolution.X, resolution.Y, _videoMode.RefreshRate ?? Glfw.DontCare);
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnSize(nint handle, int width, int height)
    {
        if (Windows.TryGetValue(handle, out var window))
        {
            Glfw.Guard(() => window.Resize?.Invoke(new Vector2D<int>(width, height)));
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnClose(nint handle)
    {
        if (Windows.TryGetValue(handle, out var window))
        {
            Glfw.Guard(() => window.Closing?.Invoke());
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnFocus(nint handle, int focused)
    {
        if (Windows.TryGetValue(handle, out var window))
        {
            Glfw.Guard(() => window.FocusChanged?.Invoke(focused == Glfw.True));
        }
    }
}

/// <summary>A monitor GLFW reports.</summary>
internal sealed unsafe class GlfwMonitor(nint handle) : IMonitor
{
    public nint Handle { get; } = handle;

    public Rectangle<int> Bounds
    {
        get
        {
            int x, y;
            Glfw.glfwGetMonitorPos(Handle, &x, &y);
            var mode = Glfw.glfwGetVideoMode(Handle);
            return mode is null ? new Rectangle<int>(x, y, 0, 0) : new Rectangle<int>(x, y, mode->Width, mode->Height);
        }
    }

    public VideoMode VideoMode
    {
        get
        {
            var mode = Glfw.glfwGetVideoMode(Handle);
            return mode is null ? default : ToVideoMode(*mode);
        }
    }

    public IEnumerable<VideoMode> GetAllVideoModes()
    {
        int count;
        var modes = Glfw.glfwGetVideoModes(Handle, &count);
        var result = new VideoMode[modes is null ? 0 : count];
        for (var i = 0; i < result.Length; i++)
        {
            result[i] = ToVideoMode(modes[i]);
        }

        return result;
    }

    /// <summary>GLFW reports an unknown rate as 0, which the mode carries as no rate.</summary>
    private static VideoMode ToVideoMode(Glfw.VidMode mode) =>
        new(new Vector2D<int>(mode.Width, mode.Height), mode.RefreshRate > 0 ? mode.RefreshRate : null);
}

/// <summary>The OpenGL context of a GLFW window.</summary>
internal sealed class GlfwContext(GlfwWindow window) : IGLContext
{
    public nint Handle => window.Handle;

    public IGLContextSource? Source => window;

    public bool IsCurrent => window.Handle != 0 && Glfw.glfwGetCurrentContext() == window.Handle;

    /// <summary>Applies to the current context, so the context is made current first.</summary>
    public void SwapInterval(int interval) => Glfw.glfwSwapInterval(interval);

    public void SwapBuffers() => Glfw.glfwSwapBuffers(window.Handle);

    public void MakeCurrent() => Glfw.glfwMakeContextCurrent(window.Handle);

    /// <summary>Leaves the calling thread with no current context.</summary>
    public void Clear() => Glfw.glfwMakeContextCurrent(0);

    public nint GetProcAddress(string proc, int? slot = null) =>
        TryGetProcAddress(proc, out var address, slot)
            ? address
            : throw new EntryPointNotFoundException($"The OpenGL context has no {proc}.");

    /// <summary>Looks the function up in the current context.</summary>
    public bool TryGetProcAddress(string proc, out nint address, int? slot = null)
    {
        address = Glfw.glfwGetProcAddress(proc);
        return address != 0;
    }

    /// <summary>The context lives and dies with its window.</summary>
    public void Dispose()
    {
    }
}

/// <summary>Vulkan surfaces of a GLFW window made without a client API.</summary>
internal sealed unsafe class GlfwVkSurface(GlfwWindow window) : IVkSurface
{
    /// <summary>Makes a VkSurfaceKHR for the window on the instance.</summary>
    /// <exception cref="InvalidOperationException">Vulkan refused the surface; the message has its VkResult.</exception>
    public VkNonDispatchableHandle Create<T>(VkHandle instance, T* allocator)
        where T : unmanaged
    {
        ulong surface;
        var result = Glfw.glfwCreateWindowSurface(instance.Handle, window.Handle, allocator, &surface);
        if (result != 0)
        {
            throw Glfw.Failure($"The Vulkan surface could not be created (VkResult {result})");
        }

        return new VkNonDispatchableHandle(surface);
    }

    /// <summary>The instance extensions a surface needs; GLFW owns the array and its strings.</summary>
    public byte** GetRequiredExtensions(out uint count)
    {
        uint found;
        var names = Glfw.glfwGetRequiredInstanceExtensions(&found);
        count = names is null ? 0 : found;
        return names;
    }
}

/// <summary>The native handles behind a GLFW window, for the window system GLFW runs on.</summary>
internal sealed partial class GlfwNativeWindow(nint window) : INativeWindow
{
    public NativeWindowFlags Kind =>
        NativeWindowFlags.Glfw
        | (Win32 is null ? 0 : NativeWindowFlags.Win32)
        | (X11 is null ? 0 : NativeWindowFlags.X11)
        | (Wayland is null ? 0 : NativeWindowFlags.Wayland)
        | (Cocoa is null ? 0 : NativeWindowFlags.Cocoa);

    public nint? Glfw => window;

    public (nint Display, nuint Window)? X11
    {
        get
        {
            if (!OperatingSystem.IsLinux() && !OperatingSystem.IsFreeBSD())
            {
                return null;
            }

            // A GLFW built for Wayland alone has no X11 entry points; one running on Wayland has no display.
            try
            {
                var display = Windowing.Glfw.glfwGetX11Display();
                return display == 0 ? null : (display, Windowing.Glfw.glfwGetX11Window(window));
            }
            catch (EntryPointNotFoundException)
            {
                return null;
            }
        }
    }

    public (nint Display, nint Surface)? Wayland
    {
        get
        {
            if (!OperatingSystem.IsLinux() && !OperatingSystem.IsFreeBSD())
            {
                return null;
            }

            try
            {
                var display = Windowing.Glfw.glfwGetWaylandDisplay();
                return display == 0 ? null : (display, Windowing.Glfw.glfwGetWaylandWindow(window));
            }
            catch (EntryPointNotFoundException)
            {
                return null;
            }
        }
    }

    public (nint Hwnd, nint HDC, nint HInstance)? Win32 =>
        OperatingSystem.IsWindows() ? (Windowing.Glfw.glfwGetWin32Window(window), 0, GetModuleHandleW(null)) : null;

    public nint? Cocoa => OperatingSystem.IsMacOS() ? Windowing.Glfw.glfwGetCocoaWindow(window) : null;

    public nint? WinRT => null;

    public (nint Window, uint Framebuffer, uint Colorbuffer, uint ResolveFramebuffer)? UIKit => null;

    public (nint Display, nint Window)? Vivante => null;

    public (nint Window, nint Surface)? Android => null;

    public nint? Sdl => null;

    public nint? DXHandle => null;

    public (nint? Display, nint? Surface)? EGL => null;

    /// <summary>The executable's module handle, which Win32 surfaces take as their instance.</summary>
    [LibraryImport("kernel32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint GetModuleHandleW(string? moduleName);
}
