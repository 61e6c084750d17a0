namespace FentaTec.Formats.Sound;

using System;
using System.IO;
using NLayer;

/// <summary>Decodes an MPEG audio stream to 16-bit host PCM.</summary>
/// <remarks>
///   <para>The decoding is done by NLayer.</para>
/// </remarks>
public sealed class MpegAudioStreamReader : IDisposable
{
    /// <summary>
    /// The sample width <see cref="ReadFrames"/> returns.
    /// </summary>
    public const int OutputBitsPerSample = 16;

    /// <summary>
    /// The stream is kept only so that Dispose can close it when it is owned.
    /// </summary>
    private readonly Stream _stream;
    private readonly bool _leaveOpen;
    private readonly MpegFile _file;
    /// <summary>
    /// Decoded bytes are buffered here, and _pendingOffset and _pendingBytes mark the part that
    /// ReadFrames has not consumed yet.
    /// </summary>
    private byte[] _scratch = Array.Empty<byte>();
    private int _pendingOffset;
    private int _pendingBytes;
    private long _framesRead;
    private bool _disposed;

    private MpegAudioStreamReader(Stream stream, bool leaveOpen, MpegFile file, MpegAudioHeader header)
    {
        this._stream = stream;
        this._leaveOpen = leaveOpen;
        this._file = file;
        this.Header = header;
    }

    /// <summary>The header of the first frame in the stream.</summary>
    public MpegAudioHeader Header { get; }

    /// <summary>The channel count.</summary>
    public int Channels => _file.Channels;

    /// <summary>The sample rate in hertz.</summary>
    public int SampleRate => _file.SampleRate;

    /// <summary>The number of frames decoded since the last <see cref="Restart"/>.</summary>
    public long FramesRead => _framesRead;

    /// <summary>
    ///   Whether the stream can be restarted. Only a seekable stream can loop; a stream that cannot
    ///   seek still plays, but exactly once.
    /// </summary>
    public bool CanRestart => _file.CanSeek;

    /// <summary>Opens a decoder over the bytes of an MPEG audio stream.</summary>
    /// <exception cref="MpegAudioFormatException">The stream is not MPEG audio or cannot be read.</exception>
    public static MpegAudioStreamReader Open(Stream stream, bool leaveOpen = false)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // A stream that cannot seek is refused here, because the probe below must rewind it after
        // reading.
        if (!stream.CanSeek)
        {
            throw new MpegAudioFormatException("An MPEG audio stream must be seekable to be decoded.");
        }

        // The header is checked before the decoder is created, and the stream is rewound to where
        // it was.
        long start = stream.Position;
        byte[] head = new byte[MpegAudioHeader.ProbeSize];
        // At least a 4-byte header is needed; an ID3 tag longer than the 14-byte probe makes
        // TryRead fail, so such a stream is rejected.
        int read = stream.ReadAtLeast(head, MpegAudioHeader.Size, throwOnEndOfStream: false);
        // The decoder must see the stream from its original start, including any tag.
        stream.Position = start;

        if (!MpegAudioHeader.TryRead(head.AsSpan(0, read), out MpegAudioHeader header))
        {
            throw new MpegAudioFormatException("The stream does not begin with a readable MPEG audio frame header.");
        }

        MpegFile file;
        try
        {
            // Only I/O and format errors are wrapped; any other exception from the decoder reaches
            // the caller as it is.
            file = new MpegFile(stream);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or FormatException)
        {
            throw new MpegAudioFormatException("The MPEG audio stream would not open: " + exception.Message, exception);
        }

        return new MpegAudioStreamReader(stream, leaveOpen, file, header);
    }

    /// <summary>
    ///   Decodes interleaved 16-bit samples into a buffer.
    /// </summary>
    /// <param name="destination">Sixteen-bit samples, interleaved across <see cref="Channels"/>.</param>
    /// <returns>The number of frames decoded; zero at the end of the stream.</returns>
    public int ReadFrames(Span<short> destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        int channels = this.Channels;
        // Leftover samples that do not fill a whole frame stay unwritten, so a destination of 5
        // samples in stereo receives 2 frames.
        int framesWanted = destination.Length / channels;
        if (framesWanted == 0)
        {
            throw new ArgumentException($"A destination of {destination.Length} sample(s) cannot hold a frame of {channels} channel(s).", nameof(destination));
        }

        int samplesWanted = framesWanted * channels;
        int written = 0;

        while (written < samplesWanted)
        {
            // A refill happens only when less than one whole sample is pending, so no partial
            // sample is carried across refills.
            if (_pendingBytes < sizeof(short) && !Decode())
            {
                break;
            }

            int available = Math.Min(samplesWanted - written, _pendingBytes / sizeof(short));
            for (int i = 0; i < available; i++)
            {
                destination[written + i] = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(_scratch.AsSpan(_pendingOffset + (i * sizeof(short))));
            }

            written += available;
            _pendingOffset += available * sizeof(short);
            _pendingBytes -= available * sizeof(short);
        }

        // At the end of the stream a partial frame may have been written; integer division leaves
        // it out of the count.
        int decoded = written / channels;
        _framesRead += decoded;
        return decoded;
    }

    /// <summary>
    ///   Rewinds to the first frame, so the next <see cref="ReadFrames"/> call decodes from the
    ///   start. This is what makes a looping sound possible.
    /// </summary>
    /// <exception cref="NotSupportedException">The stream cannot seek.</exception>
    public void Restart()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!_file.CanSeek)
        {
            throw new NotSupportedException("This sound is on a stream that cannot seek, so it cannot loop.");
        }

        // Pending decoded bytes are dropped as well, so nothing from before the rewind leaks into
        // the restarted output.
        _file.Position = 0;
        _framesRead = 0;
        _pendingOffset = 0;
        _pendingBytes = 0;
    }

    private bool Decode()
    {
        // The buffer is sized for 4096 samples per channel at four bytes each, which is twice what
        // 16-bit output needs.
        int scratchNeeded = 4096 * Channels * sizeof(int);
        if (_scratch.Length < scratchNeeded)
        {
            _scratch = new byte[scratchNeeded];
        }

        int count = _file.ReadSamplesInt16(_scratch, 0, scratchNeeded);
        _pendingOffset = 0;
        // A negative count from the decoder is treated as the end of the stream.
        _pendingBytes = Math.Max(count, 0);
        return _pendingBytes >= sizeof(short);
    }

    /// <summary>Releases the decoder, and the stream if it was opened with ownership.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so a second Dispose call returns early and never disposes
        // anything twice.
        _disposed = true;
        _file.Dispose();
        if (!_leaveOpen)
        {
            _stream.Dispose();
        }
    }
}
