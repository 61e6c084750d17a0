namespace GarnoVik.Audio;

/// <summary>
/// A looping sample source with a mutable low-pass cutoff. The cutoff glides
/// towards its target, so a change lands as a sweep rather than a click.
/// </summary>
public sealed class FilteredLoopSource : ISampleSource
{
    /// <summary>The open cutoff, in hertz.</summary>
    public const float OpenCutoffHz = 24000f;

    /// <summary>
    /// The darkest cutoff accepted, in hertz.
    /// </summary>
    public const float MinimumCutoffHz = 60f;

    private readonly ReadOnlyMemory<short> _pcm;
    private readonly int _sampleRate;
    private readonly int _startFrame;
    private readonly float _approach;
    private int _cursor;

    // The audio thread owns these; the control thread writes the target, which
    // the audio thread folds into the rendering coefficient per frame.
    private float _coefficient;
    private float _targetCoefficient;
    private float _poleA;
    private float _poleB;

    /// <summary>
    /// Creates a looping tap over one captured interval.
    /// </summary>
    /// <param name="pcm">Mono 16-bit PCM, one cycle, already resampled to
    /// <paramref name="sampleRate"/>.</param>
    /// <param name="sampleRate">The frame rate.</param>
    /// <param name="startFrame">Where playback enters the cycle.</param>
    /// <param name="cutoffHz">The starting cutoff, in hertz.</param>
    /// <param name="smoothingSeconds">The glide behind <see cref="CutoffHz"/>
    /// assignments.</param>
    public FilteredLoopSource(
        ReadOnlyMemory<short> pcm,
        int sampleRate,
        int startFrame = 0,
        float cutoffHz = OpenCutoffHz,
        float smoothingSeconds = 0.2f)
    {
        if (pcm.IsEmpty)
        {
            throw new ArgumentException("A looping tap needs at least one sample.", nameof(pcm));
        }

        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(smoothingSeconds);

        _pcm = pcm;
        _sampleRate = sampleRate;
        // Wraps any start, negative included, into 0..length-1. With 100 samples, -1 enters at 99
        // and 250 enters at 50.
        _startFrame = (int)((long)(startFrame % pcm.Length + pcm.Length) % pcm.Length);
        _cursor = _startFrame;

        // One-pole approach factor per frame, 1 - e^(-1/(smoothing·fs)).
        _approach = 1f - MathF.Exp(-1f / (smoothingSeconds * sampleRate));

        _coefficient = CoefficientFor(cutoffHz, sampleRate);
        _targetCoefficient = _coefficient;
        _poleA = 0f;
        _poleB = 0f;
    }

    /// <inheritdoc/>
    public AudioFormat Format => new(_sampleRate, 1, 16);

    /// <inheritdoc/>
    public bool CanRestart => true;

    /// <summary>Gets or sets the cutoff, in hertz. Assignments glide; they never
    /// step the waveform. Thread-safe.</summary>
    public float CutoffHz
    {
        // Reports the target the glide is heading for, not the coefficient currently rendering.
        get => CutoffFor(Volatile.Read(in _targetCoefficient), _sampleRate);
        set => Volatile.Write(ref _targetCoefficient, CoefficientFor(value, _sampleRate));
    }

    /// <summary>
    /// Moves the cutoff at once, skipping the glide.
    /// </summary>
    public void SnapCutoff(float cutoffHz)
    {
        float coefficient = CoefficientFor(cutoffHz, _sampleRate);
        // The target is written as well, so the next Read does not glide back towards the old
        // target.
        Volatile.Write(ref _targetCoefficient, coefficient);
        _coefficient = coefficient;
    }

    /// <inheritdoc/>
    public int Read(Span<short> destination)
    {
        ReadOnlySpan<short> pcm = _pcm.Span;
        // The target is sampled once per call, so a control-thread change takes effect at buffer
        // granularity; the glide itself advances per frame.
        float target = Volatile.Read(in _targetCoefficient);
        float coefficient = _coefficient;
        float poleA = _poleA;
        float poleB = _poleB;
        int cursor = _cursor;

        for (int i = 0; i < destination.Length; i++)
        {
            // Each frame closes the fraction _approach of the gap. After smoothingSeconds, about
            // 63% of a step has been covered.
            coefficient += (target - coefficient) * _approach;

            float sample = pcm[cursor];

            // One frame of two cascaded one-pole low-pass stages.
            poleA += (sample - poleA) * (1f - coefficient);
            // With a coefficient of 0 both stages copy their input, so the output is the dry
            // sample.
            poleB += (poleA - poleB) * (1f - coefficient);

            // The cast truncates toward zero; the clamp keeps the value inside the short range
            // first.
            destination[i] = (short)Math.Clamp(poleB, short.MinValue, short.MaxValue);

            if (++cursor >= pcm.Length)
            {
                cursor = 0;
            }
        }

        // State is written back only after the loop, so the next call continues the glide, the
        // filter memory and the loop position without a jump.
        _coefficient = coefficient;
        _poleA = poleA;
        _poleB = poleB;
        _cursor = cursor;

        // A looping tap always fills the whole destination and never reports zero.
        return destination.Length;
    }

    /// <inheritdoc/>
    public void Restart()
    {
        // Only the position rewinds; the filter memory and coefficient carry on, so a restart does
        // not click.
        _cursor = _startFrame;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // The buffer is borrowed; the caller owns it.
    }

    /// <summary>
    /// The one-pole coefficient a cutoff maps to, with the cutoff clamped to
    /// <see cref="MinimumCutoffHz"/>..<see cref="OpenCutoffHz"/>; at and above
    /// Nyquist the coefficient is zero and the filter passes the dry signal.
    /// </summary>
    public static float CoefficientFor(float cutoffHz, int sampleRate)
    {
        float cutoff = Math.Clamp(cutoffHz, MinimumCutoffHz, OpenCutoffHz);
        // At 48000 Hz, 1000 Hz maps to e^(-2π/48), about 0.877, and 24000 Hz reaches Nyquist and
        // maps to 0.
        return cutoff >= sampleRate / 2f ? 0f : MathF.Exp(-2f * MathF.PI * cutoff / sampleRate);
    }

    /// <summary>The cutoff, in hertz, a coefficient produces.</summary>
    public static float CutoffFor(float coefficient, int sampleRate)
    {
        // A coefficient of 0 reads back as OpenCutoffHz even below it. At 22050 Hz, any cutoff of
        // 11025 or more reads back as 24000.
        return coefficient <= 0f
            ? OpenCutoffHz
            : Math.Clamp(-MathF.Log(coefficient) * sampleRate / (2f * MathF.PI), MinimumCutoffHz, OpenCutoffHz);
    }
}
