using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// The binoculars' open/close state, kept separate so the timing is
/// observable without a graphics device or a running game session.
/// </summary>
public sealed class BinocularOptics
{
    /// <summary>Seconds from fully closed to fully open.</summary>
    public const float OpenSeconds = 0.35f;

    /// <summary>Closing runs faster than opening.</summary>
    private const float CloseRateMultiplier = 1.6f;

    /// <summary>
    /// Largest elapsed step a single update may accept. A frame stall or a
    /// paused debugger must not jump the binoculars clear across their travel.
    /// </summary>
    private const float MaxStepSeconds = 0.1f;

    private float _amount;
    private float _seconds;

    /// <summary>The current opening, zero closed through one fully open.</summary>
    public float Amount => _amount;

    /// <summary>Accumulated time in seconds, across open and close stages.</summary>
    public float Seconds => _seconds;

    /// <summary>The display settings this state selects.</summary>
    public BinocularDisplaySettings Display => new(_amount, 0f, _seconds);

    /// <summary>Advances the opening toward open or closed. Negative elapsed time is ignored.</summary>
    public void Update(bool open, float elapsedSeconds)
    {
        // A 0.5 s stall counts as 0.1 s, which opens about 29% of the travel instead of the whole
        // of it.
        float dt = Math.Clamp(elapsedSeconds, 0f, MaxStepSeconds);
        // Accumulates while closed as well, so it keeps growing until Reset.
        _seconds += dt;

        // With a 0.35 s open time, a 60 Hz frame adds about 0.048 to the opening.
        float rate = dt / OpenSeconds;
        _amount = open
            ? MathF.Min(1f, _amount + rate)
            : MathF.Max(0f, _amount - rate * CloseRateMultiplier);
    }

    /// <summary>Returns to fully closed with no elapsed display time.</summary>
    public void Reset()
    {
        // Both fields are zeroed together, so the next Display starts from a closed state with no
        // elapsed time.
        _amount = 0f;
        _seconds = 0f;
    }
}
