namespace FentaTec.Core.Threading;

/// <summary>
/// Runs everything on the calling thread, one unit after another.
/// </summary>
/// <remarks>
/// For callers whose work must stay on one thread, so that extraction and
/// compilation run in a fixed order.
/// </remarks>
public sealed class InlineWorkScheduler : IWorkScheduler
{
    /// <summary>
    /// The shared, stateless instance. Inline work needs no per-job state, so
    /// one instance serves every caller.
    /// </summary>
    public static InlineWorkScheduler Instance { get; }

        = new InlineWorkScheduler();

    /// <summary>
    /// The private constructor keeps Instance the only way to obtain one.
    /// </summary>
    private InlineWorkScheduler() { }

    /// <inheritdoc />
    public bool IsConcurrent => false;

    /// <inheritdoc />
    public Task Run(Action work, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(work);

        // An already cancelled token skips the work entirely, matching Task.Run, which never
        // starts work on a cancelled token.
        if (cancellation.IsCancellationRequested)
            return Task.FromCanceled(cancellation);

        try
        {
            work();
            return Task.CompletedTask;
        }
        catch (OperationCanceledException ex) when (ex.CancellationToken == cancellation && cancellation.IsCancellationRequested)
        {
            return Task.FromCanceled(cancellation);
        }
        catch (Exception ex)
        {
            // Failures come back inside the returned task rather than being thrown, so callers
            // handle both schedulers the same way.
            return Task.FromException(ex);
        }
    }

    /// <inheritdoc />
    public Task<T> Run<T>(Func<T> work, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(work);

        if (cancellation.IsCancellationRequested)
            return Task.FromCanceled<T>(cancellation);

        try
        {
            // The work has already run by the time the task is returned, so the task is always
            // complete.
            return Task.FromResult(work());
        }
        catch (OperationCanceledException ex) when (ex.CancellationToken == cancellation && cancellation.IsCancellationRequested)
        {
            return Task.FromCanceled<T>(cancellation);
        }
        catch (Exception ex)
        {
            return Task.FromException<T>(ex);
        }
    }

    /// <inheritdoc />
    public void ForRange(int fromInclusive, int toExclusive, int maxDegreeOfParallelism, Action<int> body, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(body);

        for (var i = fromInclusive; i < toExclusive; i++)
        {
            // Checked before each item, so cancellation stops the loop between items and never
            // interrupts a running body.
            cancellation.ThrowIfCancellationRequested();
            Invoke(body, i);
        }
    }

    /// <inheritdoc />
    public void ForEach<T>(IEnumerable<T> source, int maxDegreeOfParallelism, Action<T> body, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(body);

        foreach (var item in source)
        {
            cancellation.ThrowIfCancellationRequested();
            Invoke(body, item);
        }
    }

    /// <summary>
    /// Wraps a body failure the way the concurrent path's <c>Parallel.For</c>
    /// surfaces one, so a caller observes a single failure type whichever way
    /// the work was scheduled.
    /// </summary>
    private static void Invoke<T>(Action<T> body, T item)
    {
        try
        {
            body(item);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation passes through unwrapped, as Parallel.For also lets it escape.
            throw new AggregateException(ex);
        }
    }
}
