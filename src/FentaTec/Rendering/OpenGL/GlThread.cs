using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace FentaTec.Rendering.OpenGL;

/// <summary>
/// The thread that owns the OpenGL context. Work from any other thread is posted to it and, where an
/// answer is wanted, waited on. The work is run one at a time, in the order it was posted.
/// </summary>
internal sealed class GlThread : IDisposable
{
    /// <summary>
    /// How long a turn of the loop waits for work before it calls the idle callback instead.
    /// </summary>
    private static readonly TimeSpan IdlePoll = TimeSpan.FromMilliseconds(1);

    private readonly BlockingCollection<Action> _work = [];
    /// <summary>
    /// Until Start runs, the constructing thread counts as the owner, so work from it runs inline
    /// and work from elsewhere queues for Drain.
    /// </summary>
    private int _owner = Environment.CurrentManagedThreadId;
    private Thread _thread;
    private Func<bool> _idle;
    private ExceptionDispatchInfo _fault;
    private volatile bool _stopped;

    /// <summary>Whether the calling thread is the one OpenGL answers to.</summary>
    public bool IsOwner => Environment.CurrentManagedThreadId is { } id && id == _owner;

    /// <param name="enter">Runs first on the new thread, before any work.</param>
    /// <param name="leave">Runs on the OpenGL thread on the way out.</param>
    /// <param name="idle">
    /// Called when no work arrived in time; while it returns true, the next turn does not wait.
    /// </param>
    public void Start(Action enter, Action leave, Func<bool> idle)
    {
        ArgumentNullException.ThrowIfNull(enter);
        ArgumentNullException.ThrowIfNull(leave);
        ArgumentNullException.ThrowIfNull(idle);
        if (_thread is not null)
        {
            throw new InvalidOperationException("The OpenGL thread is already running.");
        }

        _idle = idle;
        var starter = Environment.CurrentManagedThreadId;
        using var started = new ManualResetEventSlim();
        ExceptionDispatchInfo? failed = null;
        _thread = new Thread(() =>
        {
            // The owner is set before enter runs, so calls that enter makes on this thread count
            // as the owner's.
            _owner = Environment.CurrentManagedThreadId;
            try
            {
                enter();
            }
            catch (Exception e)
            {
                // A failed enter leaves nothing running, and the exception goes back to the thread
                // that asked rather than being swallowed here.
                failed = ExceptionDispatchInfo.Capture(e);
                // Ownership goes back to the starting thread, so after a failed start that thread
                // can still run and drain the work.
                _owner = starter;
                started.Set();
                return;
            }

            started.Set();
            try
            {
                Loop();
            }
            finally
            {
                // leave runs even if Loop throws, so the context is released on the way out.
                leave();
            }
        })
        {
            // As a background thread it does not keep the process alive if Dispose is never
            // called.
            IsBackground = true,
            Name = "OpenGL",
        };
        _thread.Start();
        // Start returns only after enter has finished, so no work posted afterwards runs before
        // the context is ready.
        started.Wait();

        if (failed is not null)
        {
            // The thread has already returned; the join waits for it to exit before the field is
            // cleared, so Start can be tried again.
            _thread.Join();
            _thread = null!;
            failed.Throw();
        }
    }

    /// <summary>
    /// Fire and forget: on the owner thread the work runs at once, after whatever was posted before
    /// it; from any other thread it is posted and not waited on.
    /// </summary>
    public void Run(Action work)
    {
        ArgumentNullException.ThrowIfNull(work);
        if (IsOwner)
        {
            // Work posted ahead of this one came before it.
            Drain();
            work();
            return;
        }

        Post(work);
    }

    /// <summary>Runs the work on the OpenGL thread and waits for it.</summary>
    public void Invoke(Action work)
    {
        ArgumentNullException.ThrowIfNull(work);
        Invoke(
            () =>
            {
                work();
                return true;
            });
    }

