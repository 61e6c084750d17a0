/*
 * Reduces keyboard and gamepad input each frame to one navigation direction plus Accept and Back
 * flags. Update reads the held direction and fires it on the frame it changes, then again after a
 * delay and at fixed intervals. When nothing fired, it falls back to directions from queued key
 * presses. The flags come from queued presses or from this frame's button presses, and Reset
 * clears the held state so the next held direction fires at once.
 */
using FentaTec.Input;

namespace FentaTec.UI.Focus;

public sealed class UiNavigation {
    /// <summary>
    /// Left-stick deflection beyond this value counts as a held direction.
    /// </summary>
    private const float DeadZone = 0.5f;
    private const float InitialRepeatDelay = KeyRepeater.DefaultDelay;
    /// <summary>
    /// This repeat interval is slower than KeyRepeater's default, while the initial delay matches
    /// it.
    /// </summary>
    private const float RepeatInterval = 0.11f;
    private NavDirection? _held;
    private float _repeatCountdown;

    public NavDirection? Direction { get; private set; }
    public bool Accept { get; private set; }
    public bool Back { get; private set; }

    public void Update(FentaTec.Input.InputState input, float elapsedSeconds)
        => Update(input, elapsedSeconds, true);

    public void Update(FentaTec.Input.InputState input, float elapsedSeconds, bool consumeQueuedNavigation) {
        ArgumentNullException.ThrowIfNull(input);
        // Direction is set only on frames that fire, so every update clears it first.
        Direction = null;
        var current = ReadDirection(input);
        var queuedAccept = false;
        NavDirection? queuedDirection = null;
        // Draining keeps only the last queued direction, and any queued Enter, NumPadEnter or
        // Space sets accept. When consumeQueuedNavigation is false, the queue is left untouched.
        while (consumeQueuedNavigation && input.Keyboard.TryDequeueNavigationPress(out var queued)) {
            switch (queued) {
                case KeyCode.Enter or KeyCode.NumPadEnter or KeyCode.Space:
                    queuedAccept = true;
                    break;
                case KeyCode.NumPad8 or KeyCode.Up:
                    queuedDirection = NavDirection.Up;
                    break;
                case KeyCode.NumPad2 or KeyCode.Down:
                    queuedDirection = NavDirection.Down;
                    break;
                case KeyCode.NumPad4 or KeyCode.Left:
                    queuedDirection = NavDirection.Left;
                    break;
                case KeyCode.NumPad6 or KeyCode.Right:
                    queuedDirection = NavDirection.Right;
                    break;
            }
        }
        // A newly held direction fires at once and then waits 0.4 s. Releasing sets _held to null
        // without firing.
        if (current != _held) {
            _held = current;
            if (current is { } direction) {
                Direction = direction;
                _repeatCountdown = InitialRepeatDelay;
            }
        } else if (current is { } direction) {
            _repeatCountdown -= elapsedSeconds;
            if (_repeatCountdown <= 0) {
                Direction = direction;
                // Adding the interval instead of resetting carries the overshoot. With 0.02 s left
                // and a 0.05 s frame, the countdown reaches -0.03, fires and restarts at 0.08.
                _repeatCountdown += RepeatInterval;
            }
        }
        // Queued presses supply a direction only when held input did not fire this frame.
        Direction ??= queuedDirection;
        var keyboard = input.Keyboard;
        var gamepad = input.Gamepad;
        Accept = queuedAccept
            || keyboard.WasPressed(KeyCode.Enter) || keyboard.WasPressed(KeyCode.NumPadEnter) || keyboard.WasPressed(KeyCode.Space)
            || gamepad.WasPressed(GamepadButton.South);
        Back = keyboard.WasPressed(KeyCode.Escape) || gamepad.WasPressed(GamepadButton.East);
    }

    public void Reset() {
        _held = null;
        _repeatCountdown = 0;
        Direction = null;
        Accept = false;
        Back = false;
    }

    private static NavDirection? ReadDirection(FentaTec.Input.InputState input) {
        var keyboard = input.Keyboard;
        var gamepad = input.Gamepad;
        var up = keyboard.IsDown(KeyCode.Up) || keyboard.IsDown(KeyCode.NumPad8) || gamepad.IsDown(GamepadButton.DpadUp) || gamepad.LeftStickY < -DeadZone;
        var down = keyboard.IsDown(KeyCode.Down) || keyboard.IsDown(KeyCode.NumPad2) || gamepad.IsDown(GamepadButton.DpadDown) || gamepad.LeftStickY > DeadZone;
        var left = keyboard.IsDown(KeyCode.Left) || keyboard.IsDown(KeyCode.NumPad4) || gamepad.IsDown(GamepadButton.DpadLeft) || gamepad.LeftStickX < -DeadZone;
        var right = keyboard.IsDown(KeyCode.Right) || keyboard.IsDown(KeyCode.NumPad6) || gamepad.IsDown(GamepadButton.DpadRight) || gamepad.LeftStickX > DeadZone;
        var vertical = (down ? 1 : 0) - (up ? 1 : 0);
        var horizontal = (right ? 1 : 0) - (left ? 1 : 0);
        // A diagonal resolves to the stick's stronger axis. When the stick axes are equal, as with
        // a stick at rest, vertical wins, so Up with Right gives Up. Opposite inputs on one axis
        // cancel.
        if (vertical != 0 && horizontal != 0) {
            return MathF.Abs(gamepad.LeftStickX) > MathF.Abs(gamepad.LeftStickY)
                ? horizontal > 0 ? NavDirection.Right : NavDirection.Left
                : vertical > 0 ? NavDirection.Down : NavDirection.Up;
        }
        if (vertical != 0) return vertical > 0 ? NavDirection.Down : NavDirection.Up;
        if (horizontal != 0) return horizontal > 0 ? NavDirection.Right : NavDirection.Left;
        return null;
    }
}
