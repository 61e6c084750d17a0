namespace FentaTec.Input;

/// <summary>
/// Aggregates keyboard, mouse, and gamepad state for one application.
/// Normal collection starts each frame; suppression releases devices and
/// clears keyboard queues and mouse movement.
/// </summary>
public sealed class InputState
{
    /// <summary>
    /// Keyboard state shared by the game and application UI.
    /// </summary>
    public KeyboardState Keyboard { get; } = new();

    /// <summary>
    /// Mouse state shared by the game and application UI.
    /// </summary>
    public MouseState Mouse { get; } = new();

    /// <summary>
    /// Gamepad state shared by the game and application UI.
    /// </summary>
    public GamepadState Gamepad { get; } = new();

    /// <summary>
    /// Touch state currently supplied by a backend that has a touchscreen.
    /// </summary>
    public TouchState Touch { get; } = new();

    /// <summary>
    /// Rotational motion state supplied by a backend with motion sensors.
    /// </summary>
    public MotionState Motion { get; } = new();

    /// <summary>
    /// True to release current device state at each frame start, clearing
    /// keyboard queues and mouse movement while keeping releases detectable.
    /// </summary>
    public bool Suppressed { get; set; }

    /// <summary>
    /// True when a keyboard, mouse, or gamepad input is captured.
    /// Setting it sets the capture flag on all three devices.
    /// </summary>
    public bool Captured
    {
        // The getter reports true if any one device is captured, even when the others were set
        // separately.
        get => Keyboard.Captured || Mouse.Captured || Gamepad.Captured;
        set
        {
            Keyboard.Captured = value;
            Mouse.Captured = value;
            Gamepad.Captured = value;
        }
    }

    /// <summary>
    /// Starts a backend's per-frame update: every device begins its next
    /// frame, then suppression releases current device state and clears
    /// mouse movement when enabled.
    /// </summary>
    public void BeginFrame()
    {
        // Capture lasts one frame only; a menu that owns input must set it again after every
        // BeginFrame.
        Captured = false;
        // Touch and motion start their frame even while suppressed; they have no capture flag and
        // are not released here.
        Touch.BeginFrame();
        Motion.BeginFrame();
        if (Suppressed)
        {
            // Keyboard.Release both copies current to previous and clears it, so it stands in for
            // BeginFrame; calling BeginFrame as well would erase the release edges.
            Keyboard.Release();
            // BeginFrame copies the held buttons to previous and clears movement; only the current
            // buttons are then let go, so every held mouse button reports a release edge.
            Mouse.BeginFrame();
            foreach (MouseButton button in Enum.GetValues<MouseButton>())
                Mouse.SetButton(button, false);
            // BeginFrame has to run before Release, because Release overwrites previous with the
            // buttons that were held.
            Gamepad.BeginFrame();
            Gamepad.Release();
        }
        else
        {
            Keyboard.BeginFrame();
            Mouse.BeginFrame();
            Gamepad.BeginFrame();
        }
    }

    /// <summary>
    /// Resets every device's current, previous, and queued state.
    /// </summary>
    public void Reset()
    {
        // Touch and motion are left as they are; only keyboard, mouse and gamepad are reset.
        Keyboard.Reset();
        Mouse.Reset();
        Gamepad.Reset();
    }
}
