using System;

namespace FentaTec.Engine.Configuration;

/// <summary>
/// Represents errors from a malformed file system configuration.
/// </summary>
/// <remarks>
/// An ordinary mount failure (a missing disc) is not this: the original logs and returns so the
/// title can run without the content that needs it. This guards the configuration itself.
/// </remarks>
public sealed class FileSystemConfigException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="FileSystemConfigException"/> class.
    /// </summary>
    public FileSystemConfigException()
        : base("Invalid file system configuration.")
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FileSystemConfigException"/> class with a specified error message.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    public FileSystemConfigException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FileSystemConfigException"/> class with a specified error message
    /// and a reference to the inner exception that is the cause of this exception.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    /// <param name="innerException">The exception that is the cause of the current exception.</param>
    public FileSystemConfigException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
