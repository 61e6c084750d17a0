using System;

namespace FentaTec.Input;

/// <summary>Mouse button identifiers.</summary>
public enum MouseButton
{
    /// <summary>Primary button.</summary>
    Left,

    /// <summary>Secondary button.</summary>
    Right,

    /// <summary>Wheel button.</summary>
    Middle,

    /// <summary>First extra button.</summary>
    Extra1,

    /// <summary>Second extra button.</summary>
    Extra2
}

/// <summary>
/// Mouse pointer position, button, and wheel state for the current frame.
/// Distances are outer-window pixels; wheel deltas are in scroll notches,
/// positive away from the user. Buttons are indexed by <see cref="MouseButton"/>.
/// </summary>
public sealed class MouseState
{
    /// <summary>Number of mouse buttons; vectors are this long.</summary>
    public const int ButtonCount = 5;

    readonly bool[] _current = new bool[ButtonCount];
    readonly bool[] _previous = new bool[ButtonCount];
    readonly bool[] _held = new bool[ButtonCount];
    float _deltaX;
    float _deltaY;
    float _wheelDelta;

    /// <summary>
    /// True while user-interface input is captured. Pointer position remains
    /// current; gameplay buttons read false, and cumulative movement and wheel
    /// motion read zero.
    /// </summary>
    public bool Captured { get; set; }

    /// <summary>
    /// Pointer horizontal position measured from the left edge of the window.
    /// </summary>
    public float X { get; private set; }

    /// <summary>
    /// Pointer vertical position measured from the top edge of the window.
    /// </summary>
    public float Y { get; private set; }

    /// <summary>
    /// Cumulative horizontal pointer motion during the current frame.
    /// </summary>
    public float DeltaX
    {
        // Motion keeps accumulating while captured; it is only hidden, and the hidden movement is
        // still lost at the next BeginFrame.
        get => Captured ? 0f : _deltaX;
        private set => _deltaX = value;
    }

    /// <summary>
    /// Cumulative vertical pointer motion during the current frame.
    /// </summary>
    public float DeltaY
    {
        get => Captured ? 0f : _deltaY;
        private set => _deltaY = value;
    }

    /// <summary>
    /// Cumulative wheel movement during the current frame, measured in scroll
    /// notches. Positive values move away from the user.
    /// </summary>
    public float WheelDelta
    {
        get => Captured ? 0f : _wheelDelta;
        private set => _wheelDelta = value;
    }

    /// <summary>
    /// Starts a frame by copying the current buttons into the previous frame
    /// and clearing accumulated pointer motion.
    /// </summary>
    public void BeginFrame()
    {
        Captured = false;
        for (var index = 0; index < ButtonCount; index++)
        {
            // A held flag stays only while the button is still down, so a button that was taken
            // and then let go becomes readable again at the next frame.
            _held[index] &= _current[index];
        }

        // Previous takes current buttons only; pointer position is absolute and carries over
        // untouched.
        _current.AsSpan().CopyTo(_previous);
        DeltaX = 0f;
        DeltaY = 0f;
        WheelDelta = 0f;
    }

    /// <summary>
    /// Stores the pointer's absolute position in window pixels.
    /// </summary>
    public void SetPosition(float x, float y)
    {
        X = x;
        Y = y;
    }

    /// <summary>
    /// Adds relative pointer motion in window pixels.
    /// </summary>
    public void AddMotion(float dx, float dy)
    {
        DeltaX += dx;
        DeltaY += dy;
    }

    /// <summary>
    /// Adds vertical wheel motion in scroll notches. Scrolling away from the
    /// user is positive.
    /// </summary>
    public void AddWheel(float delta) => WheelDelta += delta;

    /// <summary>
    /// Stores a mouse button's current state.
    /// </summary>
    public void SetButton(MouseButton button, bool down)
    {
        var index = (int)button;
        // Casting an undefined value to MouseButton could fall outside the array, so the index
        // range is checked explicitly.
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, ButtonCount);
        _current[index] = down;
    }

    /// <summary>Acknowledges a button's current pressure for future edges.</summary>
    public void TakePress(MouseButton button)
    {
        var index = (int)button;
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, ButtonCount);
        // Marking the button held hides its down, press and release reports until it is let go and
        // a frame starts.
        _held[index] = _current[index];
    }

    /// <summary>True while a button is held; false while captured.</summary>
    public bool IsDown(MouseButton button)
        => !Captured && !_held[(int)button] && _current[(int)button];

    /// <summary>True on the first frame a button is held; false while captured.</summary>
    public bool WasPressed(MouseButton button)
        => !Captured
           && !_held[(int)button]
           && _current[(int)button]
           && !_previous[(int)button];

    /// <summary>True on the first frame a button is no longer held; false while captured.</summary>
    public bool WasReleased(MouseButton button)
        => !Captured
           && !_held[(int)button]
           && !_current[(int)button]
           && _previous[(int)button];

    /// <summary>
    /// Clears all button state, pointer motion, and wheel motion.
    /// </summary>
    public void Reset()
    {
        // Reset does not clear X, Y or Captured, and it also wipes previous, so no release edges
        // follow it.
        _current.AsSpan().Clear();
        _previous.AsSpan().Clear();
        _held.AsSpan().Clear();
        DeltaX = 0f;
        DeltaY = 0f;
        WheelDelta = 0f;
    }
}
