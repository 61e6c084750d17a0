namespace FentaTec.Formats.World;

/// <summary>The data being read is not a well-formed pack.</summary>
public sealed class PackFormatException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="PackFormatException" /> class.</summary>
    public PackFormatException()
        : base("The pack data is malformed.")
    {
    }

    /// <summary>Initializes a new instance of the <see cref="PackFormatException" /> class.</summary>
    /// <param name="message">The message carrying the field and the values involved.</param>
    public PackFormatException(string message)
        : base(message)
    {
    }

    /// <summary>Initializes a new instance of the <see cref="PackFormatException" /> class.</summary>
    /// <param name="message">The message carrying the field and the values involved.</param>
    /// <param name="innerException">The exception that caused this one.</param>
    public PackFormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
