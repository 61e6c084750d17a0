namespace FentaTec.Audio;

/// <summary>
/// A two-pole low-pass whose cutoff slides toward its target over time.
/// </summary>
/// <remarks>
/// This is what keeps a change in muffling from CLICKING: the cutoff moves a little on every
/// sample, so nothing leaps in one buffer.
/// </remarks>
public sealed class SmoothedLowPass
{
    /// <summary>
    /// The highest cutoff: above most hearing, so the filter is open and passes all audio.
    /// </summary>
    public const float OpenCutoffHz = 24000f;

    /// <summary>
    /// Lowest cutoff: the muffled-most setting; below it the audio is near silent anyway.
    /// </summary>
    public const float MinimumCutoffHz = 60f;

    readonly int _sampleRate;
    /// <summary>
    /// This is the fraction of the remaining gap closed on each sample. At 48 000 Hz with 0.2 s, it
    /// is 1 - e^(-1/9600), about 0.000104.
    /// </summary>
    readonly float _approach;

    // What the filter is applying, and what it is drifting toward. The applied coefficient is
    // mutated on the mixer thread only; the target ARRIVES from the game thread, so its reads and
    // writes go through volatile accesses.
    float _coefficient;
    /// <summary>
    /// The target is written by the game thread and read by the mixer thread, which is why it is
    /// accessed through Volatile.
    /// </summary>
    float _targetCoefficient;

    /// <summary>
    /// These are the two cascaded one-pole states, owned by the mixer thread.
    /// </summary>
    float _poleA, _poleB;

    /// <summary>Creates the filter with its cutoff already at <paramref name="cutoffHz"/>.</summary>
    /// <param name="sampleRate">The rate of the audio passing through. Needed to turn a cutoff in hertz into a per-sample coefficient, and to know whether the cutoff is already above Nyquist.</param>
    /// <param name="cutoffHz">The filter's resting cutoff.</param>
    /// <param name="smoothingSeconds">The time constant with which the cutoff approaches a new target.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="sampleRate"/> or <paramref name="smoothingSeconds"/> is zero or negative.</exception>
    public SmoothedLowPass(int sampleRate, float cutoffHz = OpenCutoffHz, float smoothingSeconds = 0.2f)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(smoothingSeconds);

        _sampleRate = sampleRate;
        // The time constant is converted to a per-sample step, so the smoothing time holds at any
        // sample rate.
        _approach = 1f - MathF.Exp(-1f / (smoothingSeconds * sampleRate));
        _coefficient = CoefficientFor(cutoffHz, sampleRate);
        _targetCoefficient = _coefficient;
    }

    /// <summary>Where the cutoff is heading.</summary>
    public float CutoffHz
    {
        // The target is stored as a coefficient, so reading it converts back to hertz.
        get => CutoffFor(Volatile.Read(in _targetCoefficient), _sampleRate);
        // Only the target moves here. Process carries the applied coefficient toward it sample by
        // sample.
        set => Volatile.Write(ref _targetCoefficient, CoefficientFor(value, _sampleRate));
    }

    /// <summary>Jumps the cutoff straight there, with NO smoothing. Reserved for reset: the whole point is a new voice's first buffer is filtered where it should be.</summary>
    public void Snap(float cutoffHz)
    {
        var coefficient = CoefficientFor(cutoffHz, _sampleRate);
        Volatile.Write(ref _targetCoefficient, coefficient);
        // The applied coefficient is written without Volatile, so Snap must run on the mixer
        // thread or before mixing starts.
        _coefficient = coefficient;
    }

    /// <summary>Filters one sample, stepping the cutoff toward its target on the way.</summary>
    public float Process(float sample)
    {
        // The coefficient is stepped once per sample, before filtering, so even a large target
        // change spreads over many samples.
        _coefficient += (Volatile.Read(in _targetCoefficient) - _coefficient) * _approach;

        // When the coefficient is 0, each pole passes its input through unchanged.
        _poleA += (sample - _poleA) * (1f - _coefficient);
        _poleB += (_poleA - _poleB) * (1f - _coefficient);

        return _poleB;
    }

    /// <summary>The per-sample smoothing factor for a cutoff, as a decay constant in `[0, 1]`.</summary>
    public static float CoefficientFor(float cutoffHz, int sampleRate)
    {
        var clamped = Math.Clamp(cutoffHz, MinimumCutoffHz, OpenCutoffHz);
        // A cutoff at or above Nyquist gives a coefficient of 0, meaning fully open. At 44 100 Hz
        // that is 22 050 Hz and above.
        return clamped >= sampleRate / 2f ? 0f : MathF.Exp(-2f * MathF.PI * clamped / sampleRate);
    }

    /// <summary>
    /// The inverse of <see cref="CoefficientFor" />, so the cutoff can be read back and pushed again.
    /// </summary>
    public static float CutoffFor(float coefficient, int sampleRate) =>
        coefficient <= 0f ? OpenCutoffHz : Math.Clamp(-MathF.Log(coefficient) * sampleRate / (2f * MathF.PI), MinimumCutoffHz, OpenCutoffHz);
}
