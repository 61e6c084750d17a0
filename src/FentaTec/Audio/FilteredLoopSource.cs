namespace FentaTec.Audio;

/// <summary>
/// A looping 16-bit signed mono sample run, low-passed and played back at
/// its native rate.
/// </summary>
public sealed class FilteredLoopSource : ISampleSource
{
    /// <summary>Effectively no filter.</summary>
    public const float OpenCutoffHz = 24000f;

    /// <summary>The lowest cutoff.</summary>
    public const float MinimumCutoffHz = 60f;

    private readonly ReadOnlyMemory<short> _pcm;

    private readonly int _sampleRate;

    private readonly int _startFrame;

    private readonly SmoothedLowPass _filter;

    private int _cursor;

    /// <param name="pcm">
    /// Mono, 16-bit, at <paramref name="sampleRate"/>. One pass of it; the
    /// run repeats.
    /// </param>
    /// <param name="sampleRate">The run's rate in hertz.</param>
    /// <param name="startFrame">The frame the first pass, and each pass after a restart, reads.</param>
    /// <param name="cutoffHz">The cutoff, in hertz.</param>
    /// <param name="smoothingSeconds">How long the cutoff takes to reach a new value.</param>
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
        _pcm = pcm;
        _sampleRate = sampleRate;
        // C# % keeps the sign of the dividend. Adding the length and applying % again maps
        // negative or oversized starts into range. For example, -1 with length 100 gives 99. The
        // long cast guards the addition against overflow.
        _startFrame = (int)(((long)(startFrame % pcm.Length) + pcm.Length)
            % pcm.Length);
        _cursor = _startFrame;
        _filter = new SmoothedLowPass(sampleRate, cutoffHz, smoothingSeconds);
    }

    public AudioFormat Format => new(_sampleRate, Channels: 1);
    /// <summary>
    /// Restart always succeeds: it resets the cursor to the start frame.
    /// </summary>
    public bool CanRestart => true;

    public float CutoffHz
    {
        get => _filter.CutoffHz;
        set => _filter.CutoffHz = value;
    }

    /// <summary>Settles the filter on a new cutoff with no transient.</summary>
    public void SnapCutoff(float cutoffHz) => _filter.Snap(cutoffHz);

    /// <summary>
    /// The loop never ends, so every request is filled completely and the method always returns
    /// destination.Length.
    /// </summary>
    public int Read(Span<short> destination)
    {
        ReadOnlySpan<short> loop = _pcm.Span;
        int ai = _cursor;
        for (int ah = 0; ah < destination.Length; ah++)
        {
            // The filter's output can overshoot the 16-bit range, so it is clamped before the
            // narrowing cast.
            destination[ah] = (short)Math.Clamp(
                _filter.Process(loop[ai]), short.MinValue, short.MaxValue);
            // The wrap happens per sample, so a run shorter than the request repeats several times
            // within one read.
            if (++ai >= loop.Length)
            {
                ai = 0;
            }
        }
        // The filter state carries across reads and is not reset by Restart, so a restart does not
        // make the filter start over.
        _cursor = ai;
        return destination.Length;
    }

    public void Restart() => _cursor = _startFrame;
    public void Dispose()
    {
    }

    /// <summary>The filter coefficient for <paramref name="cutoffHz"/>.</summary>
    public static float CoefficientFor(float cutoffHz, int sampleRate) =>
        SmoothedLowPass.CoefficientFor(cutoffHz, sampleRate);

    /// <inheritdoc cref="SmoothedLowPass.CutoffFor"/>
    public static float CutoffFor(float coefficient, int sampleRate) =>
        SmoothedLowPass.CutoffFor(coefficient, sampleRate);
}
