namespace FentaTec.Audio;

/// <summary>
/// The format of a linear PCM stream.
/// </summary>
/// <param name="SampleRate">Sample frames per second per channel.</param>
/// <param name="Channels">1 or 2.</param>
/// <param name="BitsPerSample">8 or 16.</param>
public readonly record struct AudioFormat(int SampleRate, int Channels, int BitsPerSample = 16)
{
    /// <summary>Bytes one sample frame occupies when interleaved.</summary>
    public int BlockAlign => Channels * BitsPerSample / 8;

    /// <summary>
    /// BlockAlign is only meaningful when this holds. For example, stereo 16-bit gives 2 × 16 / 8 =
    /// 4 bytes per frame.
    /// </summary>
    public bool IsValid =>
        SampleRate > 0 && Channels is 1 or 2 && BitsPerSample is 8 or 16;

    /// <summary>How many sample frames a byte span holds.</summary>
    public long FrameCount(long byteCount) =>
        BlockAlign == 0 ? 0 : byteCount / BlockAlign;

    /// <summary>Throws if the format cannot describe audio at all.</summary>
    public void Validate(string parameterName)
    {
        // The exception message includes the record's generated ToString, so it shows every field
        // of the format.
        if (!IsValid)
        {
            throw new ArgumentException(
                $"An audio format needs a positive rate, 1 or 2 channels and 8 or 16 bits; got {this}.",
                parameterName);
        }
    }
}
