namespace FentaTec.UI.Animation;

/// <summary>
/// A value that follows a target as a critically damped spring: it sets off at once, slows as it
/// nears the target and settles there without overshooting a still target. A moving target is
/// chased smoothly, the velocity carried across the change. <see cref="Update"/> integrates it.
/// </summary>
public sealed class Spring
{
    /// <summary>Closer than this to a target it is no longer moving towards, the value lands on it exactly.</summary>
    private const float SettleDistance = 1e-4f;

    private readonly float _smoothTime;
    private float _velocity;

    /// <summary>
    /// A spring resting at <paramref name="value"/>. <paramref name="smoothTime"/> is roughly the
    /// seconds it takes to cover most of the way to a new target; zero or less makes it jump.
    /// </summary>
    public Spring(float value, float smoothTime)
    {
        Value = value;
        Target = value;
        _smoothTime = smoothTime;
    }

    /// <summary>The current value.</summary>
    public float Value { get; private set; }

    /// <summary>Where the value is heading; setting it keeps the current value and velocity.</summary>
    public float Target { get; set; }

    /// <summary>Advances the spring by <paramref name="elapsedSeconds"/>.</summary>
    public void Update(float elapsedSeconds)
    {
        if (elapsedSeconds <= 0f)
        {
            return;
        }
        if (_smoothTime <= 0f)
        {
            SnapTo(Target);
            return;
        }
        // The closed-form step of a critically damped oscillator with angular frequency 2/smoothTime;
        // the exponential decay is the usual polynomial approximation, exact to well under a percent
        // and stable at any step length.
        float omega = 2f / _smoothTime;
        float x = omega * elapsedSeconds;
        float decay = 1f / (1f + x + (0.48f * x * x) + (0.235f * x * x * x));
        float change = Value - Target;
        float temp = (_velocity + (omega * change)) * elapsedSeconds;
        _velocity = (_velocity - (omega * temp)) * decay;
        Value = Target + ((change + temp) * decay);
        // Once it is all but there and barely moving it is put on the target, so a settled spring
        // compares equal to it.
        if (MathF.Abs(Value - Target) < SettleDistance && MathF.Abs(_velocity) < SettleDistance / elapsedSeconds)
        {
            SnapTo(Target);
        }
    }

    /// <summary>Puts both the value and the target at <paramref name="value"/>, at rest.</summary>
    public void SnapTo(float value)
    {
        Value = value;
        Target = value;
        _velocity = 0f;
    }
}
