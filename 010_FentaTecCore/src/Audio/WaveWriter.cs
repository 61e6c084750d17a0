namespace FentaTec.Core.Audio;

/// <summary>
/// Wraps PCM in a RIFF/WAVE container. Channels and sample layout are whatever the caller pushes
/// through; this type only lays bytes out in the header the format requires.
/// </summary>
public static partial class WaveWriter
{
    /// <summary>The 16-byte <c>fmt </c> body we always emit: PCM is the only format we ever write.</summary>
    private const int FormatChunkSize = 16;

    /// <summary><c>WAVE_FORMAT_PCM</c>.</summary>
    private const int PcmFormatTag = 1;

    /// <summary>Fixed-size header up to and including the <c>data</c> chunk's tag and size.</summary>
    private const int HeaderSize = 44;

    /// <summary>
    /// File.Create truncates any existing file at the path.
    /// </summary>
    public static void Write(string path, ReadOnlySpan<byte> pcm, int sampleRate, int channels, int bitsPerSample = 16)
    {
        ArgumentNullException.ThrowIfNull(path);
        using var output = File.Create(path);
        Write(output, pcm, sampleRate, channels, bitsPerSample);
    }
}
