// Stands in for the Silk.NET.Windowing package, which NuGet does not serve here: it hands each call on
// to GLFW (libglfw.so.3, Debian's libglfw3) through P/Invoke.

using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Silk.NET.Windowing;

/// <summary>
/// The entry points of GLFW 3.3 that the window, its context, its monitors and (through
/// <c>InternalsVisibleTo</c>) the input stand-in call.
/// </summary>
internal static unsafe partial class Glfw
{
    private const string Library = "glfw";

    public const int True = 1;
    public const int False = 0;
    public const int DontCare = -1;

    public const int Release = 0;
    public const int Press = 1;
    public const int Repeat = 2;

    public const int Focused = 0x0002_0001;
    public const int Iconified = 0x0002_0002;
    public const int Resizable = 0x0002_0003;
    public const int Visible = 0x0002_0004;
    public const int Decorated = 0x0002_0005;
    public const int Maximized = 0x0002_0008;

    public const int ClientApi = 0x0002_2001;
    public const int ContextVersionMajor = 0x0002_2002;
    public const int ContextVersionMinor = 0x0002_2003;
    public const int OpenGLForwardCompat = 0x0002_2006;
    public const int OpenGLDebugContext = 0x0002_2007;
    public const int OpenGLProfile = 0x0002_2008;
    public const int NoApi = 0;
    public const int OpenGLApi = 0x0003_0001;
    public const int OpenGLESApi = 0x0003_0002;
    public const int OpenGLCoreProfile = 0x0003_2001;
    public const int OpenGLCompatProfile = 0x0003_2002;

    public const int Cursor = 0x0003_3001;
    public const int RawMouseMotion = 0x0003_3005;
    public const int CursorNormal = 0x0003_4001;
    public const int CursorHidden = 0x0003_4002;
    public const int CursorDisabled = 0x0003_4003;

    /// <summary>GLFWvidmode.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VidMode
    {
        public int Width;
        public int Height;
        public int RedBits;
        public int GreenBits;
        public int BlueBits;
        public int RefreshRate;
    }

    private static readonly string[] Names = OperatingSystem.IsWindows()
        ? ["glfw3.dll", "glfw.dll"]
        : OperatingSystem.IsMacOS()
            ? ["libglfw.3.dylib", "libglfw.dylib"]
            : ["libglfw.so.3", "libglfw.so"];

    private static readonly Lock Gate = new();
    private static nint s_handle;
    private static int s_users;

    /// <summary>Raised as a window starts to poll its events, before GLFW's callbacks run.</summary>
    public static event Action? Polling;

    /// <summary>Exceptions thrown by handlers inside a GLFW callback, rethrown once GLFW returns.</summary>
    [ThreadStatic] private static List<ExceptionDispatchInfo>? t_pending;

    /// <summary>Loads GLFW and initialises it for one more user (a window).</summary>
    /// <exception cref="DllNotFoundException">GLFW is not installed.</exception>
    /// <exception cref="InvalidOperationException">GLFW could not start, e.g. no display to connect to.</exception>
    public static void Acquire()
    {
        using (Gate.EnterScope())
        {
            if (s_handle == 0)
            {
                foreach (var name in Names)
                {
                    if (NativeLibrary.TryLoad(name, out var handle))
                    {
                        s_handle = handle;
                        NativeLibrary.SetDllImportResolver(typeof(Glfw).Assembly, Resolve);
                        break;
                    }
                }

                if (s_handle == 0)
                {
                    throw new DllNotFoundException($"GLFW is not installed (looked for {string.Join(", ", Names)}).");
                }
            }

            if (s_users == 0 && glfwInit() != True)
            {
                throw Failure("GLFW could not start");
            }

            s_users++;
        }
    }

    /// <summary>Gives up one user; GLFW is terminated when the last window is gone.</summary>
    public static void Relinquish()
    {
        using (Gate.EnterScope())
        {
            if (s_users > 0 && --s_users == 0)
            {
                glfwTerminate();
            }
        }
    }

    /// <summary>GLFW's last error, as an exception carrying its description.</summary>
    public static InvalidOperationException Failure(string what)
    {
        byte* description;
        var code = glfwGetError(&description);
        var text = description is null ? "no description" : Marshal.PtrToStringUTF8((nint)description);
        return new InvalidOperationException($"{what}: GLFW error 0x{code:X5} ({text}).");
    }

    /// <summary>Runs a handler from inside a GLFW callback, holding any exception for <see cref="RethrowPending"/>.</summary>
    public static void Guard(Action handler)
    {
        try
        {
            handler();
        }
        catch (Exception e)
        {
            (t_pending ??= []).Add(ExceptionDispatchInfo.Capture(e));
        }
    }

    /// <summary>Polls GLFW's events, first telling <see cref="Polling"/>.</summary>
    public static void PollEvents()
    {
        Polling?.Invoke();
        glfwPollEvents();
    }

    /// <summary>Rethrows the first exception a handler threw during the last event poll.</summary>
    public static void RethrowPending()
    {
        if (t_pending is { Count: > 0 } pending)
        {
            var first = pending[0];
            pending.Clear();
            first.Throw();
        }
    }

    private static nint Resolve(string name, Assembly assembly, DllImportSearchPath? path) =>
        name == Library ? s_handle : 0;

    // Library
    [LibraryImport(Library)] private static partial int glfwInit();
    [LibraryImport(Library)] private static partial void glfwTerminate();
    [LibraryImport(Library)] private static partial int glfwGetError(byte** description);
    [LibraryImport(Library)] private static partial void glfwPollEvents();

