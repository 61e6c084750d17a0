using System.Collections.Immutable;

namespace FentaTec.Core.Diagnostics;

/// <summary>
/// The structured-logging spine: a bounded ring of recent <see cref="LogRecord"/>s, fanned out to a
/// cheap-to-change set of <see cref="ILogSink"/>s, behind a per-sink level gate and a per-category
/// <see cref="LogLevelPolicy"/>.
/// <para>
/// It has <b>no global state</b>: nothing here reads the environment or sets process-global
/// properties, so several routers can coexist.
/// </para>
/// </summary>
public sealed class LogRouter : IFentaTecLogger, IDisposable
{
    private readonly Lock _gate = new();
    private readonly LogRecord[] _replay;

    private volatile LogLevel _floor;
    private volatile ILogSink[] _sinks = [];
    private int _replayStart;
    private int _replayCount;
    private bool _disposed;

    /// <param name="policy">The per-category thresholds; defaults to everything at Information.</param>
    /// <param name="replayCapacity">How many recent records a sink added later is caught up with; 0 disables replay.</param>
    public LogRouter(LogLevelPolicy? policy = null, int replayCapacity = 1024)
    {
        // Zero is allowed and turns replay off; Remember checks for the empty ring.
        ArgumentOutOfRangeException.ThrowIfNegative(replayCapacity);
        Policy = policy ?? new LogLevelPolicy();
        _replay = new LogRecord[replayCapacity];
    }

    public LogLevelPolicy Policy { get; }

    /// <summary>Sinks in registration order. The snapshot is immutable, so dispatch never races an add or remove.</summary>
    public IReadOnlyList<ILogSink> Sinks => _sinks;

    /// <summary>
    /// A record is enabled when its level is below <see cref="LogLevel.None"/>, at or above the lowest
    /// sink level, and at or above the threshold the policy resolves for its category.
    /// </summary>
    public bool IsEnabled(LogLevel level, string category) =>
        level < LogLevel.None && level >= _floor && level >= Policy.LevelFor(category);

    /// <summary>Filters, retains for replay, and fans out to every sink. A failing sink does not starve its siblings.</summary>
    public void Log(in LogRecord record)
    {
        // Filtered before taking the lock, so disabled records cost no lock contention.
        if (!IsEnabled(record.Level, record.Category))
        {
            return;
        }

        using (Lock.Scope _ = _gate.EnterScope())
        {
            if (_disposed)
            {
                // Checked under the lock so a record cannot reach sinks that Dispose has already
                // taken.
                return; // late emission after shutdown is dropped, never a crash
            }

            // Retained before fan-out, and under the same lock as AddSink's replay, so a joining
            // sink sees each record exactly once.
            Remember(record);
            foreach (ILogSink sink in _sinks)
            {
                Emit(sink, record);
            }
        }

        // Flush past the gate, and only for Fatal: it precedes a crash or a forced exit, so it must
        // not be left sitting in a sink's buffer.
        if (record.Level >= LogLevel.Fatal)
        {
            // Runs outside the lock, so a slow flush does not block other threads that are
            // logging.
            Flush();
        }
    }

    /// <param name="replay">Replay the retained ring first, so a sink installed after startup is not incomplete.</param>
    public LogRouter AddSink(ILogSink sink, bool replay = true)
    {
        ArgumentNullException.ThrowIfNull(sink);

        using (Lock.Scope _ = _gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (replay)
            {
                for (int i = 0; i < _replayCount; i++)
                {
                    // Oldest first: with capacity 4, start 2 and count 4, it reads indices 2, 3,
                    // 0, 1.
                    Emit(sink, _replay[(_replayStart + i) % _replay.Length]);
                }
            }

            // Copy-on-write: a new array is published, so any thread iterating the old snapshot is
            // not disturbed.
            _sinks = [.. _sinks, sink];
            // The floor is recomputed after every add and remove, so it always equals the lowest
            // sink minimum.
            UpdateFloor();
        }

        return this;
    }

    /// <summary>Removes a sink, reporting whether it was registered. The caller disposes it.</summary>
    public bool RemoveSink(ILogSink sink)
    {
        using Lock.Scope _ = _gate.EnterScope();
        int index = Array.IndexOf(_sinks, sink);
        if (index < 0)
        {
            return false;
        }

        // Removes only the first match; if a sink was added twice, one copy stays registered.
        _sinks = [.. _sinks[..index], .. _sinks[(index + 1)..]];
        UpdateFloor();
        return true;
    }

    /// <summary>Flushes every sink; a sink failing to flush does not stop the others.</summary>
    public void Flush()
    {
        // Reads the volatile snapshot without the lock; a sink added while this runs may be left
        // unflushed.
        foreach (ILogSink sink in _sinks)
        {
            try
            {
                sink.Flush();
            }
            catch (Exception)
            {
                // Flush runs inside the log/shutdown path; a sink failing here must not abort the others.
            }
        }
    }

    public void Dispose()
    {
        ILogSink[] sinks;
        using (Lock.Scope _ = _gate.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            // The flag and the emptied array are set together under the lock; sinks are disposed
            // after leaving it, so a slow Dispose does not hold the gate.
            _disposed = true;
            sinks = _sinks;
            _sinks = [];
        }

        foreach (ILogSink sink in sinks)
        {
            sink.Dispose();
        }
    }

    /// <summary>
    /// A sink can decline individual records below its own floor. Two gates, not one: the floor gate
    /// (<see cref="_floor"/>) decides whether any sink can want a record; this decides per sink.
    /// </summary>
    private static void Emit(ILogSink sink, in LogRecord record)
    {
        if (record.Level < sink.MinimumLevel)
        {
            return;
        }

        try
        {
            sink.Emit(record);
        }
        catch (Exception)
        {
            // One failing sink must not starve the others.
        }
    }

    private void Remember(in LogRecord record)
    {
        if (_replay.Length == 0)
        {
            return;
        }

        if (_replayCount < _replay.Length)
        {
            // Until the ring fills, the start stays put and the count grows.
            _replay[(_replayStart + _replayCount++) % _replay.Length] = record;
        }
        else
        {
            // Once full, the oldest slot is overwritten and the start moves forward, so the count
            // stays at capacity.
            _replay[_replayStart] = record;
            _replayStart = (_replayStart + 1) % _replay.Length;
        }
    }

    private void UpdateFloor() =>
        _floor = _sinks.Length > 0 ? _sinks.Min(static s => s.MinimumLevel) : LogLevel.Trace;

    void IFentaTecLogger.Log(in LogRecord record) => Log(record);
}
