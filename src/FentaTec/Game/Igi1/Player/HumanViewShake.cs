namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// The camera shake: a random rotation triple and a random position pair, scaled by an
/// intensity that starts at one on install and fades linearly to zero over the given
/// number of ticks.
/// </summary>
public sealed class HumanViewShake
{
    /// <summary>
    /// Maximum position contribution of a hit, world units.
    /// </summary>
    public const float HitPositionUnits = 204.8f;

    /// <summary>
    /// Maximum angle contribution of a hit: 0.75 degrees, in radians.
    /// </summary>
    public const float HitAngleRadians = 0.01308997f;

    public const int HitTicks = 15;
    public const int FenceTicks = 45;

    private float _intensity;
    private float _positionUnits;
    private float _angleRadians;
    private float _fadePerTick;

    /// <summary>The current pitch contribution, radians.</summary>
    public float Pitch { get; private set; }

    /// <summary>The current roll contribution, radians.</summary>
    public float Roll { get; private set; }

    /// <summary>The current yaw contribution, radians.</summary>
    public float Yaw { get; private set; }

    /// <summary>World units along the view's right vector.</summary>
    public float RightUnits { get; private set; }

    /// <summary>World units along the view's up vector.</summary>
    public float UpUnits { get; private set; }

    /// <summary>True while an install has not run out.</summary>
    public bool IsActive => _intensity != 0f;

    /// <summary>Installs a shake at full intensity.</summary>
    public void Install(float positionUnits, float angleRadians, int ticks)
    {
        // Zero ticks would make the fade per tick infinite, so it is refused.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(ticks);
        _intensity = 1f;
        _positionUnits = positionUnits;
        _angleRadians = angleRadians;
        // For example, 15 ticks fade by 1/15 each, so the shake gives 15 nonzero steps.
        _fadePerTick = 1f / ticks;
    }

    /// <summary>
    /// Evaluates this step's contribution: <paramref name="random"/> is the {0,1} random
    /// source, queried once per channel.
    /// </summary>
    public void Advance(Func<double> random)
    {
        ArgumentNullException.ThrowIfNull(random);
        if (_intensity == 0f)
        {
            Pitch = Roll = Yaw = RightUnits = UpUnits = 0f;
            return;
        }
        // The angle and position scale with the intensity before this step's fade, so the first
        // step is at full strength.
        float angle = _angleRadians * _intensity;
        Pitch = angle * Signed(random);
        Roll = angle * Signed(random);
        Yaw = angle * Signed(random);
        float position = _positionUnits * _intensity;
        RightUnits = position * Signed(random);
        UpUnits = position * Signed(random);
        // Either branch clamps at zero so the fade never overshoots; IsActive then turns false.
        _intensity = _intensity > 0f ? Math.Max(0f, _intensity - _fadePerTick) : Math.Min(0f, _intensity + _fadePerTick);
    }

    /// <summary>Clears the install; contributions zero.</summary>
    public void Reset()
    {
        _intensity = 0f;
        Pitch = Roll = Yaw = RightUnits = UpUnits = 0f;
    }

    private static float Signed(Func<double> random)
    {
        double unit = random();
        // Maps 0..1 to -1..1, e.g. 0.75 gives 0.5.
        return (float)((unit - 0.5) + (unit - 0.5));
    }
}