    // Windows
    [LibraryImport(Library)] public static partial void glfwDefaultWindowHints();
    [LibraryImport(Library)] public static partial void glfwWindowHint(int hint, int value);
    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)] public static partial nint glfwCreateWindow(int width, int height, string title, nint monitor, nint share);
    [LibraryImport(Library)] public static partial void glfwDestroyWindow(nint window);
    [LibraryImport(Library)] public static partial int glfwWindowShouldClose(nint window);
    [LibraryImport(Library)] public static partial void glfwSetWindowShouldClose(nint window, int value);
    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)] public static partial void glfwSetWindowTitle(nint window, string title);
    [LibraryImport(Library)] public static partial void glfwGetWindowPos(nint window, int* x, int* y);
    [LibraryImport(Library)] public static partial void glfwSetWindowPos(nint window, int x, int y);
    [LibraryImport(Library)] public static partial void glfwGetWindowSize(nint window, int* width, int* height);
    [LibraryImport(Library)] public static partial void glfwSetWindowSize(nint window, int width, int height);
    [LibraryImport(Library)] public static partial void glfwGetFramebufferSize(nint window, int* width, int* height);
    [LibraryImport(Library)] public static partial void glfwShowWindow(nint window);
    [LibraryImport(Library)] public static partial void glfwHideWindow(nint window);
    [LibraryImport(Library)] public static partial void glfwIconifyWindow(nint window);
    [LibraryImport(Library)] public static partial void glfwRestoreWindow(nint window);
    [LibraryImport(Library)] public static partial void glfwMaximizeWindow(nint window);
    [LibraryImport(Library)] public static partial int glfwGetWindowAttrib(nint window, int attribute);
    [LibraryImport(Library)] public static partial void glfwSetWindowAttrib(nint window, int attribute, int value);
    [LibraryImport(Library)] public static partial nint glfwGetWindowMonitor(nint window);
    [LibraryImport(Library)] public static partial void glfwSetWindowMonitor(nint window, nint monitor, int x, int y, int width, int height, int refreshRate);
    [LibraryImport(Library)] public static partial nint glfwSetWindowSizeCallback(nint window, delegate* unmanaged[Cdecl]<nint, int, int, void> callback);
    [LibraryImport(Library)] public static partial nint glfwSetWindowCloseCallback(nint window, delegate* unmanaged[Cdecl]<nint, void> callback);
    [LibraryImport(Library)] public static partial nint glfwSetWindowFocusCallback(nint window, delegate* unmanaged[Cdecl]<nint, int, void> callback);

    // Monitors
    [LibraryImport(Library)] public static partial nint* glfwGetMonitors(int* count);
    [LibraryImport(Library)] public static partial nint glfwGetPrimaryMonitor();
    [LibraryImport(Library)] public static partial void glfwGetMonitorPos(nint monitor, int* x, int* y);
    [LibraryImport(Library)] public static partial VidMode* glfwGetVideoMode(nint monitor);
    [LibraryImport(Library)] public static partial VidMode* glfwGetVideoModes(nint monitor, int* count);

    // OpenGL contexts
    [LibraryImport(Library)] public static partial void glfwMakeContextCurrent(nint window);
    [LibraryImport(Library)] public static partial nint glfwGetCurrentContext();
    [LibraryImport(Library)] public static partial void glfwSwapBuffers(nint window);
    [LibraryImport(Library)] public static partial void glfwSwapInterval(int interval);
    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)] public static partial nint glfwGetProcAddress(string name);

    // Vulkan
    [LibraryImport(Library)] public static partial int glfwVulkanSupported();
    [LibraryImport(Library)] public static partial byte** glfwGetRequiredInstanceExtensions(uint* count);
    [LibraryImport(Library)] public static partial int glfwCreateWindowSurface(nint instance, nint window, void* allocator, ulong* surface);

    // Native handles; each exists only in a GLFW built for that window system.
    [LibraryImport(Library)] public static partial nint glfwGetX11Display();
    [LibraryImport(Library)] public static partial nuint glfwGetX11Window(nint window);
    [LibraryImport(Library)] public static partial nint glfwGetWaylandDisplay();
    [LibraryImport(Library)] public static partial nint glfwGetWaylandWindow(nint window);
    [LibraryImport(Library)] public static partial nint glfwGetWin32Window(nint window);
    [LibraryImport(Library)] public static partial nint glfwGetCocoaWindow(nint window);

    // Input
    [LibraryImport(Library)] public static partial void glfwSetInputMode(nint window, int mode, int value);
    [LibraryImport(Library)] public static partial int glfwRawMouseMotionSupported();
    [LibraryImport(Library)] public static partial void glfwGetCursorPos(nint window, double* x, double* y);
    [LibraryImport(Library)] public static partial byte* glfwGetClipboardString(nint window);
    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)] public static partial void glfwSetClipboardString(nint window, string text);
    [LibraryImport(Library)] public static partial nint glfwSetKeyCallback(nint window, delegate* unmanaged[Cdecl]<nint, int, int, int, int, void> callback);
    [LibraryImport(Library)] public static partial nint glfwSetCharCallback(nint window, delegate* unmanaged[Cdecl]<nint, uint, void> callback);
    [LibraryImport(Library)] public static partial nint glfwSetMouseButtonCallback(nint window, delegate* unmanaged[Cdecl]<nint, int, int, int, void> callback);
    [LibraryImport(Library)] public static partial nint glfwSetCursorPosCallback(nint window, delegate* unmanaged[Cdecl]<nint, double, double, void> callback);
    [LibraryImport(Library)] public static partial nint glfwSetScrollCallback(nint window, delegate* unmanaged[Cdecl]<nint, double, double, void> callback);
}
