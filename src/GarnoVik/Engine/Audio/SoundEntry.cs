using GarnoVik.Core.Numerics;
using GarnoVik.Formats.Sound;

namespace GarnoVik.Engine.Audio;

/// <summary>
/// One sound from either half of the asset system — a settings-table or installation scan entry —
/// with its bank information: the codec and the default decode format. Built from an ILSF header
/// it pulls its sample rate, channel count and duration out of the header; built through
/// <see cref="Mpeg"/> from an opened <see cref="MpegAudioHeader"/> bank entry, it pulls them out
/// of the <see cref="MpegAudioHeader"/>. The raw bytes are the whole entry; whether a playback
/// backend can decode them is its business.
/// </summary>
public sealed class SoundEntry
{
    readonly int _sampleRate;
    readonly int _channels;
    readonly TimeSpan _duration;

    /// <summary>Creates the entry from a parsed ILSF file.</summary>
    public SoundEntry(string name, string origin, IlsfHeader header, ReadOnlyMemory<byte> data)
    {
        Name = name;
        Origin = origin;
        Codec = SoundCodec.Ilsf;
        Header = header;
        Data = data;
        IsStreamed = header.IsStreamed;
        _sampleRate = header.SampleRate;
        _channels = header.Channels;
        _duration = header.Duration;
    }

    SoundEntry(string name, string origin, SoundCodec codec, int sampleRate, int channels, TimeSpan duration, ReadOnlyMemory<byte> data)
    {
        Name = name;
        Origin = origin;
        Codec = codec;
        Data = data;
        // Every entry built through this constructor is an MPEG bank entry, and those are always
        // streamed.
        IsStreamed = true;
        _sampleRate = sampleRate;
        _channels = channels;
        _duration = duration;
    }

    /// <summary>The settings-table entry name without the extension, or the file name as found on disk.</summary>
    public string Name { get; }

    /// <summary>Where the entry came from: the settings-table resource path or the on-disk file path.</summary>
    public string Origin { get; }

    /// <summary>The codec the entry's data decodes as; also what makes <see cref="Duration"/> exact or an estimate.</summary>
    public SoundCodec Codec { get; }

    /// <summary>The parsed ILSF header; default for <see cref="SoundCodec.Mpeg"/> entries, whose bank header is <see cref="Mpeg"/>'s argument.</summary>
    public IlsfHeader Header { get; }

    /// <summary>The bank entry bytes a playback backend decodes.</summary>
    public ReadOnlyMemory<byte> Data { get; }

    /// <summary>Whether a playback backend should stream this entry rather than decode it whole; every bank entry is formally a stream.</summary>
    public bool IsStreamed { get; }

    /// <summary>The entry's default sample rate: its header's for ILSF, its MPEG stream's for <see cref="SoundCodec.Mpeg"/>.</summary>
    public int SampleRate => _sampleRate;

    /// <summary>The entry's default channel count: its header's for ILSF, its MPEG stream's channels for <see cref="SoundCodec.Mpeg"/>.</summary>
    public int Channels => _channels;

    /// <summary>The entry's play duration: exact for ILSF, estimated from the encoded byte count for <see cref="SoundCodec.Mpeg"/>.</summary>
    public TimeSpan Duration => _duration;

    /// <summary>
    /// The entry play length in seconds as the engine computes it, in x87 arithmetic: the ILSF
    /// frame count over its sample rate, or, for <see cref="SoundCodec.Mpeg"/> entries, the
    /// milliseconds estimated from the entry's first frame header.
    /// <see cref="double.PositiveInfinity"/> when an MPEG entry has no data to measure.
    /// </summary>
    public double SampleSeconds => Codec != SoundCodec.Ilsf
        ? Data.IsEmpty ? double.PositiveInfinity : ((X87Single)(double)(uint)MpegMilliseconds(Data.Span) * (X87Single)0.001).Value
        : ((X87Single)(double)(uint)Header.FrameCount / (X87Single)(double)Header.SampleRate).Value;

    /// <summary>Creates a streamed entry from an MPEG bank entry and its parsed header.</summary>
    /// <remarks>The parsed header is the argument rather than fields recovered from the data.</remarks>
    public static SoundEntry Mpeg(string name, string origin, MpegAudioHeader header, ReadOnlyMemory<byte> data, long encodedByteCount)
        => new(name, origin, SoundCodec.Mpeg, header.SampleRate, header.Channels, header.EstimateDuration(encodedByteCount), data);

    // The engine's rate table, indexed by 16 * (version + 3 * group) + bitrate index
    static readonly int[] MpegBitrates =
    [
        0, 0, 22050, 24000, 16000, 44100, 48000, 32000, 0, 1074003968, 0, 0, 0, 1073741824, 0, 1072693248,
        0, 32000, 48000, 56000, 64000, 80000, 96000, 112000, 128000, 144000, 160000, 176000, 192000, 224000, 256000, 0,
        0, 8000, 16000, 24000, 32000, 40000, 48000, 56000, 64000, 80000, 96000, 112000, 128000, 144000, 160000, 0,
        0, 8000, 16000, 24000, 32000, 40000, 48000, 56000, 64000, 80000, 96000, 112000, 128000, 144000, 160000, 0,
        0, 32000, 64000, 96000, 128000, 160000, 192000, 224000, 256000, 288000, 320000, 352000, 384000, 416000, 448000, 0,
        0, 32000, 48000, 56000, 64000, 80000, 96000, 112000, 128000, 160000, 192000, 224000, 256000, 320000, 384000, 0,
        0, 32000, 40000, 48000, 56000, 64000, 80000, 96000, 112000, 128000, 160000, 192000, 224000, 256000, 320000, 0
    ];

    // The milliseconds the data lasts at the bitrate its first header names, truncated toward
    // zero; int.MinValue when the result is out of range
    static int MpegMilliseconds(ReadOnlySpan<byte> data)
    {
        // Data shorter than a header is read as a zero header and still goes through the table
        // lookup below.
        int head = data.Length >= 4 ? (data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3] : 0;

        // Negating before masking is how this code derives the version value; the result is always
        // between 0 and 3.
        int versionId = (int)(-((uint)head >> 17) & 3);
        int channel = (head >> 19) & 3;
        int bitrateIndex = (head >> 12) & 15;
        int group = 1;

        // Channel 2 moves the lookup to the table's first row of sixteen; channel 0 forces bitrate
        // index 8 in the group 1 rows.
        if (channel == 2)
        {
            group = 0;
        }
        else if (channel == 0)
        {
            bitrateIndex = 8;
        }

        // At 128000 bit/s, 16000 bytes give 16000 * 8000 / 128000 = 1000 ms; a zero table entry
        // makes the division infinite, which the range check below turns into int.MinValue.
        double ms = Math.Truncate(((X87Single)(double)(long)data.Length * (X87Single)8000d / (X87Single)(double)MpegBitrates[(16 * (versionId + (3 * group))) + bitrateIndex]).Value);

        // The negated test also sends NaN and infinities to int.MinValue, since every comparison
        // with NaN is false.
        return !(ms >= int.MinValue && ms <= int.MaxValue) ? int.MinValue : (int)ms;
    }

    /// <summary>One readable line per entry: the file name, then its format description.</summary>
    public override string ToString() => Codec != SoundCodec.Ilsf
        ? $"{Name} (MPEG {_sampleRate}Hz {_channels}ch {_duration:mm\\:ss})"
        : $"{Name} ({Header})";
}
