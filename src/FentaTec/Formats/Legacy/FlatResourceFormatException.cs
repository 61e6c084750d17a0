namespace FentaTec.Formats.Legacy;

using System;

/// <summary>Thrown when an IGI 1 archive is malformed.</summary>
public sealed class FlatResourceFormatException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="FlatResourceFormatException"/> class.</summary>
    public FlatResourceFormatException()
        : base("Invalid RESOURCE archive.")
    {
    }

    /// <summary>Initializes a new instance of the <see cref="FlatResourceFormatException"/> class.</summary>
    /// <param name="message">The message.</param>
    public FlatResourceFormatException(string message)
        : base(message)
    {
    }

    /// <summary>Initializes a new instance of the <see cref="FlatResourceFormatException"/> class.</summary>
    /// <param name="message">The message.</param>
    /// <param name="innerException">The inner exception.</param>
    public FlatResourceFormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
