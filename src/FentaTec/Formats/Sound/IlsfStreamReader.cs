namespace FentaTec.Formats.Sound;

/// <summary>
/// Reads ILSF sample frames sequentially from a stream that need not be seekable.
/// </summary>
public sealed class IlsfStreamReader : IDisposable
{
    /// <summary>
    /// The sample width <see cref="ReadFrames"/> returns, whatever the storage format.
    /// </summary>
    public const int OutputBitsPerSample = 16;

    private readonly Stream _stream;
    private readonly bool _leaveOpen;
    private readonly long _payloadStart;

    private IlsfAdpcmDecoder? _decoder;
    private long _framesRead;
    private bool _disposed;
    private byte[] _scratch = [];

    private IlsfStreamReader(Stream stream, bool leaveOpen, IlsfHeader header, long payloadStart)
    {
        _stream = stream;
        _leaveOpen = leaveOpen;
        _payloadStart = payloadStart;
        Header = header;
        _decoder = header.IsAdpcm ? new IlsfAdpcmDecoder(header.Channels) : null;
    }

    /// <summary>
    /// Gets the sound header.
    /// </summary>
    public IlsfHeader Header { get; }

    /// <summary>
    /// Gets the storage format.
    /// </summary>
    public IlsfFormat Format => Header.Format;

    /// <summary>
    /// Gets the channel count.
    /// </summary>
    public int Channels => Header.Channels;

    /// <summary>
    /// Gets the sample rate in Hertz.
    /// </summary>
    public int SampleRate => Header.SampleRate;

    /// <summary>
    /// Gets the total number of sample frames in the sound.
    /// </summary>
    public int FrameCount => Header.FrameCount;

    /// <summary>
    /// Gets the number of sample frames returned so far, counted from the start of the sound.
    /// </summary>
    public long FramesRead => _framesRead;

    /// <summary>
    /// Gets a value indicating whether every frame has been read.
    /// </summary>
    public bool EndOfSound => _framesRead >= FrameCount;

    /// <summary>
    /// Gets a value indicating whether <see cref="Restart"/> can loop the sound.
    /// </summary>
    public bool CanRestart => _stream.CanSeek;

    /// <summary>
    /// Opens a streaming reader over an ILSF sound the stream begins with.
    /// </summary>
    /// <param name="stream">The stream, positioned at the start of the sound.</param>
    /// <param name="leaveOpen"><see langword="true"/> to keep the stream open when the reader is disposed.</param>
    /// <returns>The streaming reader.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="stream"/> is <see langword="null"/>.</exception>
    /// <exception cref="IlsfFormatException">The stream does not begin with a valid ILSF header.</exception>
    public static IlsfStreamReader Open(Stream stream, bool leaveOpen = false)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // A non-seekable stream never restarts, so its payload start is only kept, never used as a
        // position.
        var start = stream.CanSeek ? stream.Position : 0;
        Span<byte> header = stackalloc byte[IlsfHeader.Size];
        try
        {
            stream.ReadExactly(header);
        }
        catch (EndOfStreamException exception)
        {
            throw new IlsfFormatException(
                $"An ILSF sound needs at least {IlsfHeader.Size} bytes.", exception);
        }

        return new IlsfStreamReader(
            stream,
            leaveOpen,
            IlsfHeader.Read(header),
            start + IlsfHeader.Size);
    }

    /// <summary>
    /// Reads sample frames into a caller-owned buffer, decoding them to 16-bit PCM.
    /// </summary>
    /// <remarks>
    /// The destination holds interleaved samples, so its length must be a multiple of
    /// <see cref="Channels"/>. The result is how many frames were written; it falls short only at
    /// the end of the sound.
    /// </remarks>
    /// <param name="destination">The buffer to fill.</param>
    /// <returns>The number of sample frames written.</returns>
    /// <exception cref="ObjectDisposedException">The reader has been disposed.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="destination"/> cannot hold a whole frame.
    /// </exception>
    /// <exception cref="IlsfFormatException">The stream ended before the payload the header declares.</exception>
    public int ReadFrames(Span<short> destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Only whole frames are read, so spare samples at the end of the destination stay
        // untouched.
        var frameCount = destination.Length / Channels;
        if (frameCount == 0)
        {
            throw new ArgumentException(
                $"A destination of {destination.Length} sample(s) cannot hold a frame of {Channels} channel(s).",
                nameof(destination));
        }

        var remaining = FrameCount - _framesRead;
        // Clamped to the frames left, so a short final read ends the sound without reading past
        // the declared payload.
        var frames = (int)Math.Min(frameCount, remaining);
        if (frames <= 0)
        {
            return 0;
        }

        var byteCount = _decoder is null
            ? frames * Header.BlockAlign
            : (frames * Channels - (_decoder.HasPendingNibble ? 1 : 0) + 1) / 2;

        // The scratch buffer only grows and is reused, so steady reads of one size allocate once.
        if (_scratch.Length < byteCount)
        {
            _scratch = new byte[byteCount];
        }

        var scratch = _scratch.AsSpan(0, byteCount);
        try
        {
            // A short stream is reported as a format error after the header, with the frames
            // already read counted in the message.
            _stream.ReadExactly(scratch);
        }
        catch (EndOfStreamException exception)
        {
            throw new IlsfFormatException(
                $"The sound declares {FrameCount} frame(s) but the stream ended after {_framesRead}.",
                exception);
        }

        var samples = destination[..(frames * Channels)];
        if (_decoder is not null)
        {
            _decoder.Decode(scratch, samples, frames);
        }
        else if (Header.BitsPerSample == 16)
        {
            for (var sample = 0; sample < samples.Length; sample++)
            {
                samples[sample] = System.Buffers.Binary.BinaryPrimitives
                    .ReadInt16LittleEndian(scratch[(sample * sizeof(short))..]);
            }
        }
        else
        {
            // Eight-bit samples are unsigned; centring widens them to signed 16-bit.
            for (var sample = 0; sample < samples.Length; sample++)
            {
                // 128 maps to 0 and 255 to 32512, so silence stays at zero after widening.
                samples[sample] = (short)((scratch[sample] - byte.MaxValue / 2 - 1) << 8);
            }
        }

        _framesRead += frames;
        return frames;
    }

    /// <summary>
    /// Starts reading the sound from the beginning.
    /// </summary>
    /// <exception cref="ObjectDisposedException">The reader has been disposed.</exception>
    /// <exception cref="NotSupportedException">The stream cannot seek.</exception>
    public void Restart()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!_stream.CanSeek)
        {
            throw new NotSupportedException("This sound is on a stream that cannot seek, so it cannot loop.");
        }

        // The payload start skips the header, so a restart never reads the header again.
        _stream.Position = _payloadStart;
        _framesRead = 0;
        if (_decoder is not null)
        {
            // A new decoder clears the ADPCM predictor state and any pending nibble, which must
            // start fresh at the first sample.
            _decoder = new IlsfAdpcmDecoder(Channels);
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Disposing twice is allowed and disposes the stream at most once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (!_leaveOpen)
        {
            _stream.Dispose();
        }
    }
}
