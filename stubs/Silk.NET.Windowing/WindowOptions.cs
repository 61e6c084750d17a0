// Stands in for the Silk.NET.Windowing package, which NuGet does not serve here: it hands each call on
// to GLFW (libglfw.so.3, Debian's libglfw3) through P/Invoke.

using Silk.NET.Maths;

namespace Silk.NET.Windowing;

/// <summary>What a window is made with; read once by <see cref="IView.Initialize"/>.</summary>
public struct WindowOptions
{
    /// <summary>A visible, resizable 1280x720 window with an OpenGL 3.3 core context and vsync.</summary>
    public static WindowOptions Default => new()
    {
        Title = "Silk.NET Window",
        Size = new Vector2D<int>(1280, 720),
        IsVisible = true,
        VSync = true,
        API = GraphicsAPI.Default,
    };

    public string Title { get; set; }

    /// <summary>The client-area size in screen coordinates.</summary>
    public Vector2D<int> Size { get; set; }

    public bool IsVisible { get; set; }

    /// <summary>Whether buffer swaps wait for the display's refresh; applies to an OpenGL context only.</summary>
    public bool VSync { get; set; }

    /// <summary>The client API the window carries.</summary>
    public GraphicsAPI API { get; set; }
}

/// <summary>The client API a window is made with.</summary>
public readonly struct GraphicsAPI
{
    public GraphicsAPI(ContextAPI api, ContextProfile profile, ContextFlags flags, APIVersion version)
    {
        API = api;
        Profile = profile;
        Flags = flags;
        Version = version;
    }

    /// <summary>No client API: the window holds no context and can hand out a Vulkan surface.</summary>
    public static GraphicsAPI None => new(ContextAPI.None, ContextProfile.Core, ContextFlags.Default, default);

    /// <summary>OpenGL 3.3 core.</summary>
    public static GraphicsAPI Default => new(ContextAPI.OpenGL, ContextProfile.Core, ContextFlags.Default, new APIVersion(3, 3));

    public ContextAPI API { get; }

    public ContextProfile Profile { get; }

    public ContextFlags Flags { get; }

    public APIVersion Version { get; }
}

/// <summary>Which client API a window's context speaks.</summary>
public enum ContextAPI
{
    None,
    OpenGL,
}

/// <summary>Which OpenGL profile a context is made with.</summary>
public enum ContextProfile
{
    Core,
}

/// <summary>Extra requests for an OpenGL context.</summary>
[Flags]
public enum ContextFlags
{
    Default = 0,

    /// <summary>A debug context, which reports through the debug-output callback.</summary>
    Debug = 1,

    /// <summary>A context without the deprecated functionality (required on macOS).</summary>
    ForwardCompatible = 2,
}

/// <summary>A context version, e.g. 4.3.</summary>
public readonly struct APIVersion
{
    public APIVersion(int major, int minor)
    {
        MajorVersion = major;
        MinorVersion = minor;
    }

    public int MajorVersion { get; }

    public int MinorVersion { get; }
}

/// <summary>Whether a window is shown normally, minimised, maximised or fullscreen on its monitor.</summary>
public enum WindowState
{
    Normal,
    Minimized,
    Maximized,
    Fullscreen,
}

/// <summary>The frame around a window's client area.</summary>
public enum WindowBorder
{
    /// <summary>A frame the user can drag to resize.</summary>
    Resizable,

    /// <summary>No frame at all.</summary>
    Hidden,
}

/// <summary>A display mode; either part may be unknown.</summary>
public readonly struct VideoMode
{
    public VideoMode(Vector2D<int>? resolution, int? refreshRate)
    {
        Resolution = resolution;
        RefreshRate = refreshRate;
    }

    public Vector2D<int>? Resolution { get; }

    public int? RefreshRate { get; }
}
