using System;
using System.IO;
using FentaTec.Audio;
using FentaTec.Formats.Sound;

namespace FentaTec.Engine.Audio;

/// <summary>
/// Serves an <c>.mp2</c> stream to the playback layer as baseline signed PCM.
/// </summary>
public sealed class MpegSampleSource : ISampleSource
{
    private readonly MpegAudioStreamReader _reader;

    /// <summary>
    /// Initializes a new instance of the <see cref="MpegSampleSource"/> class over an open reader.
    /// </summary>
    /// <param name="reader">The decoder. The source owns it and disposes it.</param>
    /// <exception cref="ArgumentNullException"><paramref name="reader"/> is <see langword="null" />.</exception>
    public MpegSampleSource(MpegAudioStreamReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // The reader is held, not copied; disposing this source disposes it.
        _reader = reader;
    }

    /// <summary>
    /// Opens an <c>.mp2</c> source over a stream.
    /// </summary>
    /// <param name="stream">The stream positioned at the file's start.</param>
    /// <returns>The source.</returns>
    /// <exception cref="IOException">The stream holds no verified audio frame.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="stream"/> is <see langword="null" />.</exception>
    public static MpegSampleSource Open(Stream stream)
        => new(MpegAudioStreamReader.Open(stream, false));

    /// <inheritdoc />
    public AudioFormat Format => new(_reader.SampleRate, _reader.Channels, MpegAudioStreamReader.OutputBitsPerSample);

    /// <inheritdoc />
    public bool CanRestart => _reader.CanRestart;

    /// <inheritdoc />
    public int Read(Span<short> destination)
        => _reader.ReadFrames(destination) * _reader.Channels;

    /// <inheritdoc />
    public void Restart() => _reader.Restart();

    /// <inheritdoc />
    public void Dispose() => _reader.Dispose();
}
