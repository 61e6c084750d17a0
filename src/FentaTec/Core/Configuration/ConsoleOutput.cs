/*
 * Severity levels for console lines, and the sink that receives each written line.
 */
namespace FentaTec.Core.Configuration;

public enum ConsoleSeverity
{
    Output,
    Echo,
    Notice,
    Warning,
    Error
}

public interface IConsoleOutput
{
    void Write(ConsoleLine line);
}
