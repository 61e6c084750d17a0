namespace FentaTec.UI.Animation;

/// <summary>
/// A value that travels to a target over a fixed duration along an <see cref="Ease"/> curve.
/// <see cref="Retarget"/> starts a new leg from wherever the value is now; <see cref="Update"/>
/// advances it.
/// </summary>
public sealed class Tween
{
    private readonly float _duration;
    private readonly Ease _ease;
    private float _from;
    private float _to;
    private float _elapsed;

    /// <summary>A tween resting at <paramref name="value"/> whose legs take <paramref name="duration"/> seconds.</summary>
    public Tween(float value, float duration, Ease ease)
    {
        _duration = duration;
        _ease = ease;
        SnapTo(value);
    }

    /// <summary>The current value.</summary>
    public float Value { get; private set; }

    /// <summary>True once the current leg has run its full duration (and at rest).</summary>
    public bool IsComplete => _elapsed >= _duration;

    /// <summary>
    /// Heads for <paramref name="target"/> from the current value, over the full duration. Asking
    /// for the target already being headed for changes nothing, so it can be called every frame.
    /// </summary>
    public void Retarget(float target)
    {
        if (target == _to)
        {
            return;
        }
        _from = Value;
        _to = target;
        _elapsed = 0f;
        // A zero-length tween arrives at once.
        if (_duration <= 0f)
        {
            Value = target;
        }
    }

    /// <summary>Puts the value at <paramref name="value"/>, at rest there.</summary>
    public void SnapTo(float value)
    {
        _from = value;
        _to = value;
        Value = value;
        _elapsed = MathF.Max(0f, _duration);
    }

    /// <summary>Advances the current leg by <paramref name="elapsedSeconds"/>.</summary>
    public void Update(float elapsedSeconds)
    {
        if (IsComplete || elapsedSeconds <= 0f)
        {
            return;
        }
        _elapsed = MathF.Min(_duration, _elapsed + elapsedSeconds);
        Value = _elapsed >= _duration
            ? _to
            : _from + ((_to - _from) * Easing.Evaluate(_ease, _elapsed / _duration));
    }
}
