namespace FentaTec.Core.Diagnostics;

using System;
using System.Threading.Tasks;

/// <summary>
/// Routes otherwise-invisible process-terminating exceptions to the engine log.
/// </summary>
/// <remarks>
/// This is the backstop, not the containment: unhandled exceptions on any thread and
/// task exceptions nothing observed are reported to the engine log. Subscriptions
/// are ours to drop, so <see cref="Install"/> answers with one.
/// </remarks>
public static class CrashLogging
{
    private const String Category = "Crash";

    /// <summary>Subscribes to the process-level crash boundaries.</summary>
    /// <param name="logger">The engine logger; each report is its only consumer.</param>
    /// <returns>The subscription, which <see cref="IDisposable.Dispose"/> ends.</returns>
    public static IDisposable Install(IFentaTecLogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);

        // Each call attaches a new pair of handlers, so installing twice without disposing logs
        // every crash twice.
        return new Subscription(logger);
    }

    /// <summary>One hooking-up; the methods are its handlers, kept attached for exactly its
    /// own life.</summary>
    private sealed class Subscription : IDisposable
    {
        private readonly IFentaTecLogger _logger;

        /// <summary>Attaches to the static events.</summary>
        public Subscription(IFentaTecLogger logger)
        {
            _logger = logger;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        /// <summary>Detaches from the static events.</summary>
        public void Dispose()
        {
            // Removing works only because these are the same instance methods that were added; a
            // fresh lambda would leave the handlers attached.
            AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
            TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
        }

        // IsTerminating says whether the process ends after this returns, and it is the one
        // fact the message saves a reader from inferring.
        private void OnUnhandledException(Object? sender, UnhandledExceptionEventArgs e)
            => _logger.Fatal(Category,
                e.IsTerminating
                    ? "Unhandled exception; the process is ending."
                    : "Unhandled exception.",
                e.ExceptionObject as Exception);

        /// <summary>
        /// The exception is logged but not marked observed, so the runtime's own escalation policy
        /// for unobserved tasks still applies.
        /// </summary>
        private void OnUnobservedTaskException(Object? sender, UnobservedTaskExceptionEventArgs e)
            => _logger.Error(Category, "A background task failed and nothing observed it.", e.Exception);
    }
}
