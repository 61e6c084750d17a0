using System.Runtime.CompilerServices;

namespace FentaTec.Core.Diagnostics;

/// <summary>
/// Level-directed helpers over <see cref="IFentaTecLogger"/>: the <i>level</i> of an event is a
/// property the caller states and the logger gates on.
/// </summary>
public static partial class FentaTecLoggerExtensions
{
    /// <summary>
    /// Whether a record emitted now would be kept.
    /// <para>
    /// Usually unnecessary - <see cref="Log(IFentaTecLogger, LogLevel, string, string, Exception?)"/>
    /// and the leveled overloads gate internally - and it exists for the one caller that must compute
    /// an expensive argument: check first, build the message, <c>Log</c> it.
    /// </para>
    /// </summary>
    public static bool IsEnabled(this IFentaTecLogger logger, LogLevel level, string category = "")
    {
        // The default empty category resolves through the policy to its default level, since no
        // override can cover an empty category.
        ArgumentNullException.ThrowIfNull(logger);
        return logger.IsEnabled(level, category);
    }

    /// <summary>
    /// Logs at an arbitrary <see cref="LogLevel"/>. Writes nothing when the logger gates the
    /// category off.
    /// </summary>
    public static void Log(
        this IFentaTecLogger logger,
        LogLevel level,
        string category,
        string message,
        Exception? exception = null)
    {
        ArgumentNullException.ThrowIfNull(logger);
        // Gated before LogRecord.Now, so a disabled call does not stamp a time or read the thread
        // id.
        if (logger.IsEnabled(level, category))
        {
            logger.Log(LogRecord.Now(level, category, message, exception));
        }
    }

    // One plain-string and one interpolated overload per level.

    public static void Trace(this IFentaTecLogger logger, string category, string message) =>
        Log(logger, LogLevel.Trace, category, message);

    /// <summary>
    /// The attribute passes logger and category to the handler's constructor, which decides
    /// enablement before any hole is formatted.
    /// </summary>
    public static void Trace(
        this IFentaTecLogger logger,
        string category,
        [InterpolatedStringHandlerArgument("logger", "category")] ref LogMessageHandler<LogLevelTags.TraceTag> message) =>
        Write(logger, category, ref message, null);

    public static void Debug(this IFentaTecLogger logger, string category, string message) =>
        Log(logger, LogLevel.Debug, category, message);

    public static void Debug(
        this IFentaTecLogger logger,
        string category,
        [InterpolatedStringHandlerArgument("logger", "category")] ref LogMessageHandler<LogLevelTags.DebugTag> message) =>
        Write(logger, category, ref message, null);

    public static void Information(this IFentaTecLogger logger, string category, string message) =>
        Log(logger, LogLevel.Information, category, message);

    public static void Information(
        this IFentaTecLogger logger,
        string category,
        [InterpolatedStringHandlerArgument("logger", "category")] ref LogMessageHandler<LogLevelTags.InformationTag> message) =>
        Write(logger, category, ref message, null);

    public static void Warning(
        this IFentaTecLogger logger,
        string category,
        string message,
        Exception? exception = null) =>
        Log(logger, LogLevel.Warning, category, message, exception);

    /// <summary>
    /// The exception comes after the handler, so existing plain-string call sites keep the same
    /// argument order.
    /// </summary>
    public static void Warning(
        this IFentaTecLogger logger,
        string category,
        [InterpolatedStringHandlerArgument("logger", "category")] ref LogMessageHandler<LogLevelTags.WarningTag> message,
        Exception? exception = null) =>
        Write(logger, category, ref message, exception);

    public static void Error(
        this IFentaTecLogger logger,
        string category,
        string message,
        Exception? exception = null) =>
        Log(logger, LogLevel.Error, category, message, exception);

    public static void Error(
        this IFentaTecLogger logger,
        string category,
        [InterpolatedStringHandlerArgument("logger", "category")] ref LogMessageHandler<LogLevelTags.ErrorTag> message,
        Exception? exception = null) =>
        Write(logger, category, ref message, exception);

    public static void Fatal(
        this IFentaTecLogger logger,
        string category,
        string message,
        Exception? exception = null) =>
        Log(logger, LogLevel.Fatal, category, message, exception);

    public static void Fatal(
        this IFentaTecLogger logger,
        string category,
        [InterpolatedStringHandlerArgument("logger", "category")] ref LogMessageHandler<LogLevelTags.FatalTag> message,
        Exception? exception = null) =>
        Write(logger, category, ref message, exception);

    /// <summary>
    /// Emits the rendered message at the handler's level; a disabled handler was never rendered
    /// and writes nothing.
    /// </summary>
    private static void Write<TLevel>(
        IFentaTecLogger logger,
        string category,
        ref LogMessageHandler<TLevel> message,
        Exception? exception)
        where TLevel : ILogLevelTag
    {
        ArgumentNullException.ThrowIfNull(logger);
        if (!message.IsEnabled) return;
        logger.Log(LogRecord.Now(TLevel.Level, category, message.ToStringAndClear(), exception));
    }
}
