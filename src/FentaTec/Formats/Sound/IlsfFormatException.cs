namespace FentaTec.Formats.Sound;

/// <summary>
/// The exception thrown when an ILSF sound is malformed.
/// </summary>
public sealed class IlsfFormatException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="IlsfFormatException"/> class.
    /// </summary>
    public IlsfFormatException()
        : base("Invalid ILSF sound.")
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="IlsfFormatException"/> class with a message.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    public IlsfFormatException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="IlsfFormatException"/> class with a message and an inner exception.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    /// <param name="innerException">The inner exception.</param>
    public IlsfFormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
