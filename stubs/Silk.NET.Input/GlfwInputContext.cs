// Stands in for the Silk.NET.Input package, which NuGet does not serve here: it reads keyboard and
// mouse events from GLFW (libglfw.so.3, Debian's libglfw3) on the windows of the Silk.NET.Windowing
// stand-in.

using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Silk.NET.Windowing;

namespace Silk.NET.Input;

/// <summary>
/// The keyboard and mouse of one GLFW window, raised from GLFW's callbacks while the window polls
/// its events; a key or button pressed and let go within one poll is let go at the next.
/// </summary>
internal sealed unsafe class GlfwInputContext : IInputContext
{
    private static readonly ConcurrentDictionary<nint, GlfwInputContext> Contexts = new();

    private readonly nint _window;
    private readonly GlfwKeyboard _keyboard;
    private readonly GlfwMouse _mouse;
    private readonly TapSpreader<(Key Key, int Scancode)> _keys;
    private readonly TapSpreader<MouseButton> _buttons;

    public GlfwInputContext(nint window)
    {
        if (window == 0)
        {
            throw new InvalidOperationException("Input needs an initialised window.");
        }

        _window = window;
        _keyboard = new GlfwKeyboard(window);
        _mouse = new GlfwMouse(window);
        Keyboards = [_keyboard];
        Mice = [_mouse];
        _keys = new((key, down) => _keyboard.RaiseKey(key.Key, key.Scancode, down));
        _buttons = new(_mouse.RaiseButton);
        Glfw.Polling += OnPolling;

        Contexts[window] = this;
        Glfw.glfwSetKeyCallback(window, &OnKey);
        Glfw.glfwSetCharCallback(window, &OnChar);
        Glfw.glfwSetMouseButtonCallback(window, &OnMouseButton);
        Glfw.glfwSetCursorPosCallback(window, &OnCursorPos);
        Glfw.glfwSetScrollCallback(window, &OnScroll);
    }

    public IReadOnlyList<IKeyboard> Keyboards { get; }

    public IReadOnlyList<IMouse> Mice { get; }

    /// <summary>Stops the events; call it before the window is destroyed.</summary>
    public void Dispose()
    {
        if (Contexts.TryRemove(_window, out _))
        {
            Glfw.Polling -= OnPolling;
            Glfw.glfwSetKeyCallback(_window, null);
            Glfw.glfwSetCharCallback(_window, null);
            Glfw.glfwSetMouseButtonCallback(_window, null);
            Glfw.glfwSetCursorPosCallback(_window, null);
            Glfw.glfwSetScrollCallback(_window, null);
        }
    }

