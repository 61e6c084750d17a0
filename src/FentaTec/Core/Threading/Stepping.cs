namespace FentaTec.Core.Threading;

/// <summary>
/// Helpers for running sliced work.
/// </summary>
public static class Stepping
{
    /// <summary>
    /// Runs slices to the end, for a caller with no deadline to honour.
    /// </summary>
    public static void Drain(IEnumerable<bool> slices)
    {
        ArgumentNullException.ThrowIfNull(slices);

        // The slices do all the work; there is nothing to do between them.
        foreach (var _ in slices)
        {
        }
    }

    /// <summary>
    /// Performs one phase's work across a range, yielding between items when
    /// the scheduler runs sequentially.
    /// </summary>
    /// <param name="work">Where the work would have run unsliced.</param>
    /// <param name="count">Items in the range.</param>
    /// <param name="maxDegreeOfParallelism">Passed through to
    /// <see cref="IWorkScheduler.ForRange"/>.</param>
    /// <param name="body">Called once per item.</param>
    /// <param name="cancellation">Forwarded to the scheduler, and checked
    /// between items when it runs sequentially.</param>
    /// <returns>
    /// One slice for the whole range on a concurrent scheduler, otherwise one
    /// slice per item.
    /// </returns>
    public static IEnumerable<bool> Range(
        IWorkScheduler work,
        int count,
        int maxDegreeOfParallelism,
        Action<int> body,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(work);
        ArgumentNullException.ThrowIfNull(body);

        // Yielding inside the parallel loop is impossible, so the whole range runs as one blocking
        // slice.
        if (work.IsConcurrent)
        {
            // The scheduler runs the whole range at once, so one slice is the
            // whole loop.
            work.ForRange(0, count, maxDegreeOfParallelism, body, cancellation);
            yield return true;
            yield break;
        }

        for (var from = 0; from < count;)
        {
            // A zero or negative count yields no slices at all.
            cancellation.ThrowIfCancellationRequested();
            // The body receives the index before it is incremented, so items run in order from 0
            // to count - 1.
            body(from++);
            yield return true;
        }
    }
}
