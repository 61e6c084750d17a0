namespace FentaTec.Formats.Sound;

using System;

/// <summary>Thrown when an MPEG audio stream cannot be read.</summary>
public sealed class MpegAudioFormatException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="MpegAudioFormatException"/> class.</summary>
    public MpegAudioFormatException()
        : base("Invalid MPEG audio stream.")
    {
    }

    /// <summary>Initializes a new instance of the <see cref="MpegAudioFormatException"/> class.</summary>
    /// <param name="message">The message.</param>
    public MpegAudioFormatException(string message)
        : base(message)
    {
    }

    /// <summary>Initializes a new instance of the <see cref="MpegAudioFormatException"/> class.</summary>
    /// <param name="message">The message.</param>
    /// <param name="innerException">The inner exception.</param>
    public MpegAudioFormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
