/*
 * Ordered by severity with Trace lowest, and None sorting above Fatal.
 */
namespace FentaTec.Core.Diagnostics;

public enum LogLevel
{
    Trace,
    Debug,
    Information,
    Warning,
    Error,
    Fatal,
    None,
}
