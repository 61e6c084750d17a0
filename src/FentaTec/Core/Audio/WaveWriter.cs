using System.Buffers.Binary;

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

    /// <summary>
    /// Writes the 44-byte PCM header and then <paramref name="pcm"/>, padded to an even length as
    /// RIFF chunks are.
    /// </summary>
    private static void Write(Stream output, ReadOnlySpan<byte> pcm, int sampleRate, int channels, int bitsPerSample)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bitsPerSample);

        int blockAlign = channels * ((bitsPerSample + 7) / 8);
        int padding = pcm.Length & 1;
        Span<byte> header = stackalloc byte[HeaderSize];
        "RIFF"u8.CopyTo(header);
        // The RIFF size counts everything after its own eight bytes: the rest of the header, the
        // samples and the pad byte.
        BinaryPrimitives.WriteInt32LittleEndian(header[4..], HeaderSize - 8 + pcm.Length + padding);
        "WAVE"u8.CopyTo(header[8..]);
        "fmt "u8.CopyTo(header[12..]);
        BinaryPrimitives.WriteInt32LittleEndian(header[16..], FormatChunkSize);
        BinaryPrimitives.WriteInt16LittleEndian(header[20..], PcmFormatTag);
        BinaryPrimitives.WriteInt16LittleEndian(header[22..], (short)channels);
        BinaryPrimitives.WriteInt32LittleEndian(header[24..], sampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(header[28..], sampleRate * blockAlign);
        BinaryPrimitives.WriteInt16LittleEndian(header[32..], (short)blockAlign);
        BinaryPrimitives.WriteInt16LittleEndian(header[34..], (short)bitsPerSample);
        "data"u8.CopyTo(header[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(header[40..], pcm.Length);

        output.Write(header);
        output.Write(pcm);
        if (padding != 0)
        {
            output.WriteByte(0);
        }
    }
}
