using System.Numerics;
using FentaTec.Input;
using Silk.NET.Core.Contexts;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.Windowing;
using InputMouseButton = FentaTec.Input.MouseButton;
using NativeMouseButton = Silk.NET.Input.MouseButton;

namespace FentaTec.Platform.Desktop;

/// <summary>
/// The desktop game window: a Silk.NET window and its input context, placed on the monitor it opens
/// on and feeding keyboard and mouse events into one <see cref="InputState"/>.
/// </summary>
/// <remarks>
/// The window is made hidden at the settings' size; <see cref="Show"/> applies the mode and shows it.
/// Each <see cref="PumpEvents"/> begins the input frame and then hands the queued platform events to
/// the input state, so a frame reads the presses that arrived since the previous pump.
/// </remarks>
public sealed class SilkGameWindow : IGameWindow
{
    /// <summary>
    /// The window library reports no colour depth for a video mode; every mode a desktop offers today
    /// is presented at 32 bits.
    /// </summary>
    private const int BitsPerPixel = 32;

    private readonly IWindow _window;
    private readonly IInputContext _input;
    private readonly InputState _state = new();

    /// <summary>The requested title, size, mode and rate; the size follows the user's drags in windowed mode.</summary>
    private WindowSettings _settings;

    private bool _cursorVisible;
    private bool _cursorLocked;

    /// <summary>The last pointer position, or null after the cursor mode changed, so no jump counts as motion.</summary>
    private Vector2? _lastPointer;

    private bool _disposed;

    /// <summary>
    /// Opens the window hidden, resolved against its monitor.
    /// </summary>
    /// <param name="settings">Title, size, mode, cursor and vsync to start with.</param>
    /// <param name="graphics">Whether the window carries an OpenGL context.</param>
    /// <exception cref="PlatformException">No window could be opened, or no monitor shows it.</exception>
    public SilkGameWindow(in WindowSettings settings, WindowGraphics graphics = WindowGraphics.None)
    {
        _settings = settings;
        _cursorVisible = settings.CursorVisible;

        var options = WindowOptions.Default;
        options.Title = settings.Title;
        options.IsVisible = false;
        options.VSync = settings.VSync;
        options.API = graphics switch
        {
            WindowGraphics.OpenGL => new GraphicsAPI(ContextAPI.OpenGL, ContextProfile.Core, ContextFlags.ForwardCompatible, new APIVersion(4, 3)),
            WindowGraphics.OpenGLDebug => new GraphicsAPI(ContextAPI.OpenGL, ContextProfile.Core, ContextFlags.ForwardCompatible | ContextFlags.Debug, new APIVersion(4, 3)),
            _ => GraphicsAPI.None,
        };

        // A zero side is resolved against the monitor below; the window needs some size to exist first.
        if (settings.Width > 0 && settings.Height > 0)
        {
            options.Size = new Vector2D<int>(settings.Width, settings.Height);
        }

        _window = Window.Create(options);
        try
        {
            _window.Initialize();
            Display = DesktopDisplay.Resolve(CurrentMonitor(), _settings);
            // Exclusive fullscreen changes the display mode, so it waits for Show; until then the
            // hidden window already has the size a renderer will be made at.
            _window.Size = _settings.Mode == WindowMode.BorderlessFullscreen ? Display.DesktopSize : Display.Size;
            _input = _window.CreateInput();
        }
        catch (Exception e)
        {
            _window.Dispose();
            throw e as PlatformException ?? new PlatformException($"The window could not be opened: {e.Message}", e);
        }

        _window.Resize += OnResize;
        _window.Closing += () => CloseRequested?.Invoke(this, EventArgs.Empty);
        _window.FocusChanged += focused => IsFocused = focused;

        foreach (var keyboard in _input.Keyboards)
        {
            keyboard.KeyDown += (_, key, _) => SetKey(key, true);
            keyboard.KeyUp += (_, key, _) => SetKey(key, false);
            keyboard.KeyChar += (_, character) => _state.Keyboard.EnqueueCharacter(character);
        }

        foreach (var mouse in _input.Mice)
        {
            mouse.MouseMove += (_, position) => OnMouseMove(position);
            mouse.MouseDown += (_, button) => SetButton(button, true);
            mouse.MouseUp += (_, button) => SetButton(button, false);
            mouse.Scroll += (_, wheel) => _state.Mouse.AddWheel(wheel.Y);
        }

        ApplyCursor();
    }

