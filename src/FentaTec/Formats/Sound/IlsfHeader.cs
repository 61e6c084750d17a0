using System.Buffers.Binary;
using FentaTec.Core;

namespace FentaTec.Formats.Sound;

/// <summary>
/// The fixed twenty-byte header of an ILSF sound asset.
/// </summary>
/// <remarks>
/// Every multi-byte field is little-endian and the header carries no version or checksum.
/// </remarks>
public readonly struct IlsfHeader : IEquatable<IlsfHeader>
{
    /// <summary>
    /// The fixed size of the ILSF header in bytes.
    /// </summary>
    public const int Size = 0x14;

    /// <summary>
    /// The sample rate in Hertz the retail sounds use.
    /// </summary>
    public const int RetailSampleRate = 22050;

    private IlsfHeader(
        IlsfFormat format,
        int bitsPerSample,
        int channels,
        int reserved,
        int sampleRate,
        int frameCount)
    {
        Format = format;
        BitsPerSample = bitsPerSample;
        Channels = channels;
        Reserved = reserved;
        SampleRate = sampleRate;
        FrameCount = frameCount;
    }

    /// <summary>
    /// Gets the storage format.
    /// </summary>
    public IlsfFormat Format { get; }

    /// <summary>
    /// Gets the decoded sample width in bits, eight or sixteen. ADPCM still decodes to sixteen.
    /// </summary>
    public int BitsPerSample { get; }

    /// <summary>
    /// Gets the channel count, one or two.
    /// </summary>
    public int Channels { get; }

    /// <summary>
    /// Gets the reserved field.
    /// </summary>
    public int Reserved { get; }

    /// <summary>
    /// Gets the sample rate in Hertz.
    /// </summary>
    public int SampleRate { get; }

    /// <summary>
    /// Gets the number of sample frames. A frame holds one sample per channel.
    /// </summary>
    public int FrameCount { get; }

    /// <summary>
    /// Gets a value indicating whether the payload is IMA ADPCM.
    /// </summary>
    public bool IsAdpcm => Format is IlsfFormat.ResidentAdpcm or IlsfFormat.StreamedAdpcm;

    /// <summary>
    /// Gets a value indicating whether the sound is played back streaming its payload in blocks.
    /// </summary>
    public bool IsStreamed => Format is IlsfFormat.StreamedPcm or IlsfFormat.StreamedAdpcm;

    /// <summary>
    /// Gets the byte width of one decoded sample frame: one sample per channel.
    /// </summary>
    public int BlockAlign => Channels * BitsPerSample / 8;

    /// <summary>
    /// Gets the byte length of the payload as stored on disk.
    /// </summary>
    public long EncodedByteCount
    {
        get
        {
            if (!IsAdpcm)
            {
                // Computed in long because frame count times block align can pass int.MaxValue for
                // a header that still passed validation.
                return (long)FrameCount * BlockAlign;
            }

            // Four bits per sample, rounded up to a whole byte.
            return ((long)FrameCount * Channels + 1) / 2;
        }
    }

    /// <summary>
    /// Gets the byte length of the PCM produced by decoding the payload.
    /// </summary>
    public long DecodedByteCount => (long)FrameCount * BlockAlign;

    /// <summary>
    /// Gets the playback duration.
    /// </summary>
    public TimeSpan Duration => TimeSpan.FromSeconds((double)FrameCount / SampleRate);

    /// <summary>
    /// Determines whether two headers are equal.
    /// </summary>
    /// <param name="left">The first header.</param>
    /// <param name="right">The second header.</param>
    /// <returns><see langword="true"/> when every field matches; otherwise <see langword="false"/>.</returns>
    public static bool operator ==(IlsfHeader left, IlsfHeader right)
        => left.Equals(right);

    /// <summary>
    /// Determines whether two headers differ.
    /// </summary>
    /// <param name="left">The first header.</param>
    /// <param name="right">The second header.</param>
    /// <returns><see langword="true"/> when any field differs; otherwise <see langword="false"/>.</returns>
    public static bool operator !=(IlsfHeader left, IlsfHeader right)
        => !left.Equals(right);

    /// <summary>
    /// Determines whether a buffer starts with the ILSF magic.
    /// </summary>
    /// <param name="data">The first bytes of a candidate.</param>
    /// <returns><see langword="true"/> when the magic matches; otherwise <see langword="false"/>.</returns>
    public static bool IsIlsf(ReadOnlySpan<byte> data)
        => data.Length >= Size && FourCc.FromBytes(data) == IlsfTags.Ilsf;

    /// <summary>
    /// Reads an ILSF header.
    /// </summary>
    /// <param name="data">The first bytes of the sound, at least <see cref="Size"/> long.</param>
    /// <returns>The parsed header.</returns>
    /// <exception cref="IlsfFormatException"><paramref name="data"/> is not a valid ILSF header.</exception>
    public static IlsfHeader Read(ReadOnlySpan<byte> data)
    {
        if (data.Length < Size)
        {
            throw new IlsfFormatException($"An ILSF sound needs at least {Size} header bytes, got {data.Length}.");
        }

        var magic = FourCc.FromBytes(data);
        if (magic != IlsfTags.Ilsf)
        {
            throw new IlsfFormatException($"Expected magic 'ILSF', found '{magic}'.");
        }

        var rawFormat = BinaryPrimitives.ReadUInt16LittleEndian(data[0x04..]);
        var bitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(data[0x06..]);
        var channels = BinaryPrimitives.ReadUInt16LittleEndian(data[0x08..]);
        var reserved = BinaryPrimitives.ReadUInt16LittleEndian(data[0x0A..]);
        // Both 32-bit fields are capped at int.MaxValue so they fit the int properties and later
        // counts and slices.
        var sampleRate = ReadBoundedUInt32(data[0x0C..], "sample rate");
        var frameCount = ReadBoundedUInt32(data[0x10..], "frame count");

        // The raw value is checked before the cast is used, so an unknown format never reaches the
        // format switches.
        if (!Enum.IsDefined((IlsfFormat)rawFormat))
        {
            throw new IlsfFormatException($"Unknown ILSF storage format {rawFormat}; the original knows 0 to 3.");
        }

        if (bitsPerSample is not (8 or 16))
        {
            throw new IlsfFormatException($"An ILSF sound must be 8- or 16-bit, found {bitsPerSample}.");
        }

        if (channels is < 1 or > 2)
        {
            throw new IlsfFormatException($"An ILSF sound must have 1 or 2 channels, found {channels}.");
        }

        if (sampleRate <= 0)
        {
            throw new IlsfFormatException($"An ILSF sound must have a positive sample rate, found {sampleRate}.");
        }

        var format = (IlsfFormat)rawFormat;
        // ADPCM always decodes to 16-bit samples, so BlockAlign and DecodedByteCount are correct
        // only when the header says 16.
        if (format is IlsfFormat.ResidentAdpcm or IlsfFormat.StreamedAdpcm && bitsPerSample != 16)
        {
            throw new IlsfFormatException(
                $"An ADPCM ILSF sound must declare 16-bit samples, found {bitsPerSample}.");
        }

        return new IlsfHeader(format, bitsPerSample, channels, reserved, sampleRate, frameCount);
    }

    private static int ReadBoundedUInt32(ReadOnlySpan<byte> source, string what)
    {
        var value = BinaryPrimitives.ReadUInt32LittleEndian(source);
        if (value > int.MaxValue)
        {
            throw new IlsfFormatException($"The {what} {value} is too large to address.");
        }

        return (int)value;
    }

    /// <inheritdoc/>
    public bool Equals(IlsfHeader other)
        => Format == other.Format &&
           BitsPerSample == other.BitsPerSample &&
           Channels == other.Channels &&
           Reserved == other.Reserved &&
           SampleRate == other.SampleRate &&
           FrameCount == other.FrameCount;

    /// <inheritdoc/>
    public override bool Equals(object? obj)
        => obj is IlsfHeader other && Equals(other);

    /// <inheritdoc/>
    public override int GetHashCode()
        => HashCode.Combine(Format, BitsPerSample, Channels, Reserved, SampleRate, FrameCount);

    /// <inheritdoc/>
    public override string ToString()
        => $"ILSF {Format} {SampleRate}Hz {Channels}ch {BitsPerSample}-bit frames={FrameCount}";
}
