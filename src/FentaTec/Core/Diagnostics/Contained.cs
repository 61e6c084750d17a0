namespace FentaTec.Core.Diagnostics;

using System;

/// <summary>
/// Runs work that must not be allowed to end the process, and says so when it fails.
/// </summary>
/// <remarks>
/// Any exception thrown by the work is caught and logged as an error, under the
/// caller's category, with a message that names the operation and the exception;
/// the caller learns of the failure from the returned <c>false</c>.
/// <see cref="CrashLogging"/> is the backstop for failures this cannot reach.
/// </remarks>
public static class Contained
{
    /// <summary>
    /// Runs an action, reporting a failure rather than letting it propagate, and says
    /// whether the work completed.
    /// </summary>
    /// <remarks>
    /// Adapts onto the state-passing form rather than duplicating its body: the same
    /// containment, the same log line, one place to change it.
    /// </remarks>
    public static bool Run(IFentaTecLogger logger, string category, string what, Action call)
    {
        ArgumentNullException.ThrowIfNull(call);

        // The action itself is passed as the state, and the lambda is static, so this overload
        // allocates no closure.
        return Run(logger, category, what, state: call, static c => c());
    }

    /// <summary>
    /// Runs an action, reporting a failure rather than letting it propagate, and says
    /// whether the work completed. The state form keeps call sites free of capturing
    /// closures.
    /// </summary>
    public static bool Run<TState>(IFentaTecLogger logger, string category, string what, TState state, Action<TState> call)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(call);

        try
        {
            // Everything, cancellation included, is caught and logged as an error; nothing is
            // rethrown.
            call(state);
            return true;
        }
        catch (Exception ex)
        {
            // Category is the caller's log category, passed through.
            logger.Error(category, $"{what} failed: {ex.Message}", ex);
            return false;
        }
    }

    /// <summary>
    /// Runs a factory, reporting a failure rather than letting it propagate, and
    /// supplies the value it returned (default when it failed) together with whether it
    /// succeeded.
    /// </summary>
    /// <returns>Whether the factory returned rather than threw.</returns>
    public static bool Run<TState, TResult>(IFentaTecLogger logger, string category, string what, TState state, Func<TState, TResult> call, out TResult? result)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(call);

        try
        {
            // Result is assigned on both paths, so the out parameter is always set before return.
            result = call(state);
            return true;
        }
        catch (Exception ex)
        {
            // On failure the caller gets default, which for a reference type is null, so the bool
            // must be checked before result is used.
            result = default;
            // Category is the caller's log category, passed through.
            logger.Error(category, $"{what} failed: {ex.Message}", ex);
            return false;
        }
    }
}
