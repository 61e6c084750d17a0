/*
 * Lets generic code choose a log level through a type argument. Each empty struct tag returns one
 * fixed LogLevel from a static abstract property, so a method constrained to ILogLevelTag reads it
 * without an instance.
 */
namespace FentaTec.Core.Diagnostics;

/// <summary>
/// A log level carried as a type, resolved to a constant.
/// </summary>
public interface ILogLevelTag
{
    /// <summary>
    /// Read as T.Level on a constrained type parameter; no tag value has to be created.
    /// </summary>
    static abstract LogLevel Level { get; }
}

public static class LogLevelTags
{
    public readonly struct TraceTag : ILogLevelTag
    {
        public static LogLevel Level => LogLevel.Trace;
    }

    public readonly struct DebugTag : ILogLevelTag
    {
        public static LogLevel Level => LogLevel.Debug;
    }

    public readonly struct InformationTag : ILogLevelTag
    {
        public static LogLevel Level => LogLevel.Information;
    }

    public readonly struct WarningTag : ILogLevelTag
    {
        public static LogLevel Level => LogLevel.Warning;
    }

    public readonly struct ErrorTag : ILogLevelTag
    {
        public static LogLevel Level => LogLevel.Error;
    }

    public readonly struct FatalTag : ILogLevelTag
    {
        public static LogLevel Level => LogLevel.Fatal;
    }
}
