/*
 * Adapts engine input, sprite batching, sound and logging to the IRetailMenuPresenter contract
 * that the menu system drives. The constructor takes its collaborators from a
 * RetailMenuPresentationRequest and creates a MenuRenderer. Drawing calls forward to that renderer
 * with the current screen size and do nothing once CloseScreens has disposed it. Key and button
 * state is polled on request, while key presses and typed characters are dequeued into reusable
 * lists that each drain call clears and refills. Pointer coordinates are converted from window
 * pixels into authored menu space centred on (320, 240).
 */
using GarnoVik.Audio;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Game.Menus;
using GarnoVik.Input;
using GarnoVik.Rendering;
using GarnoVik.Engine.Audio;

namespace GarnoVik.Presentation.Igi1.Menus;

/// <summary>
/// Retail-IGI menu presenter. This port submits renderer work only; the caller owns
/// the ordinary window, presentation, and frame lifecycle.
/// </summary>
public sealed class RetailMenuHost : IRetailMenuPresenter
{
    private const string LogCategory = "Menu";

    private readonly IGarnoVikLogger _logger;
    private readonly InputState _input;
    private readonly SpriteBatch _batch;
    private readonly Func<int> _screenWidth;
    private readonly Func<int> _screenHeight;
    private readonly Action<MenuManagerState> _leave;
    private readonly SoundSystem? _sounds;
    private MenuRenderer? _renderer;
    /// <summary>
    /// Both buffers are returned directly by the drain methods, so callers must finish reading them
    /// before the next drain call overwrites them.
    /// </summary>
    private readonly List<MenuInputEvent> _events = [];
    private readonly List<char> _typed = [];

    /// <summary>
    /// Starts at MinValue so that the first drawn screen logs immediately, and after that at most
    /// once per second.
    /// </summary>
    private DateTime _lastMenuDrawDiag = DateTime.MinValue;

    /// <summary>
    /// Input, batch, both size callbacks, the leave callback and the logger are required. Sounds
    /// may be null, and then PlaySound does nothing.
    /// </summary>
    public RetailMenuHost(in RetailMenuPresentationRequest request)
    {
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
        _renderer = new MenuRenderer(request.Device, request.FileSystem,
            request.ResourcePath, request.Strings, request.ExtraArchives) { Scale = request.Scale };
    }

    public bool IsKeyDown(int scanCode)
    {
        // Codes outside 1..255 report not-down instead of wrapping through the byte cast. For
        // example, 0x101 returns false rather than testing key 1.
        return scanCode > 0 && scanCode <= 0xFF && _input.Keyboard.IsDown((KeyCode)(byte)scanCode);
    }

    public int MouseButtons
    {
        get
        {
            // Button i sets bit i for buttons 0 to 4, bit 8 means the wheel scrolled up and bit 9
            // means it scrolled down. For example, buttons 0 and 1 held with a downward scroll
            // give 3 | 512 = 515.
            int buttons = 0;
            for (int i = 0; i < 5; i++)
            {
                if (_input.Mouse.IsDown((MouseButton)i)) buttons |= 1 << i;
            }
            float wheel = _input.Mouse.WheelDelta;
            return buttons | (wheel > 0 ? (1 << 8) : wheel < 0 ? (1 << 9) : 0);
        }
    }

    /// <summary>
    /// Always succeeds, and the reported position is in authored menu coordinates rather than
    /// window pixels.
    /// </summary>
    public bool TryGetPointer(out int x, out int y, out bool buttonDown)
    {
        (x, y) = ToAuthored((int)_input.Mouse.X, (int)_input.Mouse.Y);
        buttonDown = _input.Mouse.IsDown(MouseButton.Left);
        return true;
    }

    public IEnumerable<MenuInputEvent> DrainEvents()
    {
        _events.Clear();
        // Every queued press is consumed, and keys that Map does not recognise are dropped rather
        // than left in the queue.
        while (_input.Keyboard.TryDequeuePress(out KeyCode key))
        {
            if (Map(key) is { } e) _events.Add(e);
        }
        return _events;
    }

