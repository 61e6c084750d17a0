namespace FentaTec.Core.Diagnostics;

/// <summary>
/// One destination for emitted records.
/// </summary>
public interface ILogSink : IDisposable
{
    /// <summary>
    /// The least severe record this sink accepts.
    /// </summary>
    LogLevel MinimumLevel { get; }

    /// <summary>
    /// Records are passed by reference.
    /// </summary>
    void Emit(in LogRecord record);

    void Flush();
}
