namespace FentaTec.Formats.Sound;

using System;
using System.Buffers.Binary;

/// <summary>The fixed fields of an MPEG audio frame header.</summary>
/// <remarks>
///   <para>It is immutable and <see cref="IEquatable{T}"/>, because it is a description and nothing
///   else.</para>
/// </remarks>
public readonly struct MpegAudioHeader : IEquatable<MpegAudioHeader>
{
    /// <summary>The number of bytes in a header.</summary>
    public const int Size = 4;

    /// <summary>
    ///   The number of bytes read from a stream to probe for a header.
    /// </summary>
    public const int ProbeSize = 14;

    // The bit rates of each row, in kilobits per second.
    //   Row 0: MPEG-1 Layer I.
    //   Row 1: MPEG-1 Layer II.
    //   Row 2: MPEG-1 Layer III.
    //   Row 3: MPEG-2 and MPEG-2.5 Layer I.
    //   Row 4: MPEG-2 and MPEG-2.5 Layers II and III.
    private static readonly int[][] BitRatesInKilobits =
    [
        [0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448],
        [0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384],
        [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320],
        [0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256],
        [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160],
    ];

    // The sample frequencies of an MPEG-2.5 / MPEG-1 / MPEG-2 stream, Hertz.
    private static readonly int[][] SampleRates =
    [
        [11025, 12000, 8000],
        [44100, 48000, 32000],
        [22050, 24000, 16000],
    ];

    /// <summary>
    /// An ID3v2 tag header is 10 bytes; its last four bytes hold the tag body size.
    /// </summary>
    private const int Id3TagHeaderSize = 10;

    private MpegAudioHeader(MpegAudioVersion version, int layer, int sampleRate, int channels, int bitRate, bool hasCrc)
    {
        this.Version = version;
        this.Layer = layer;
        this.SampleRate = sampleRate;
        this.Channels = channels;
        this.BitRate = bitRate;
        this.HasCrc = hasCrc;
    }

    /// <summary>The MPEG generation.</summary>
    public MpegAudioVersion Version { get; }

    /// <summary>The layer, 1, 2 or 3.</summary>
    public int Layer { get; }

    /// <summary>The sample rate in hertz.</summary>
    public int SampleRate { get; }

    /// <summary>The channel count: 1 for mono, 2 for dual channel and stereo.</summary>
    public int Channels { get; }

    /// <summary>The bit rate in bits per second.</summary>
    public int BitRate { get; }

    /// <summary>
    ///   The number of bytes in one frame of decoded 16-bit PCM.
    /// </summary>
    public int BlockAlign => Channels * sizeof(short);

    /// <summary>Whether the header carries a cyclic redundancy check word.</summary>
    public bool HasCrc { get; }

    /// <summary>Whether the bytes begin with a readable MPEG audio frame header.</summary>
    public static bool IsMpegAudio(ReadOnlySpan<byte> data) => TryRead(data, out _);

    public static bool operator ==(MpegAudioHeader left, MpegAudioHeader right) => left.Equals(right);
    public static bool operator !=(MpegAudioHeader left, MpegAudioHeader right) => !left.Equals(right);

    /// <summary>Reads the header at the start of a buffer.</summary>
    /// <exception cref="MpegAudioFormatException">The bytes are not a readable header.</exception>
    public static MpegAudioHeader Read(ReadOnlySpan<byte> data) =>
        TryRead(data, out MpegAudioHeader header)
            ? header
            : throw new MpegAudioFormatException("The bytes do not begin with a readable MPEG audio frame header.");

    /// <summary>Reads the header at the start of a buffer.</summary>
    public static bool TryRead(ReadOnlySpan<byte> data, out MpegAudioHeader header)
    {
        // Every failing path leaves the default header in the out parameter.
        header = default;

        // An ID3v2 tag may stand in front of the frames; it is skipped.
        if (data.Length >= Id3TagHeaderSize && data[0] == 0x49 && data[1] == 0x44 && data[2] == 0x33)
        {
            // The size is stored seven bits per byte with the top bit of each byte ignored, so it
            // is at most 2^28 - 1 and cannot overflow. For example bytes 00 00 02 01 give (2 << 7)
            // | 1 = 257, so the frames begin at 10 + 257 = 267.
            long tagSize = Id3TagHeaderSize
                + (((data[6] & 0x7F) << 21) | ((data[7] & 0x7F) << 14) | ((data[8] & 0x7F) << 7) | (data[9] & 0x7F));

            // A tag that reaches or passes the end of the buffer leaves no room for a frame, so
            // the probe fails rather than slicing out of range.
            if (tagSize >= data.Length)
            {
                return false;
            }

            data = data[(int)tagSize..];
        }

        if (data.Length < MpegAudioHeader.Size)
        {
            return false;
        }

        uint word = BinaryPrimitives.ReadUInt32BigEndian(data);

        // Eleven 1 bits: the frame-sync pattern.
        if ((word & 0xFFE0_0000) != 0xFFE0_0000)
        {
            return false;
        }

        // The version field is two bits: 00 is MPEG-2.5, 10 is MPEG-2, 11 is MPEG-1, and 01 is
        // rejected below.
        int version = (int)(word >> 19) & 0x3;
        int layer = (int)(word >> 17) & 0x3;
        int bitrateIndex = (int)(word >> 12) & 0xF;
        int samplerateIndex = (int)(word >> 10) & 0x3;
        int channelMode = (int)(word >> 6) & 0x3;

        // version 01 is reserved, layer 00 is reserved, and the free and reserved bitrate and
        // sample-rate fields are not valid frames.
        if (version == 0b01 || layer == 0b00 || bitrateIndex is 0 or 0b1111 || samplerateIndex == 0b11)
        {
            return false;
        }

        MpegAudioVersion mpegVersion = version switch
        {
            0b00 => MpegAudioVersion.Version25,
            0b10 => MpegAudioVersion.Version2,
            _ => MpegAudioVersion.Version1,
        };

        // The layer field counts down: 0b11 is layer I and 0b01 is layer III.
        int layerNumber = 4 - layer;

        // MPEG-1 has a row per layer; MPEG-2 and MPEG-2.5 share row 3 for layer I and row 4 for
        // layers II and III.
        int bitRateRow = mpegVersion == MpegAudioVersion.Version1 ? layerNumber - 1 : layerNumber switch
        {
            1 => 3,
            _ => 4,
        };

        // Indexing SampleRates by the enum value works only because the enum's numeric values
        // match the row order of that table.
        header = new MpegAudioHeader(
            mpegVersion,
            layerNumber,
            SampleRates[(int)mpegVersion][samplerateIndex],
            channelMode == 0b11 ? 1 : 2,
            BitRatesInKilobits[bitRateRow][bitrateIndex] * 1000,
            (word & (1 << 16)) == 0);

        return true;
    }

    /// <summary>Estimates the duration of a run of frames of this bit rate.</summary>
    /// <remarks>
    ///   It cannot count frames without decoding them, so it estimates from the bit rate of this
    ///   header alone.
    /// </remarks>
    public TimeSpan EstimateDuration(long byteCount) =>
        this.BitRate > 0 && byteCount > 0
            ? TimeSpan.FromSeconds(byteCount * 8.0 / this.BitRate)
            : TimeSpan.Zero;

    /// <summary>
    /// Equality covers every field, so two headers are equal only when they describe the same
    /// stream format.
    /// </summary>
    public bool Equals(MpegAudioHeader other) => this.Version == other.Version
        && this.Layer == other.Layer
        && this.SampleRate == other.SampleRate
        && this.Channels == other.Channels
        && this.BitRate == other.BitRate
        && this.HasCrc == other.HasCrc;

    public override bool Equals(object? obj) => obj is MpegAudioHeader other && this.Equals(other);

    public override int GetHashCode() => HashCode.Combine(this.Version, this.Layer, this.SampleRate, this.Channels, this.BitRate, this.HasCrc);

    public override string ToString() => $"{this.Version} Layer {this.Layer} {this.SampleRate}Hz {this.Channels}ch {this.BitRate / 1000}kbps";
}
