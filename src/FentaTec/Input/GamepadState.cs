namespace FentaTec.Input;

/// <summary>Controller button identifiers.</summary>
public enum GamepadButton
{
    /// <summary>Lower face button (A).</summary>
    South,

    /// <summary>Right face button (B).</summary>
    East,

    /// <summary>Left face button (X).</summary>
    West,

    /// <summary>Upper face button (Y).</summary>
    North,

    /// <summary>Left shoulder button.</summary>
    LeftShoulder,

    /// <summary>Right shoulder button.</summary>
    RightShoulder,

    /// <summary>Left stick click.</summary>
    LeftStick,

    /// <summary>Right stick click.</summary>
    RightStick,

    /// <summary>Start button.</summary>
    Start,

    /// <summary>Back button.</summary>
    Back,

    /// <summary>Directional pad up.</summary>
    DpadUp,

    /// <summary>Directional pad down.</summary>
    DpadDown,

    /// <summary>Directional pad left.</summary>
    DpadLeft,

    /// <summary>Directional pad right.</summary>
    DpadRight
}

/// <summary>
/// Controller button, stick, and trigger state for the current and previous
/// frame. Stick and trigger values are in the -1..1 and 0..1 ranges.
/// </summary>
public sealed class GamepadState
{
    /// <summary>
    /// One bit per GamepadButton value, so this must match the enum's member count; 14 bits fit
    /// easily in a uint.
    /// </summary>
    const int ButtonCount = 14;
    /// <summary>
    /// Mask of the low 14 bits: (1 &lt;&lt; 14) - 1 = 0x3FFF, one set bit for each defined button.
    /// </summary>
    const uint AllButtons = (1u << ButtonCount) - 1u;

    uint _current;
    uint _previous;

    /// <summary>
    /// True while a controller is connected and its state is current.
    /// </summary>
    public bool IsConnected { get; set; }

    /// <summary>
    /// True when the user interface owns input and gameplay reads zero.
    /// </summary>
    public bool Captured { get; set; }

    /// <summary>Left stick horizontal axis.</summary>
    public float LeftStickX { get; private set; }

    /// <summary>Left stick vertical axis.</summary>
    public float LeftStickY { get; private set; }

    /// <summary>Right stick horizontal axis.</summary>
    public float RightStickX { get; private set; }

    /// <summary>Right stick vertical axis.</summary>
    public float RightStickY { get; private set; }

    /// <summary>Left trigger value.</summary>
    public float LeftTrigger { get; private set; }

    /// <summary>Right trigger value.</summary>
    public float RightTrigger { get; private set; }

    /// <summary>Starts a frame by making the current state previous.</summary>
    public void BeginFrame() => _previous = _current;

    /// <summary>
    /// Sets the current pressed state for one button.
    /// </summary>
    public void SetButton(GamepadButton button, bool down)
    {
        // The button's ordinal picks its bit, so DpadRight (13) maps to 0x2000.
        uint mask = 1u << (int)button;
        if (down)
        {
            _current |= mask;
        }
        else
        {
            _current &= ~mask;
        }
    }

    /// <summary>Sets both left-stick axes.</summary>
    public void SetLeftStick(float x, float y)
    {
        LeftStickX = x;
        LeftStickY = y;
    }

    /// <summary>Sets both right-stick axes.</summary>
    public void SetRightStick(float x, float y)
    {
        RightStickX = x;
        RightStickY = y;
    }

    /// <summary>Sets both trigger values.</summary>
    public void SetTriggers(float left, float right)
    {
        LeftTrigger = left;
        RightTrigger = right;
    }

    /// <summary>True while a button is pressed.</summary>
    public bool IsDown(GamepadButton button)
        => !Captured && (_current & (1u << (int)button)) != 0u;

    /// <summary>True on the frame a button becomes pressed.</summary>
    public bool WasPressed(GamepadButton button)
    {
        // Capture hides edges from gameplay, but the bits keep updating, so edges computed after
        // capture ends still reflect real presses.
        if (Captured)
        {
            return false;
        }

        uint mask = 1u << (int)button;
        // A press edge is set now and clear in the previous frame; it holds for exactly one frame
        // after BeginFrame copies the state.
        return (_current & mask) != 0u && (_previous & mask) == 0u;
    }

    /// <summary>True on the frame a button becomes released.</summary>
    public bool WasReleased(GamepadButton button)
    {
        if (Captured)
        {
            return false;
        }

        uint mask = 1u << (int)button;
        // A release edge is clear now and set in the previous frame, the mirror of WasPressed.
        return (_current & mask) == 0u && (_previous & mask) != 0u;
    }

    /// <summary>Resets every button, axis, trigger, and its previous state.</summary>
    public void Reset()
    {
        _current = 0u;
        _previous = 0u;
        // Axes are cleared along with buttons so that a disconnected controller reads as centred
        // with its triggers up.
        LeftStickX = LeftStickY = RightStickX = RightStickY = 0f;
        LeftTrigger = RightTrigger = 0f;
        // Unlike Release, Reset also marks the controller as disconnected.
        IsConnected = false;
    }

    /// <summary>
    /// Releases every pressed button and clears each axis and trigger while
    /// remembering the released frame. The connection state is unchanged.
    /// </summary>
    public void Release()
    {
        // Storing the held buttons as previous makes every one of them report WasReleased on this
        // frame, unless the frame is captured.
        _previous = _current & AllButtons;
        // Clearing current after copying it is what produces the release edge; doing these in the
        // other order would lose the edge.
        _current = 0u;
        LeftStickX = LeftStickY = RightStickX = RightStickY = 0f;
        LeftTrigger = RightTrigger = 0f;
    }
}
