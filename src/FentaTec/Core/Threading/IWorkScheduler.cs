/*
 * Runs single jobs as tasks and loops over an index range or a sequence with a cap on parallelism,
 * each accepting a cancellation token.
 */
namespace FentaTec.Core.Threading;

public interface IWorkScheduler
{
    bool IsConcurrent { get; }

    Task Run(Action work, CancellationToken cancellation = default);

    Task<T> Run<T>(Func<T> work, CancellationToken cancellation = default);

    void ForRange(int fromInclusive, int toExclusive, int maxDegreeOfParallelism, Action<int> body, CancellationToken cancellation = default);

    void ForEach<T>(IEnumerable<T> source, int maxDegreeOfParallelism, Action<T> body, CancellationToken cancellation = default);
}
