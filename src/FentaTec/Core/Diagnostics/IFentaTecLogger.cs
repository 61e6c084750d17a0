namespace FentaTec.Core.Diagnostics;

/// <summary>
/// The engine's logger.
/// </summary>
public interface IFentaTecLogger
{
    /// <summary>
    /// Callers can check this before building a record.
    /// </summary>
    bool IsEnabled(LogLevel level, string category);

    void Log(in LogRecord record);
}
