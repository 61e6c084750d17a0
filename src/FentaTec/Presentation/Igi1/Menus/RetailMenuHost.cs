/*
 * Adapts engine input, rendering and audio to the menu interpreter's host interface. The
 * constructor checks and stores the required pieces and builds a MenuRenderer. Every prepare and
 * draw call forwards to that renderer and becomes a no-op once CloseScreens or Dispose has cleared
 * it. Input is read either by polling live keyboard and mouse state or by draining the keyboard's
 * press and character queues into reused lists. Pointer positions are mapped from window pixels
 * into the 640x480 authored space, measured from the screen centre.
 */
namespace FentaTec.Presentation.Igi1.Menus;

using FentaTec.Core.Diagnostics;
using FentaTec.Game.Menus;
using FentaTec.Rendering;

/// <summary>
/// The <see cref="IMenuHost"/> adapter that lets the headless
/// <see cref="FentaTec.Game.Igi1.Menus.IGI1MenuInterpreter"/> drive a real
/// menu run: it reads the engine <see cref="InputState"/>, lays the
/// menu's resources out through <see cref="MenuRenderer"/>, queues its
/// sounds and hands the chosen state back through the leave callback.
/// </summary>
public sealed class RetailMenuHost : IRetailMenuPresenter
{
    private const string LogCategory = "Menu";

    private readonly FentaTec.Core.Diagnostics.IFentaTecLogger _logger;
    private readonly FentaTec.Input.InputState _input;
    private readonly SpriteBatch _batch;
    private readonly Func<int> _screenWidth;
    private readonly Func<int> _screenHeight;
    private readonly Action<MenuManagerState> _leave;
    private readonly FentaTec.Engine.Audio.SoundSystem? _sounds;
    private MenuRenderer? _renderer;

    /// <summary>
    /// Creates a host that drives menus on the shared input, sprite
    /// batch, screen size and overlay <paramref name="request"/> present.
    /// </summary>
    public RetailMenuHost(in RetailMenuPresentationRequest request)
    {
        // Sounds is not checked and may be null, in which case PlaySound does nothing.
        ArgumentNullException.ThrowIfNull(request.Input);
        ArgumentNullException.ThrowIfNull(request.Batch);
        ArgumentNullException.ThrowIfNull(request.ScreenWidth);
        ArgumentNullException.ThrowIfNull(request.ScreenHeight);
        ArgumentNullException.ThrowIfNull(request.Leave);
        ArgumentNullException.ThrowIfNull(request.Logger);
        _input = request.Input;
        _batch = request.Batch;
        _screenWidth = request.ScreenWidth;
        _screenHeight = request.ScreenHeight;
        _leave = request.Leave;
        _sounds = request.Sounds;
        _logger = request.Logger;
        Scale = request.Scale;
        _renderer = new MenuRenderer(
            request.Device,
            request.FileSystem,
            request.ResourcePath,
            request.Strings,
            request.ExtraArchives)
        {
            Scale = request.Scale,
        };
    }

    /// <inheritdoc />
    public bool IsKeyDown(int scanCode) =>
        scanCode > 0 && scanCode <= 0xFF &&
        _input.Keyboard.IsDown((FentaTec.Input.KeyCode)(byte)scanCode);

    /// <inheritdoc />
    public int MouseButtons
    {
        get
        {
            // Button i sets bit i, so buttons 0 and 2 held give 5. Wheel movement adds 256 for a
            // positive delta or 512 for a negative one, and the two never combine.
            int mask = 0;
            for (int i = 0; i < 5; i++)
            {
                if (_input.Mouse.IsDown((FentaTec.Input.MouseButton)i))
                {
                    mask |= 1 << i;
                }
            }

            float wheel = _input.Mouse.WheelDelta;
            return mask | (wheel > 0f ? 256 : wheel < 0f ? 512 : 0);
        }
    }

    /// <inheritdoc />
    public bool TryGetPointer(out int x, out int y, out bool buttonDown)
    {
        (int ax, int ay) = ToAuthored((int)_input.Mouse.X, (int)_input.Mouse.Y);
        // The pointer is always reported, so this method never returns false.
        x = ax;
        y = ay;
        buttonDown = _input.Mouse.IsDown(FentaTec.Input.MouseButton.Left);
        return true;
    }

    /// <inheritdoc />
    public IEnumerable<MenuInputEvent> DrainEvents()
    {
        // The same list is cleared and refilled on each call, so a caller must finish enumerating
        // before draining again. Presses that Map does not recognise are dequeued and dropped.
        _events.Clear();
        while (_input.Keyboard.TryDequeuePress(out FentaTec.Input.KeyCode key))
        {
            if (Map(key) is { } evt)
            {
                _events.Add(evt);
            }
        }

        return _events;
    }

    private readonly List<MenuInputEvent> _events = new();

