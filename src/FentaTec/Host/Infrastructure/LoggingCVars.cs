/*
 * Declares one console variable, con_log_verbosity, flagged Archive, that chooses the runtime
 * log's verbosity and starts at Minimal.
 */
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;

namespace FentaTec.Host.Infrastructure;

[CVarContainer]
public static class LoggingCVars
{
    public static readonly EnumCVar<LogVerbosity> Verbosity = CVar.Choice(
        "con_log_verbosity",
        LogVerbosity.Minimal,
        CVarOptions.Archive,
        "Runtime log output: off, minimal (warnings/errors), or verbose (normal diagnostics).");
}
