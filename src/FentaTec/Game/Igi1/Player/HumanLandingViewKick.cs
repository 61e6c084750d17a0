namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// The landing view kick: a fifteen-tick sinusoidal height offset installed when a fall
/// lands, evaluated once per tick until its phase reaches half a turn.
/// </summary>
public sealed class HumanLandingViewKick
{
    /// <summary>Radians advanced per shake tick.</summary>
    public const float PhaseStepRadians = 0.20943952f;

    /// <summary>The shake finishes when the phase reaches this value.</summary>
    public const float EndPhaseRadians = MathF.PI;

    /// <summary>The share of the height kick applied to the view model.</summary>
    public const float ViewModelShare = 0.075f;

    public const int DurationTicks = 15;

    private float _amplitudeUnits;
    private float _phaseRadians;

    /// <summary>
    /// The landing's height offset this tick, in world units.
    /// </summary>
    public float OffsetUnits { get; private set; }

    /// <summary>
    /// The view model's share of the offset.
    /// </summary>
    public float ViewModelOffsetUnits => OffsetUnits * ViewModelShare;

    /// <summary>True while the landing shakes.</summary>
    public bool IsActive => _amplitudeUnits != 0f;

    /// <summary>
    /// Starts a shake with the given height amplitude.
    /// </summary>
    public void Install(float amplitudeUnits)
    {
        // An amplitude of zero installs nothing, since IsActive tests the amplitude.
        _amplitudeUnits = amplitudeUnits;
        _phaseRadians = 0f;
        OffsetUnits = 0f;
    }

    /// <summary>
    /// Evaluates the shake's offset for this tick: sinusoidal, zero once it has run out.
    /// </summary>
    public void Advance()
    {
        if (!IsActive)
        {
            OffsetUnits = 0f;
            return;
        }
        // The offset uses the phase before the step, so the first active tick yields sin(0) = 0.
        OffsetUnits = _amplitudeUnits * MathF.Sin(_phaseRadians);
        _phaseRadians += PhaseStepRadians;
        // The float sum may land just short of pi and take one tick more, giving 15 or 16
        // evaluated ticks; the last offset is near zero.
        if (_phaseRadians >= EndPhaseRadians) _amplitudeUnits = 0f;
    }

    /// <summary>No shake, no offset.</summary>
    public void Reset()
    {
        _amplitudeUnits = 0f;
        _phaseRadians = 0f;
        OffsetUnits = 0f;
    }
}
