namespace FentaTec.Formats.Sound;

/// <summary>
/// Decodes the IMA ADPCM payload of an ILSF sound to signed 16-bit PCM.
/// </summary>
/// <remarks>
/// The payload is one unbroken run of four-bit codes with no block headers: one code per sample,
/// samples interleaved by channel, two codes to a byte with the low nibble first. Every channel
/// starts at predictor zero and step index zero, and keeps its own state for the whole sound, so
/// one decoder is fed the payload in order, in as many pieces as the caller likes.
/// </remarks>
internal sealed class IlsfAdpcmDecoder
{
    /// <summary>
    /// The IMA quantizer step sizes, indexed by the step index.
    /// </summary>
    private static ReadOnlySpan<short> StepTable =>
    [
        7, 8, 9, 10, 11, 12, 13, 14, 16, 17,
        19, 21, 23, 25, 28, 31, 34, 37, 41, 45,
        50, 55, 60, 66, 73, 80, 88, 97, 107, 118,
        130, 143, 157, 173, 190, 209, 230, 253, 279, 307,
        337, 371, 408, 449, 494, 544, 598, 658, 724, 796,
        876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066,
        2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358,
        5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899,
        15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767,
    ];

    /// <summary>
    /// The step index change for each code, indexed by the code's three magnitude bits.
    /// </summary>
    private static ReadOnlySpan<sbyte> IndexTable => [-1, -1, -1, -1, 2, 4, 6, 8];

    private readonly int _channels;
    private readonly int[] _predictors;
    private readonly int[] _stepIndices;

    /// <summary>
    /// The high nibble of the last byte read, when a call ended after its low nibble.
    /// </summary>
    private int _pendingNibble;

    /// <summary>
    /// The channel the next code belongs to.
    /// </summary>
    private int _channel;

    /// <summary>
    /// Initializes a new instance of the <see cref="IlsfAdpcmDecoder"/> class at the start of a
    /// sound.
    /// </summary>
    /// <param name="channels">The channel count, one or two.</param>
    public IlsfAdpcmDecoder(int channels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);

        _channels = channels;
        _predictors = new int[channels];
        _stepIndices = new int[channels];
    }

    /// <summary>
    /// Gets a value indicating whether the last byte read still holds an undecoded code.
    /// </summary>
    /// <remarks>
    /// This happens when an odd number of samples has been decoded; the next call then starts with
    /// that code and reads one byte less.
    /// </remarks>
    public bool HasPendingNibble { get; private set; }

    /// <summary>
    /// Decodes the next sample frames.
    /// </summary>
    /// <param name="source">
    /// The next payload bytes: at least enough for the codes of <paramref name="frames"/> frames
    /// that the pending nibble does not already hold.
    /// </param>
    /// <param name="destination">Receives the interleaved samples, one per channel per frame.</param>
    /// <param name="frames">The number of sample frames to decode.</param>
    /// <exception cref="ArgumentException">
    /// <paramref name="source"/> or <paramref name="destination"/> is too short.
    /// </exception>
    public void Decode(ReadOnlySpan<byte> source, Span<short> destination, int frames)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(frames);

        var samples = frames * _channels;
        if (destination.Length < samples)
        {
            throw new ArgumentException(
                $"{frames} frame(s) need {samples} sample(s), but the destination holds {destination.Length}.",
                nameof(destination));
        }

        var needed = (samples - (HasPendingNibble ? 1 : 0) + 1) / 2;
        if (source.Length < needed)
        {
            throw new ArgumentException(
                $"{frames} frame(s) need {needed} payload byte(s), but {source.Length} were given.",
                nameof(source));
        }

        var read = 0;
        for (var sample = 0; sample < samples; sample++)
        {
            int code;
            if (HasPendingNibble)
            {
                code = _pendingNibble;
                HasPendingNibble = false;
            }
            else
            {
                var packed = source[read++];
                code = packed & 0x0F;
                _pendingNibble = packed >> 4;
                HasPendingNibble = true;
            }

            destination[sample] = DecodeCode(_channel, code);
            _channel = _channel + 1 == _channels ? 0 : _channel + 1;
        }
    }

    /// <summary>
    /// Decodes one four-bit code against a channel's predictor and steps its state.
    /// </summary>
    private short DecodeCode(int channel, int code)
    {
        var stepIndex = _stepIndices[channel];
        int step = StepTable[stepIndex];

        // The difference is step * (magnitude + 0.5) / 4, summed bit by bit as the reference
        // decoder does, so rounding matches it exactly.
        var difference = step >> 3;
        if ((code & 4) != 0)
        {
            difference += step;
        }

        if ((code & 2) != 0)
        {
            difference += step >> 1;
        }

        if ((code & 1) != 0)
        {
            difference += step >> 2;
        }

        var predictor = (code & 8) != 0
            ? _predictors[channel] - difference
            : _predictors[channel] + difference;
        predictor = Math.Clamp(predictor, short.MinValue, short.MaxValue);

        _predictors[channel] = predictor;
        _stepIndices[channel] = Math.Clamp(stepIndex + IndexTable[code & 7], 0, StepTable.Length - 1);
        return (short)predictor;
    }
}
