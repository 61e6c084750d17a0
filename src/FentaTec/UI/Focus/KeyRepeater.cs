/*
 * Turns one held key into a press followed by timed repeats. Poll returns true on the press, again
 * once the hold reaches Delay and then every Interval, and it resets on release.
 */
using FentaTec.Input;

namespace FentaTec.UI.Focus;

public sealed class KeyRepeater {
    public const float DefaultDelay = 0.4f, DefaultInterval = 0.035f;
    private float _held, _until;
    private bool _repeating;

    public KeyRepeater(float delay = DefaultDelay, float interval = DefaultInterval) {
        Delay = MathF.Max(0, delay);
        Interval = MathF.Max(0.001f, interval);
    }

    public float Delay { get; }
    public float Interval { get; }

    public bool Poll(KeyboardState keyboard, KeyCode key, float elapsedSeconds) {
        ArgumentNullException.ThrowIfNull(keyboard);
        if (keyboard.WasPressed(key)) {
            _held = 0; _until = Delay; _repeating = true;
            return true;
        }
        if (!_repeating || !keyboard.IsDown(key)) {
            Reset();
            return false;
        }
        _held += elapsedSeconds;
        if (_held < _until) return false;
        // The threshold advances one interval per poll, so a long frame yields a single repeat.
        // The 0.001 floor on Interval stops every poll from firing.
        _until += Interval;
        return true;
    }

    public void Reset() {
        _held = 0; _until = Delay; _repeating = false;
    }
}
