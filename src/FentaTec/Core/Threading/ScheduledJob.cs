using System.Runtime.ExceptionServices;

namespace FentaTec.Core.Threading;

/// <summary>
/// A <see cref="SteppedJob{T}"/> attached to a scheduler, advanced however
/// that scheduler is able to run.
/// </summary>
/// <remarks>
/// On a concurrent scheduler the job is handed to the scheduler and runs to
/// its end there. On an inline scheduler the caller advances it a slice at a
/// time with <see cref="Poll"/>, or drives it to its end with
/// <see cref="Wait"/>.
/// </remarks>
public sealed class ScheduledJob<T>
{
    /// <summary>
    /// The time one <see cref="Poll"/> may spend on an inline job.
    /// </summary>
    public static readonly TimeSpan SliceBudget = TimeSpan.FromMilliseconds(8);

    private readonly SteppedJob<T> _job;
    private readonly Task<T>? _worker;
    private ExceptionDispatchInfo? _failure;

    /// <param name="job">The computation to drive. Ownership transfers.</param>
    /// <param name="work">
    /// Where it runs. An inline scheduler leaves the job to be polled; a
    /// concurrent scheduler is given the whole job to run.
    /// </param>
    public ScheduledJob(SteppedJob<T> job, IWorkScheduler work)
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(work);

        _job = job;
        // Nothing is started for an inline scheduler; the job only moves when Poll or Wait drives
        // it.
        _worker = work.IsConcurrent ? work.Run<T>(job.RunToEnd) : null;
    }

    /// <summary>
    /// Whether the job was handed to a concurrent scheduler, so that it
    /// progresses without the caller polling it.
    /// </summary>
    public bool IsConcurrent => _worker != null;

    /// <summary>
    /// Whether the computation has finished, in either mode.
    /// </summary>
    public bool IsFinished => _worker?.IsCompleted ?? _job.IsFinished;

    /// <summary>
    /// The exception that ended the computation without producing a result,
    /// or <see langword="null"/>.
    /// </summary>
    public Exception? Failure
    {
        get
        {
            var worker = _worker;
            // Task.Exception is an AggregateException, so the base exception is returned to match
            // the unwrapped failure the inline path reports.
            if (worker is { IsFaulted: true })
                return worker.Exception?.GetBaseException();

            return _failure?.SourceException;
        }
    }

    /// <summary>
    /// Gives an inline computation one slice and reports whether it is now
    /// done. Otherwise reports the concurrent job's own state, so a host may
    /// poll either way.
    /// </summary>
    /// <remarks>
    /// A failure is captured rather than rethrown; <see cref="Wait"/> is where
    /// a caller hears about it.
    /// </remarks>
    public bool Poll()
    {
        var worker = _worker;
        if (worker != null)
            return worker.IsCompleted;

        // A finished job is not stepped again, so polling after the end is harmless.
        if (_job.IsFinished)
            return true;

        try
        {
            return _job.Step(SliceBudget);
        }
        catch (Exception ex)
        {
            // A failure counts as finished, so a polling host stops. The captured exception keeps
            // its original stack trace for Wait to rethrow.
            _failure = ExceptionDispatchInfo.Capture(ex);
            return true;
        }
    }

    /// <summary>
    /// The computation's value, or <see langword="default"/> while it has
    /// not produced one - still running, or ended by a failure.
    /// </summary>
    public T? Result
    {
        get
        {
            var worker = _worker;
            if (worker == null)
            {
                // After a failure the job's stored value may be stale or unset, so default is
                // returned instead.
                if (_failure != null)
                    return default;
                return _job.Result;
            }

            return worker.IsCompletedSuccessfully ? worker.Result : default;
        }
    }

    /// <summary>
    /// Blocks until the computation produces its value, rethrowing its
    /// failure unwrapped rather than as an <see cref="AggregateException"/>.
    /// </summary>
    public T Wait()
    {
        var worker = _worker;
        if (worker != null)
            return worker.GetAwaiter().GetResult();

        // A failure already captured by Poll is rethrown here, because the finished job would
        // otherwise return a default value as if it had succeeded.
        _failure?.Throw();

        try
        {
            return _job.RunToEnd();
        }
        catch (Exception ex)
        {
            _failure = ExceptionDispatchInfo.Capture(ex);
            throw;
        }
    }
}
