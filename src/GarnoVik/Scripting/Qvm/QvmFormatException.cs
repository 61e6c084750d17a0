namespace GarnoVik.Scripting.Qvm;

/// <summary>
/// Thrown when data that was expected to be a QVM program cannot be read: the magic is wrong,
/// the header is truncated, or a section offset or size is inconsistent.
/// </summary>
public sealed class QvmFormatException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="QvmFormatException"/> class.</summary>
    public QvmFormatException()
        : base("The data is not a valid QVM program.")
    {
    }

    /// <summary>Initializes a new instance of the <see cref="QvmFormatException"/> class with a
    /// message describing what was wrong.
    /// </summary>
    /// <param name="message">A message describing why the data is not a valid QVM program.</param>
    public QvmFormatException(string message)
        : base(message)
    {
    }

    /// <summary>Initializes a new instance of the <see cref="QvmFormatException"/> class with a
    /// message and the exception that is the cause of this exception.
    /// </summary>
    /// <param name="message">A message describing why the data is not a valid QVM program.</param>
    /// <param name="innerException">The exception that is the cause of the current exception.</param>
    public QvmFormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
