namespace FentaTec.Formats.Ilff;

using System;

/// <summary>Thrown when an ILFF container cannot be read.</summary>
public sealed class IlffFormatException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="IlffFormatException"/> class.</summary>
    public IlffFormatException()
        : base("Invalid ILFF container.")
    {
    }

    /// <summary>Initializes a new instance of the <see cref="IlffFormatException"/> class.</summary>
    /// <param name="message">The message.</param>
    public IlffFormatException(string message)
        : base(message)
    {
    }

    /// <summary>Initializes a new instance of the <see cref="IlffFormatException"/> class.</summary>
    /// <param name="message">The message.</param>
    /// <param name="innerException">The inner exception.</param>
    public IlffFormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