    /// <inheritdoc cref="Invoke(Action)"/>
    public T Invoke<T>(Func<T> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        if (IsOwner)
        {
            // See `Run`: a synchronous call behind asynchronous ones is behind them in effect.
            Drain();
            return work();
        }

        var thread = _thread;
        if (thread?.IsAlive is not true)
        {
            // Posting to nothing would wait forever.
            throw new InvalidOperationException(
                "OpenGL is owned by a thread that is not running, so nothing can run there to answer.");
        }

        using var done = new ManualResetEventSlim();
        T result = default!;
        ExceptionDispatchInfo? error = null;
        Post(() =>
        {
            try
            {
                result = work();
            }
            catch (Exception e)
            {
                error = ExceptionDispatchInfo.Capture(e);
            }
            finally
            {
                done.Set();
            }
        });
        // The wait has no timeout; it returns only after the posted work has run, and throws if the
        // thread has exited without running it.
        while (!done.Wait(IdlePoll))
        {
            if (!thread.IsAlive && !done.IsSet)
            {
                throw new InvalidOperationException(
                    "The OpenGL thread stopped before the posted work could run.");
            }
        }
        // The failure is thrown on the caller's thread, with its original stack kept.
        error?.Throw();
        return result;
    }

    /// <summary>
    /// `Invoke`, unless there is no running OpenGL thread to answer; then nothing runs and this
    /// returns false.
    /// </summary>
    public bool TryInvoke(Action work)
    {
        ArgumentNullException.ThrowIfNull(work);
        if (!IsOwner)
        {
            var thread = _thread;
            if (thread?.IsAlive is not true)
            {
                return false;
            }
        }

        Invoke(work);
        return true;
    }

    /// <summary>
    /// Runs whatever was posted while there is no OpenGL thread, when called from the owner.
    /// </summary>
    public void Drain()
    {
        // Once the thread exists, the loop owns the queue and draining here would run work on the
        // wrong thread.
        if (!IsOwner || _thread is not null)
        {
            return;
        }

        while (_work.TryTake(out var work))
        {
            work();
        }
    }

    /// <summary>
    /// A failure on this thread reaches the next caller that asks for it. It is exchanged to null as
    /// it is thrown, so it is thrown once.
    /// </summary>
    public void ThrowIfFaulted()
        => Interlocked.Exchange(ref _fault, null)?.Throw();

    public void Dispose()
    {
        // Disposing more than once is allowed.
        if (_stopped)
        {
            return;
        }

        _stopped = true;
        _work.CompleteAdding();
        var thread = _thread;
        // When Dispose is called on the OpenGL thread, the loop sees the queue completed once this
        // work returns and exits on its own.
        if (thread is not null && thread.ManagedThreadId != Environment.CurrentManagedThreadId)
        {
            // Joining from the OpenGL thread itself could never return.
            thread.Join();
        }
    }

    private void Post(Action work)
    {
        if (_stopped)
        {
            // Work posted after the release is dropped.
            return;
        }

        try
        {
            _work.Add(work);
        }
        catch (InvalidOperationException) when (_stopped)
        {
            // Stopped between the check above and the add.
        }
    }

    private void Loop()
    {
        var active = false;
        while (!_work.IsCompleted)
        {
            Action work;
            try
            {
                // After an idle callback that returned true, the next take does not wait, so the
                // idle work runs back to back until it returns false.
                if (!_work.TryTake(out work!, active ? TimeSpan.Zero : IdlePoll))
                {
                    active = Guard(_idle);
                    continue;
                }
            }
            catch (InvalidOperationException)
            {
                // Adding stopped and what was already taken has run — CompleteAdding's meaning.
                break;
            }

            // A failing work item is recorded and the loop goes on, so one failure does not stop
            // later work.
            Guard(work);
        }
    }

    /// <summary>
    /// Runs the work, keeping the first failure for `ThrowIfFaulted`.
    /// </summary>
    private void Guard(Action work)
    {
        try
        {
            work();
        }
        catch (Exception e)
        {
            // Only the first failure is kept; later ones are dropped until ThrowIfFaulted clears
            // it.
            Interlocked.CompareExchange(ref _fault, ExceptionDispatchInfo.Capture(e), null);
        }
    }

    /// <summary>
    /// Same guard, for the idle callback; a failure reports false.
    /// </summary>
    private bool Guard(Func<bool> work)
    {
        try
        {
            return work();
        }
        catch (Exception e)
        {
            Interlocked.CompareExchange(ref _fault, ExceptionDispatchInfo.Capture(e), null);
            return false;
        }
    }
}
