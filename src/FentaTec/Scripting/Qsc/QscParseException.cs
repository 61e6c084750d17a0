namespace FentaTec.Scripting.Qsc;

/// <summary>Thrown when QSC source text cannot be read.</summary>
/// <remarks>The <see cref="Position" /> says where in the source the problem was found.</remarks>
public sealed class QscParseException : System.Exception
{
    /// <summary>Initializes a new instance of the <see cref="QscParseException" /> class.</summary>
    public QscParseException()
    {
    }

    /// <summary>Initializes a new instance of the <see cref="QscParseException" /> class.</summary>
    /// <param name="message">The message that describes the error.</param>
    public QscParseException(string message) : base(message)
    {
    }

    /// <summary>Initializes a new instance of the <see cref="QscParseException" /> class.</summary>
    /// <param name="message">The message that describes the error.</param>
    /// <param name="innerException">The exception that is the cause of this exception.</param>
    public QscParseException(string message, System.Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="QscParseException" /> class at a location.
    /// </summary>
    /// <param name="position">Where in the source the problem was found.</param>
    /// <param name="problem">What the problem is.</param>
    public QscParseException(QscSourcePosition position, string problem)
        : base($"Line {position.Line}, column {position.Column}: {problem}.")
    {
        // Only this constructor sets a location. With the other constructors Position keeps its
        // default and Problem stays empty.
        Position = position;
        Problem = problem;
    }

    /// <summary>Gets where in the source the problem was found.</summary>
    public QscSourcePosition Position { get; }

    /// <summary>Gets what the problem is, without the location.</summary>
    public string Problem { get; } = string.Empty;
}
