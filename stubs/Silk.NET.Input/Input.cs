// Stands in for the Silk.NET.Input package, which NuGet does not serve here: it reads keyboard and
// mouse events from GLFW (libglfw.so.3, Debian's libglfw3) on the windows of the Silk.NET.Windowing
// stand-in.

using System.Numerics;
using Silk.NET.Windowing;

namespace Silk.NET.Input;

/// <summary>Makes the input context of a view.</summary>
public static class InputWindowExtensions
{
    /// <summary>The keyboard and mouse of an initialised view; their events arrive during <see cref="IView.DoEvents"/>.</summary>
    public static IInputContext CreateInput(this IView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        return new GlfwInputContext(view.Handle);
    }
}

/// <summary>The input devices of one view.</summary>
public interface IInputContext : IDisposable
{
    IReadOnlyList<IKeyboard> Keyboards { get; }

    IReadOnlyList<IMouse> Mice { get; }
}

/// <summary>A keyboard.</summary>
public interface IKeyboard
{
    /// <summary>The system clipboard's text; empty when it holds none.</summary>
    string ClipboardText { get; set; }

    /// <summary>Raised with the key and its platform scancode when a key goes down (not on repeat).</summary>
    event Action<IKeyboard, Key, int>? KeyDown;

    /// <summary>Raised with the key and its platform scancode when a key is let go.</summary>
    event Action<IKeyboard, Key, int>? KeyUp;

    /// <summary>Raised for each UTF-16 unit of text typed.</summary>
    event Action<IKeyboard, char>? KeyChar;
}

/// <summary>A mouse.</summary>
public interface IMouse
{
    ICursor Cursor { get; }

    /// <summary>Raised with the pointer's position in the client area, in screen coordinates.</summary>
    event Action<IMouse, Vector2>? MouseMove;

    event Action<IMouse, MouseButton>? MouseDown;

    event Action<IMouse, MouseButton>? MouseUp;

    /// <summary>Raised with the wheel's movement in notches; Y is positive away from the user.</summary>
    event Action<IMouse, ScrollWheel>? Scroll;
}

/// <summary>The pointer of a mouse.</summary>
public interface ICursor
{
    CursorMode CursorMode { get; set; }
}

/// <summary>How the pointer behaves over the window.</summary>
public enum CursorMode
{
    /// <summary>Shown and free.</summary>
    Normal,

    /// <summary>Hidden over the window, but free to leave it.</summary>
    Hidden,

    /// <summary>Hidden and held in the window, reporting unbounded (unaccelerated where the platform can) motion.</summary>
    Raw,
}

/// <summary>A wheel movement in notches.</summary>
public readonly struct ScrollWheel(float x, float y)
{
    public float X { get; } = x;

    public float Y { get; } = y;
}

/// <summary>Mouse buttons, numbered as GLFW numbers them.</summary>
public enum MouseButton
{
    Left = 0,
    Right = 1,
    Middle = 2,
    Button4 = 3,
    Button5 = 4,
}