    private static MenuInputEvent? Map(KeyCode key) => key switch
    {
        KeyCode.Down or KeyCode.NumPadDown => MenuInputEvent.NavDown,
        KeyCode.Up or KeyCode.NumPadUp => MenuInputEvent.NavUp,
        KeyCode.Left or KeyCode.NumPadLeft => MenuInputEvent.NavLeft,
        KeyCode.Right or KeyCode.NumPadRight => MenuInputEvent.NavRight,
        KeyCode.Return or KeyCode.NumPadEnter => MenuInputEvent.Select,
        KeyCode.Escape => MenuInputEvent.Back,
        KeyCode.Backspace => MenuInputEvent.Delete,
        KeyCode.Delete => MenuInputEvent.Clear,
        KeyCode.NumPadHome => MenuInputEvent.PrevPrimary,
        KeyCode.NumPadEnd => MenuInputEvent.NextPrimary,
        _ => null
    };

    public void PrepareWindow(MenuWindowTask window) => _renderer?.Prepare(window);

    public void DrawScreen(MenuScreenTask screen)
    {
        _renderer?.Draw(_batch, screen, _screenWidth(), _screenHeight());
        if (_renderer is not null)
        {
            var now = DateTime.UtcNow;
            // The diagnostic is throttled per host instance using wall-clock UTC time.
            if (now - _lastMenuDrawDiag >= TimeSpan.FromSeconds(1))
            {
                _lastMenuDrawDiag = now;
                _logger.Information(LogCategory,
                    $"[Diag] Menu draw: background='{screen.Background}' quads={_batch.QuadCount} drawCalls={_batch.DrawCallCount}");
            }
        }
    }

    public void DrawPopup(DialogWindowTask popup, int alpha)
    {
        _renderer?.DrawPopup(_batch, popup, alpha, _screenWidth(), _screenHeight());
    }

    public IEnumerable<char> DrainTypedText()
    {
        _typed.Clear();
        // Drain the queue every call, even when the save-name box is closed, so
        // keystrokes typed between edits do not accumulate and dump into the
        // next box the instant it opens.
        while (_input.Keyboard.TryDequeueCharacter(out char ch)) _typed.Add(ch);
        return _typed;
    }

    public void DrawPointer(int x, int y)
    {
        _renderer?.DrawPointer(_batch, x, y, _screenWidth(), _screenHeight());
    }

    public void PlaySound(string name)
    {
        // An empty or null name is ignored. Other names play in the effects category with priority
        // 100.
        if (_sounds is not null && !string.IsNullOrEmpty(name))
        {
            VoiceParameters parameters = VoiceParameters.Default;
            parameters.Category = SoundCategory.Effects;
            parameters.Priority = 100;
            _sounds.Play(name, parameters);
        }
    }

    public void LeaveMenus(MenuManagerState state)
    {
        _logger.Information(LogCategory, $"Leaving the menus: {state}.");
        _leave(state);
    }

    private static (int X, int Y) ToAuthoredCore(int x, int y, int width, int height, int scale)
    {
        // A scale below 1 is treated as 1, and offsets are measured from the window centre. For
        // example, in a 1920×1080 window at scale 2, the pixel (1000, 600) maps to (40/2+320,
        // 60/2+240) = (340, 270). Integer division truncates toward zero.
        int effective = scale < 1 ? 1 : scale;
        return ((x - (width >> 1)) / effective + 320,
                (y - (height >> 1)) / effective + 240);
    }

    private (int X, int Y) ToAuthored(int x, int y)
    {
        int width = _screenWidth(), height = _screenHeight();
        // The scale is resolved again on every call from Scale and the current window size, so
        // resizing takes effect immediately.
        return ToAuthoredCore(x, y, width, height, UiScale.Resolve(Scale, width, height));
    }

    public int Scale { get; }

    public void CloseScreens()
    {
        // After this call the renderer is null, so later prepare and draw calls do nothing, and a
        // second call also does nothing.
        _renderer?.Dispose();
        _renderer = null;
    }

    public void Dispose() => CloseScreens();
}
