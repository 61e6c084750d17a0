using FentaTec.Core.Numerics;
using FentaTec.Formats.Sound;

namespace FentaTec.Engine.Audio;

/// <summary>
/// A loaded sound from the game's audio resources: an `ILSF` entry or an MPEG layer III stream,
/// together with its payload bytes.
/// </summary>
public sealed class SoundEntry
{
    private readonly int _sampleRate;
    private readonly int _channels;
    private readonly TimeSpan _duration;

    /// <summary>Initializes a new instance of the <see cref="SoundEntry"/> class for an `ILSF` entry</summary>
    /// <param name="name">The bank key a definition references</param>
    /// <param name="origin">Where the entry came from, for logs and captures</param>
    /// <param name="header">The entry header as parsed</param>
    /// <param name="data">The entry payload</param>
    public SoundEntry(
        string name,
        string origin,
        IlsfHeader header,
        ReadOnlyMemory<byte> data)
    {
        Name = name;
        Origin = origin;
        Codec = SoundCodec.Ilsf;
        Header = header;
        Data = data;
        // Only ILSF entries take the streamed flag from their header; the MPEG constructor always
        // sets it.
        IsStreamed = header.IsStreamed;
        _sampleRate = header.SampleRate;
        _channels = header.Channels;
        _duration = header.Duration;
    }

    private SoundEntry(
        string name,
        string origin,
        SoundCodec codec,
        int sampleRate,
        int channels,
        TimeSpan duration,
        ReadOnlyMemory<byte> data)
    {
        Name = name;
        Origin = origin;
        Codec = codec;
        Data = data;
        // MPEG entries are always streamed, and their Header stays at its default value.
        IsStreamed = true;
        _sampleRate = sampleRate;
        _channels = channels;
        _duration = duration;
    }

    /// <summary>Gets the bank key</summary>
    public string Name { get; }

    /// <summary>Gets the origin</summary>
    public string Origin { get; }

    /// <summary>Gets the codec</summary>
    public SoundCodec Codec { get; }

    /// <summary>Gets the `ILSF` header; not set for an MPEG entry</summary>
    public IlsfHeader Header { get; }

    /// <summary>Gets the payload</summary>
    public ReadOnlyMemory<byte> Data { get; }

    /// <summary>Gets a value indicating whether the sound is streamed; always for an MPEG entry</summary>
    public bool IsStreamed { get; }

    /// <summary>Gets the sample rate, in Hz</summary>
    public int SampleRate => _sampleRate;

    /// <summary>Gets the channel count</summary>
    public int Channels => _channels;

    /// <summary>Gets the playback duration</summary>
    public TimeSpan Duration => _duration;

    /// <summary>Gets the length in seconds: frames over sample rate for an `ILSF` entry, the payload size
    /// over the first frame's bitrate for MPEG, infinite for an empty MPEG payload</summary>
    public double SampleSeconds => Codec switch
    {
        SoundCodec.Ilsf => ((X87Single)(double)(uint)Header.FrameCount / (X87Single)(double)Header.SampleRate).Value,
        _ => Data.IsEmpty
            ? double.PositiveInfinity
            : ((X87Single)(double)(uint)MpegMilliseconds(Data.Span) * (X87Single)0.001).Value,
    };

    /// <summary>Creates an MPEG <see cref="Codec"/> entry from its first frame header and the bytes read from the package</summary>
    public static SoundEntry Mpeg(
        string name,
        string origin,
        MpegAudioHeader header,
        ReadOnlyMemory<byte> data,
        long encodedByteCount)
        => new(name, origin, SoundCodec.Mpeg, header.SampleRate, header.Channels, header.EstimateDuration(encodedByteCount), data);

    private static int MpegMilliseconds(ReadOnlySpan<byte> data)
    {
        // A payload shorter than 4 bytes is read as an all-zero header word rather than throwing.
        var frame = data.Length >= 4
            ? (data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3]
            : 0;
        // Version, layer and bitrate are fields taken from the big-endian header word; together
        // with rateGroup they pick a row and column of MpegBitrates.
        var version = -(frame >>> 17) & 3;
        var layer = (frame >>> 19) & 3;
        var bitrate = (frame >>> 12) & 15;
        int rateGroup;

        if (layer == 2)
        {
            rateGroup = 0;
        }
        else
        {
            // When the layer field is 0, the bitrate field is replaced by 8 before the table
            // lookup.
            if (layer == 0)
            {
                bitrate = 8;
            }

            rateGroup = 1;
        }

        // Milliseconds equal payload bytes times 8000 over the looked-up rate. For example, 16000
        // bytes at a rate of 128000 give 1000 ms.
        var derived =
            ((X87Single)(double)data.Length * (X87Single)8000d /
             (X87Single)(double)MpegBitrates[(16 * (version + (3 * rateGroup))) + bitrate]).Value;
        // The result is truncated toward zero, not rounded.
        var milliseconds = Math.Truncate(derived);

        // An infinite, NaN or out-of-range quotient fails this range test and yields int.MinValue
        // instead of an overflowing cast.
        return milliseconds is >= int.MinValue and <= int.MaxValue
            ? (int)milliseconds
            : int.MinValue;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // MPEG entries have no ILSF header to print, so they report rate, channels and duration
        // directly.
        if (Codec == SoundCodec.Mpeg)
        {
            return
                $"{Name} (MPEG {_sampleRate}Hz {_channels}ch {_duration:mm\\:ss})";
        }

        return $"{Name} ({Header})";
    }

    private static readonly int[] MpegBitrates =
        [
            0, 0, 22050, 24000, 16000, 44100, 48000, 32000, 0, 1074003968, 0, 0, 0, 1073741824, 0, 1072693248,
            0, 32000, 48000, 56000, 64000, 80000, 96000, 112000, 128000, 144000, 160000, 176000, 192000, 224000, 256000, 0,
            0, 8000, 16000, 24000, 32000, 40000, 48000, 56000, 64000, 80000, 96000, 112000, 128000, 144000, 160000, 0,
            0, 8000, 16000, 24000, 32000, 40000, 48000, 56000, 64000, 80000, 96000, 112000, 128000, 144000, 160000, 0,
            0, 32000, 64000, 96000, 128000, 160000, 192000, 224000, 256000, 288000, 320000, 352000, 384000, 416000, 448000, 0,
            0, 32000, 48000, 56000, 64000, 80000, 96000, 112000, 128000, 160000, 192000, 224000, 256000, 320000, 384000, 0,
            0, 32000, 40000, 48000, 56000, 64000, 80000, 96000, 112000, 128000, 160000, 192000, 224000, 256000, 320000, 0,
        ];
}