    /// <summary>
    /// Arrow keys and their numpad twins map to the same events. Any other key yields null.
    /// </summary>
    private static MenuInputEvent? Map(FentaTec.Input.KeyCode key) => key switch
    {
        FentaTec.Input.KeyCode.Down or FentaTec.Input.KeyCode.NumpadDown => MenuInputEvent.Next,
        FentaTec.Input.KeyCode.Up or FentaTec.Input.KeyCode.NumpadUp => MenuInputEvent.Previous,
        FentaTec.Input.KeyCode.Left or FentaTec.Input.KeyCode.NumpadLeft => MenuInputEvent.Left,
        FentaTec.Input.KeyCode.Right or FentaTec.Input.KeyCode.NumpadRight => MenuInputEvent.Right,
        FentaTec.Input.KeyCode.Enter or FentaTec.Input.KeyCode.NumpadEnter => MenuInputEvent.Enter,
        FentaTec.Input.KeyCode.Escape => MenuInputEvent.Escape,
        FentaTec.Input.KeyCode.Backspace => MenuInputEvent.Backspace,
        FentaTec.Input.KeyCode.Delete => MenuInputEvent.Delete,
        FentaTec.Input.KeyCode.Home => MenuInputEvent.Home,
        FentaTec.Input.KeyCode.End => MenuInputEvent.End,
        _ => null,
    };

    /// <inheritdoc />
    public void PrepareWindow(MenuWindowTask window) => _renderer?.Prepare(window);

    /// <inheritdoc />
    public void DrawScreen(MenuScreenTask screen) =>
        _renderer?.Draw(_batch, screen, _screenWidth(), _screenHeight());

    /// <inheritdoc />
    public void DrawPopup(DialogWindowTask popup, int alpha) =>
        _renderer?.DrawPopup(_batch, popup, alpha, _screenWidth(), _screenHeight());

    /// <inheritdoc />
    public IEnumerable<char> DrainTypedText()
    {
        // Like DrainEvents, this reuses one list, so results from the previous call are lost on
        // the next.
        _typed.Clear();
        while (_input.Keyboard.TryDequeueCharacter(out char c))
        {
            _typed.Add(c);
        }

        return _typed;
    }

    private readonly List<char> _typed = new();

    /// <inheritdoc />
    public void DrawPointer(int x, int y) =>
        _renderer?.DrawPointer(_batch, x, y, _screenWidth(), _screenHeight());

    /// <inheritdoc />
    public void PlaySound(string name)
    {
        // A missing sound system or an empty name skips playback silently rather than failing.
        if (_sounds is null || string.IsNullOrEmpty(name))
        {
            return;
        }

        // Menu sounds play in the interface category at priority 100; the other voice settings are
        // left at their defaults.
        _sounds.Play(
            name,
            FentaTec.Audio.VoiceParameters.Default with
            {
                Category = FentaTec.Audio.SoundCategory.Interface,
                Priority = 100,
            });
    }

    /// <inheritdoc />
    public void LeaveMenus(MenuManagerState state)
    {
        // The state is logged before the callback runs, so the log line still appears if the
        // callback throws.
        _logger.Information(LogCategory, $"Leaving the menus: {state}.");
        _leave(state);
    }

    private static (int X, int Y) ToAuthoredCore(
        int x, int y, int width, int height, int scale)
    {
        // A scale below 1 is treated as 1, which also avoids dividing by zero. The offset from the
        // screen centre is divided by the factor and then re-centred on (320, 240). For example,
        // on a 1920x1080 window at scale 2, pixel (1600, 540) maps to ((1600-960)/2+320, 0+240) =
        // (640, 240). Integer division truncates toward zero, so fractional offsets round toward
        // the centre.
        int factor = scale < 1 ? 1 : scale;
        return
        (
            ((x - (width >> 1)) / factor) + 320,
            ((y - (height >> 1)) / factor) + 240
        );
    }

    private (int X, int Y) ToAuthored(int x, int y)
    {
        int width = _screenWidth();
        int height = _screenHeight();
        // The effective scale is resolved from the configured Scale and the current window size on
        // every call, so a window resize is picked up immediately.
        return ToAuthoredCore(x, y, width, height, FentaTec.Core.Graphics.UiScale.Resolve(Scale, width, height));
    }

    /// <summary>
    /// The operator's whole-game interface scale for backdrop-free
    /// overlays; the 640x480 backdrops keep the window pixel aspect.
    /// </summary>
    public int Scale { get; }

    /// <inheritdoc />
    public void CloseScreens()
    {
        // Clearing the field makes later draw calls, and repeated calls to this method, do
        // nothing.
        _renderer?.Dispose();
        _renderer = null;
    }

    /// <inheritdoc />
    public void Dispose() => CloseScreens();
}
