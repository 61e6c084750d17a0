namespace FentaTec.Formats.Ai;

/// <summary>
/// Raised when a graph's bytes disagree with the file format the game writes for it.
/// </summary>
public sealed class GraphFormatException : Exception
{
    /// <summary>
    /// Used when no detail is given. The reader itself always passes a specific message.
    /// </summary>
    public GraphFormatException() : base("The graph data is malformed.") { }
    public GraphFormatException(string message) : base(message) { }
    public GraphFormatException(string message, Exception innerException) : base(message, innerException) { }
}
