namespace FentaTec.Scripting.Qsc;

/// <summary>Thrown when QVM bytecode does not follow the compiler's lowering.</summary>
public sealed class QscDecompileException : Exception
{
    /// <summary>Offset of the offending instruction, or -1.</summary>
    public int Offset { get; } = -1;

    public QscDecompileException() { }
    public QscDecompileException(string message) : base(message) { }
    public QscDecompileException(string message, Exception innerException) : base(message, innerException) { }
    /// <summary>
    /// The offset is put into the message as well as stored, so it still shows when only the
    /// message is logged.
    /// </summary>
    public QscDecompileException(int offset, string problem) : base($"Code offset {offset}: {problem}.") => Offset = offset;
}
