/*
 * Three logging verbosity settings, numbered from 0 for Off to 2 for Verbose.
 */
namespace FentaTec.Core.Diagnostics;

public enum LogVerbosity
{
    Off,
    Minimal,
    Verbose,
}