    /// <inheritdoc />
    public event EventHandler<WindowResizedEventArgs>? Resized;

    /// <inheritdoc />
    public event EventHandler? CloseRequested;

    /// <summary>The monitor the window was resolved against and the mode it asked of it.</summary>
    public DesktopDisplay Display { get; private set; }

    /// <summary>What the window library says the window is doing (normal, maximised, fullscreen...).</summary>
    public WindowState BackendState => _window.WindowState;

    /// <summary>The OpenGL context, or null when the window was made without one.</summary>
    public IGLContext? GLContext => _window.GLContext;

    /// <summary>The Vulkan surface source, or null when the window carries an OpenGL context or Vulkan is missing.</summary>
    public IVkSurface? VkSurface => _window.VkSurface;

    /// <summary>The drawable size in pixels, which differs from <see cref="Width"/> x <see cref="Height"/> on HiDPI displays.</summary>
    public (int Width, int Height) FramebufferSize => (_window.FramebufferSize.X, _window.FramebufferSize.Y);

    /// <summary>The native handles a renderer makes its own surface from, or null on a window system with none known.</summary>
    public DesktopWindowHandles? NativeHandles => _window.Native switch
    {
        { Win32: { } win32 } => new DesktopWindowHandles(DesktopWindowSystem.Windows, win32.HInstance, win32.Hwnd),
        { X11: { } x11 } => new DesktopWindowHandles(DesktopWindowSystem.X11, x11.Display, (nint)x11.Window),
        { Wayland: { } wayland } => new DesktopWindowHandles(DesktopWindowSystem.Wayland, wayland.Display, wayland.Surface),
        { Cocoa: { } cocoa } => new DesktopWindowHandles(DesktopWindowSystem.Cocoa, 0, cocoa),
        _ => null,
    };

    /// <inheritdoc />
    public string Title
    {
        get => _window.Title;
        set
        {
            _window.Title = value;
            _settings = _settings with { Title = value };
        }
    }

    /// <inheritdoc />
    public int Width => _window.Size.X;

    /// <inheritdoc />
    public int Height => _window.Size.Y;

    /// <inheritdoc />
    public WindowMode Mode
    {
        get => _settings.Mode;
        set
        {
            if (value == _settings.Mode)
            {
                return;
            }

            _settings = _settings with { Mode = value };
            ApplyMode();
        }
    }

    /// <summary>
    /// The mode's rate under exclusive fullscreen; a windowed or borderless window presents at the
    /// desktop's rate.
    /// </summary>
    public int RefreshRate => _settings.Mode == WindowMode.ExclusiveFullscreen ? Display.RefreshRate : Display.DesktopRefreshRate;

    /// <inheritdoc />
    public bool CursorVisible
    {
        get => _cursorVisible;
        set
        {
            _cursorVisible = value;
            ApplyCursor();
        }
    }

    /// <inheritdoc />
    public bool CursorLocked
    {
        get => _cursorLocked;
        set
        {
            _cursorLocked = value;
            ApplyCursor();
        }
    }

    /// <inheritdoc />
    public string ClipboardText
    {
        get => _input.Keyboards.Count > 0 ? _input.Keyboards[0].ClipboardText : string.Empty;
        set
        {
            if (_input.Keyboards.Count > 0)
            {
                _input.Keyboards[0].ClipboardText = value;
            }
        }
    }

    /// <inheritdoc />
    public bool IsFocused { get; private set; }

    /// <inheritdoc />
    public bool IsClosing => _window.IsClosing;

    /// <inheritdoc />
    public InputState Input => _state;

    /// <summary>Every resolution the window's monitor offers, one entry per mode (rates repeat a size).</summary>
    public IReadOnlyList<(int width, int height, int bpp)> GetDisplayModes()
    {
        var modes = new List<(int width, int height, int bpp)>();
        foreach (var mode in CurrentMonitor().GetAllVideoModes())
        {
            if (mode.Resolution is { } resolution)
            {
                modes.Add((resolution.X, resolution.Y, BitsPerPixel));
            }
        }

        return modes;
    }

