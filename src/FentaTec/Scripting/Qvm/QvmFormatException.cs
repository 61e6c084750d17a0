namespace FentaTec.Scripting.Qvm;

/// <summary>
/// Thrown when data is not a valid QVM program or uses a format version
/// that has no known opcode encoding.
/// </summary>
public sealed class QvmFormatException : Exception
{
    /// <summary>
    /// Uses a generic message for callers that only need to signal that the data was rejected,
    /// without naming the field.
    /// </summary>
    public QvmFormatException()
        : base("The data is not a valid QVM program.")
    {
    }

    public QvmFormatException(string message)
        : base(message)
    {
    }

    public QvmFormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
