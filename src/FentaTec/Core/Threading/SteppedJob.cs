using System.Diagnostics;
using System.Threading;

namespace FentaTec.Core.Threading;

/// <summary>
/// A computation that yields at each of its checkpoints, so the caller can
/// give it a slice of time, do something else, and give it another slice
/// later.
/// </summary>
/// <remarks>
/// The body is an iterator that yields at each checkpoint and hands its
/// answer to the callback it is given. Every turn runs under a lock, so
/// <see cref="Step"/> and <see cref="RunToEnd"/> may be mixed and never
/// overlap.
/// </remarks>
public sealed class SteppedJob<T>
{
    private readonly IEnumerator<bool> _slices;
    private T? _result;
        private readonly Lock _gate = new Lock();

    /// <param name="body">
    /// The computation, given the method to call with its answer. A body
    /// that is cancelled with an <see cref="OperationCanceledException"/>
    /// finishes with <see cref="Result"/> at <see langword="default"/>.
    /// </param>
    public SteppedJob(Func<Action<T>, IEnumerable<bool>> body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // The body is only called here to build its iterator; no body code runs until the first
        // MoveNext.
        _slices = body(result => _result = result).GetEnumerator();
    }

    /// <summary>
    /// Whether the computation has finished - to <see cref="Step"/> or
    /// <see cref="RunToEnd"/>, whichever ran it.
    /// </summary>
    public bool IsFinished { get; private set; }

    /// <summary>
    /// The value the computation finished with, or <see langword="default"/>
    /// until it does.
    /// </summary>
    public T? Result => IsFinished ? _result : default;

    /// <summary>
    /// Runs slices until the computation finishes or the budget is spent,
    /// and reports whether it is now finished.
    /// </summary>
    /// <remarks>
    /// A slice is never interrupted, so one with no checkpoint runs as long
    /// as it takes.
    /// </remarks>
    public bool Step(TimeSpan budget)
    {
        var started = Stopwatch.GetTimestamp();

        // The stopwatch starts before the lock is taken, so time spent waiting for the lock counts
        // against the budget.
        using var scope = _gate.EnterScope();
        while (!IsFinished)
        {
            Advance();

            // The budget is checked only after a slice, so at least one slice always runs and a
            // long slice can overrun the budget.
            if (Stopwatch.GetElapsedTime(started) >= budget)
                break;
        }

        return IsFinished;
    }

    /// <summary>
    /// Runs the computation until it finishes, and returns its value.
    /// </summary>
    public T RunToEnd()
    {
        using var scope = _gate.EnterScope();
        while (!IsFinished)
            Advance();

        // If the body finished without calling its callback, this returns default.
        return _result!;
    }

    private void Advance()
    {
        // Cancellation finishes the job without a result; any other failure
        // finishes it and propagates.
            try
        {
            if (!_slices.MoveNext())
                {
                    Finish();
                }
        }
        catch (OperationCanceledException)
        {
            _result = default;
            Finish();
        }
        catch
        {
            Finish();
            throw;
        }
    }

    private void Finish()
    {
        IsFinished = true;
        // Disposing the iterator runs any finally blocks still pending in the body.
        _slices.Dispose();
    }
}