    /// <summary>A new poll: the presses and releases held back from the last one go out first.</summary>
    private void OnPolling() => Glfw.Guard(() =>
    {
        _keys.BeginPoll();
        _buttons.BeginPoll();
    });

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnKey(nint window, int key, int scancode, int action, int mods)
    {
        // Repeats and keys without a name here (GLFW_KEY_UNKNOWN, F13 and up...) raise nothing.
        if (action == Glfw.Repeat || !Enum.IsDefined((Key)key) || !Contexts.TryGetValue(window, out var context))
        {
            return;
        }

        Glfw.Guard(() => context._keys.Raise(((Key)key, scancode), action == Glfw.Press));
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnChar(nint window, uint codepoint)
    {
        // A lone surrogate or an out-of-range value is no character.
        if (codepoint > 0x10FFFF || codepoint is >= 0xD800 and <= 0xDFFF || !Contexts.TryGetValue(window, out var context))
        {
            return;
        }

        Glfw.Guard(() =>
        {
            foreach (var unit in char.ConvertFromUtf32((int)codepoint))
            {
                context._keyboard.RaiseChar(unit);
            }
        });
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnMouseButton(nint window, int button, int action, int mods)
    {
        if (!Enum.IsDefined((MouseButton)button) || !Contexts.TryGetValue(window, out var context))
        {
            return;
        }

        Glfw.Guard(() => context._buttons.Raise((MouseButton)button, action == Glfw.Press));
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnCursorPos(nint window, double x, double y)
    {
        if (Contexts.TryGetValue(window, out var context))
        {
            Glfw.Guard(() => context._mouse.RaiseMove(new Vector2((float)x, (float)y)));
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnScroll(nint window, double x, double y)
    {
        if (Contexts.TryGetValue(window, out var context))
        {
            Glfw.Guard(() => context._mouse.RaiseScroll(new ScrollWheel((float)x, (float)y)));
        }
    }
}

/// <summary>The keyboard of a GLFW window.</summary>
internal sealed unsafe class GlfwKeyboard(nint window) : IKeyboard
{
    public event Action<IKeyboard, Key, int>? KeyDown;

    public event Action<IKeyboard, Key, int>? KeyUp;

    public event Action<IKeyboard, char>? KeyChar;

    public string ClipboardText
    {
        get
        {
            var text = Glfw.glfwGetClipboardString(window);
            return text is null ? string.Empty : Marshal.PtrToStringUTF8((nint)text) ?? string.Empty;
        }
        set => Glfw.glfwSetClipboardString(window, value ?? string.Empty);
    }

    public void RaiseKey(Key key, int scancode, bool down) => (down ? KeyDown : KeyUp)?.Invoke(this, key, scancode);

    public void RaiseChar(char character) => KeyChar?.Invoke(this, character);
}

/// <summary>The mouse of a GLFW window.</summary>
internal sealed class GlfwMouse : IMouse
{
    public GlfwMouse(nint window) => Cursor = new GlfwCursor(window);

    public event Action<IMouse, Vector2>? MouseMove;

    public event Action<IMouse, MouseButton>? MouseDown;

    public event Action<IMouse, MouseButton>? MouseUp;

    public event Action<IMouse, ScrollWheel>? Scroll;

    public ICursor Cursor { get; }

    public void RaiseMove(Vector2 position) => MouseMove?.Invoke(this, position);

    public void RaiseButton(MouseButton button, bool down) => (down ? MouseDown : MouseUp)?.Invoke(this, button);

    public void RaiseScroll(ScrollWheel wheel) => Scroll?.Invoke(this, wheel);
}

/// <summary>The pointer over a GLFW window.</summary>
internal sealed class GlfwCursor(nint window) : ICursor
{
    private CursorMode _mode;

    public CursorMode CursorMode
    {
        get => _mode;
        set
        {
            _mode = value;
            Glfw.glfwSetInputMode(window, Glfw.Cursor, value switch
            {
                CursorMode.Hidden => Glfw.CursorHidden,
                CursorMode.Raw => Glfw.CursorDisabled,
                _ => Glfw.CursorNormal,
            });

            // Unaccelerated motion only where the platform has it; GLFW reports an error otherwise.
            if (Glfw.glfwRawMouseMotionSupported() == Glfw.True)
            {
                Glfw.glfwSetInputMode(window, Glfw.RawMouseMotion, value == CursorMode.Raw ? Glfw.True : Glfw.False);
            }
        }
    }
}

/// <summary>
/// Spreads a press and release of one key or button that arrive in the same poll over two polls: the
/// program reads what is held once a poll, so a tap quicker than a frame would otherwise go unseen.
/// Later events of that key or button wait behind it, so all keep their order.
/// </summary>
internal sealed class TapSpreader<T>(Action<T, bool> raise)
    where T : struct
{
    private readonly HashSet<T> _wentDown = [];
    private readonly List<(T Which, bool Down)> _waiting = [];

    public void Raise(T which, bool down)
    {
        if ((!down && _wentDown.Contains(which)) || _waiting.Exists(waiting => waiting.Which.Equals(which)))
        {
            _waiting.Add((which, down));
            return;
        }

        if (down)
        {
            _wentDown.Add(which);
        }

        raise(which, down);
    }

    /// <summary>Starts a poll by raising the events that waited, each key or button again changing once.</summary>
    public void BeginPoll()
    {
        _wentDown.Clear();
        (T Which, bool Down)[] waited = [.. _waiting];
        _waiting.Clear();
        foreach (var (which, down) in waited)
        {
            Raise(which, down);
        }
    }
}
