namespace FentaTec.Core.Threading;

/// <summary>
/// Runs work on the ambient <see cref="ThreadPool"/>.
/// </summary>
/// <remarks>
/// For bulk work where concurrency is safe.
/// </remarks>
public sealed class ThreadPoolWorkScheduler : IWorkScheduler
{
    /// <summary>
    /// The shared, stateless instance, serving every caller.
    /// </summary>
    public static ThreadPoolWorkScheduler Instance { get; }

        = new ThreadPoolWorkScheduler();

    private ThreadPoolWorkScheduler() { }

    /// <inheritdoc />
    public bool IsConcurrent => true;

    /// <inheritdoc />
    public Task Run(Action work, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(work);
        // The token only prevents the start: once work is running, it stops only if it observes
        // the token itself.
        return Task.Run(work, cancellation);
    }

    /// <inheritdoc />
    public Task<T> Run<T>(Func<T> work, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(work);
        return Task.Run(work, cancellation);
    }

    /// <inheritdoc />
    public void ForRange(int fromInclusive, int toExclusive, int maxDegreeOfParallelism, Action<int> body, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(body);
        // A failing body surfaces as an AggregateException; cancellation surfaces as an
        // OperationCanceledException.
        Parallel.For(fromInclusive, toExclusive, Options(maxDegreeOfParallelism, cancellation), body);
    }

    /// <inheritdoc />
    public void ForEach<T>(IEnumerable<T> source, int maxDegreeOfParallelism, Action<T> body, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(body);
        Parallel.ForEach(source, Options(maxDegreeOfParallelism, cancellation), body);
    }

    /// <summary>
    /// The parallel options both loops share; a non-positive degree means
    /// no limit.
    /// </summary>
    private static ParallelOptions Options(int maxDegreeOfParallelism, CancellationToken cancellation)
        => new()
        {
            MaxDegreeOfParallelism = maxDegreeOfParallelism > 0 ? maxDegreeOfParallelism : -1,
            CancellationToken      = cancellation,
        };
}
