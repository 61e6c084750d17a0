using System.Buffers.Binary;

namespace FentaTec.Formats.Sound;

/// <summary>
/// An ILSF sound asset backed by a caller-owned buffer.
/// </summary>
public sealed class IlsfFile
{
    /// <summary>
    /// The fixed size of an ILSF header in bytes.
    /// </summary>
    public const int HeaderSize = IlsfHeader.Size;

    /// <summary>
    /// Data and payload keep referencing the caller's buffer, so it must not change while this
    /// object is in use.
    /// </summary>
    private IlsfFile(ReadOnlyMemory<byte> data, IlsfHeader header, ReadOnlyMemory<byte> payload)
    {
        Data = data;
        Header = header;
        Payload = payload;
    }

    /// <summary>
    /// Gets the complete ILSF buffer, header included.
    /// </summary>
    public ReadOnlyMemory<byte> Data { get; }

    /// <summary>
    /// Gets the parsed header.
    /// </summary>
    public IlsfHeader Header { get; }

    /// <summary>
    /// Gets the encoded payload, after the header.
    /// </summary>
    public ReadOnlyMemory<byte> Payload { get; }

    /// <summary>
    /// Gets the storage format.
    /// </summary>
    public IlsfFormat Format => Header.Format;

    /// <summary>
    /// Gets the decoded sample width in bits.
    /// </summary>
    public int BitsPerSample => Header.BitsPerSample;

    /// <summary>
    /// Gets the channel count.
    /// </summary>
    public int Channels => Header.Channels;

    /// <summary>
    /// Gets the sample rate in Hz.
    /// </summary>
    public int SampleRate => Header.SampleRate;

    /// <summary>
    /// Gets the number of sample frames.
    /// </summary>
    public int FrameCount => Header.FrameCount;

    /// <summary>
    /// Gets a value indicating whether the payload is IMA ADPCM.
    /// </summary>
    public bool IsAdpcm => Header.IsAdpcm;

    /// <summary>
    /// Gets a value indicating whether playback streams the payload in blocks.
    /// </summary>
    public bool IsStreamed => Header.IsStreamed;

    /// <summary>
    /// Gets the byte width of one sample frame once decoded.
    /// </summary>
    public int BlockAlign => Header.BlockAlign;

    /// <summary>
    /// Gets the byte length of the PCM produced by <see cref="DecodePcm()"/>.
    /// </summary>
    public long DecodedByteCount => Header.DecodedByteCount;

    /// <summary>
    /// Gets the playback duration.
    /// </summary>
    public TimeSpan Duration => Header.Duration;

    /// <summary>
    /// Determines whether a buffer starts with the ILSF magic.
    /// </summary>
    /// <param name="data">The first bytes of a candidate.</param>
    /// <returns><see langword="true"/> when the magic matches; otherwise <see langword="false"/>.</returns>
    public static bool IsIlsf(ReadOnlySpan<byte> data)
        => IlsfHeader.IsIlsf(data);

    /// <summary>
    /// Parses an ILSF sound from a caller-owned buffer without copying it.
    /// </summary>
    /// <param name="data">The complete sound, header included.</param>
    /// <returns>The sound.</returns>
    /// <exception cref="IlsfFormatException"><paramref name="data"/> is not a valid ILSF sound.</exception>
    public static IlsfFile Read(ReadOnlyMemory<byte> data)
    {
        IlsfHeader header = IlsfHeader.Read(data.Span);
        var encoded = header.EncodedByteCount;
        var available = data.Length - HeaderSize;
        if (available < encoded)
        {
            throw new IlsfFormatException(
                $"An ILSF sound of {header.FrameCount} frame(s) needs {encoded} payload byte(s), " +
                $"but only {available} are available.");
        }

        // The payload slice covers only the encoded bytes the header declares; any trailing data
        // is ignored. The cast fits because it is at most the buffer length.
        return new IlsfFile(data, header, data.Slice(HeaderSize, (int)encoded));
    }

    /// <summary>
    /// Returns the sound as interleaved little-endian PCM.
    /// </summary>
    /// <remarks>
    /// PCM storage returns the payload itself, while ADPCM is decoded to signed 16-bit samples.
    /// </remarks>
    /// <returns>The decoded sound.</returns>
    public ReadOnlyMemory<byte> DecodePcm()
    {
        if (!IsAdpcm)
        {
            // Stored PCM is returned as the payload slice itself, with no copy, so 8-bit data
            // stays unsigned 8-bit.
            return Payload;
        }

        // ADPCM always declares 16 bits, so the decoded byte count is exactly two bytes per sample
        // here.
        var samples = FrameCount * Channels;
        var decoded = new short[samples];
        new IlsfAdpcmDecoder(Channels).Decode(Payload.Span, decoded, FrameCount);

        var bytes = new byte[DecodedByteCount];
        for (var sample = 0; sample < samples; sample++)
        {
            // Samples are written explicitly little-endian so the output matches PCM storage
            // whatever the host byte order.
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(sample * sizeof(short)), decoded[sample]);
        }

        return bytes;
    }

    /// <inheritdoc/>
    public override string ToString()
        => Header.ToString();
}