    /// <summary>
    /// Sets the windowed size, or the display mode under exclusive fullscreen. A borderless window
    /// keeps the desktop's size and only remembers the size for a later windowed mode.
    /// </summary>
    public void Resize(int width, int height)
    {
        _settings = _settings with { Width = width, Height = height };
        if (_settings.Mode != WindowMode.BorderlessFullscreen)
        {
            ApplyMode();
        }
    }

    /// <inheritdoc />
    public void Show()
    {
        ApplyMode();
        _window.IsVisible = true;
    }

    /// <summary>Begins the input frame, then hands the queued platform events to the input state.</summary>
    public void PumpEvents()
    {
        _state.BeginFrame();
        _window.DoEvents();
    }

    /// <inheritdoc />
    public void Close() => _window.Close();

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _input.Dispose();
        _window.Dispose();
    }

    /// <summary>
    /// Places the window for the current mode: exclusive fullscreen switches the monitor to the
    /// resolved mode, borderless covers the desktop, windowed is centred on the monitor.
    /// </summary>
    private void ApplyMode()
    {
        Display = DesktopDisplay.Resolve(CurrentMonitor(), _settings);
        switch (_settings.Mode)
        {
            case WindowMode.ExclusiveFullscreen:
                // A rate of 0 leaves the choice to the driver rather than asking for 0 Hz.
                _window.VideoMode = new VideoMode(Display.Size, Display.RefreshRate > 0 ? Display.RefreshRate : null);
                _window.WindowState = WindowState.Fullscreen;
                break;

            case WindowMode.BorderlessFullscreen:
                _window.WindowState = WindowState.Normal;
                _window.WindowBorder = WindowBorder.Hidden;
                _window.Position = Display.Origin;
                _window.Size = Display.DesktopSize;
                break;

            default:
                _window.WindowState = WindowState.Normal;
                _window.WindowBorder = WindowBorder.Resizable;
                _window.Size = Display.Size;
                // A window larger than the desktop starts at the monitor's corner rather than off it.
                _window.Position = new Vector2D<int>(
                    Display.Origin.X + Math.Max(0, (Display.DesktopSize.X - Display.Size.X) / 2),
                    Display.Origin.Y + Math.Max(0, (Display.DesktopSize.Y - Display.Size.Y) / 2));
                break;
        }
    }

    private IMonitor CurrentMonitor() =>
        _window.Monitor ?? throw new PlatformException("No monitor is connected to show the window on.");

    private void OnResize(Vector2D<int> size)
    {
        // A drag of a windowed frame is the size the window returns to after a fullscreen spell.
        if (_settings.Mode == WindowMode.Windowed && size.X > 0 && size.Y > 0)
        {
            _settings = _settings with { Width = size.X, Height = size.Y };
        }

        Resized?.Invoke(this, new WindowResizedEventArgs(size.X, size.Y));
    }

    /// <summary>
    /// Locked means relative motion with the pointer captured; otherwise the pointer shows or hides.
    /// </summary>
    private void ApplyCursor()
    {
        var mode = _cursorLocked ? CursorMode.Raw : _cursorVisible ? CursorMode.Normal : CursorMode.Hidden;
        foreach (var mouse in _input.Mice)
        {
            mouse.Cursor.CursorMode = mode;
        }

        // The pointer jumps when capture starts or ends; that jump is no motion of the player's.
        _lastPointer = null;
    }

    private void SetKey(Key key, bool down)
    {
        var code = DesktopKeyMap.Translate(key);
        if (code != KeyCode.None)
        {
            _state.Keyboard.SetKey(code, down);
        }
    }

    private void SetButton(NativeMouseButton button, bool down)
    {
        InputMouseButton? mapped = button switch
        {
            NativeMouseButton.Left => InputMouseButton.Left,
            NativeMouseButton.Right => InputMouseButton.Right,
            NativeMouseButton.Middle => InputMouseButton.Middle,
            NativeMouseButton.Button4 => InputMouseButton.Extra1,
            NativeMouseButton.Button5 => InputMouseButton.Extra2,
            _ => null,
        };

        if (mapped is { } neutral)
        {
            _state.Mouse.SetButton(neutral, down);
        }
    }

    private void OnMouseMove(Vector2 position)
    {
        if (_lastPointer is { } last)
        {
            _state.Mouse.AddMotion(position.X - last.X, position.Y - last.Y);
        }

        _lastPointer = position;
        _state.Mouse.SetPosition(position.X, position.Y);
    }
}
