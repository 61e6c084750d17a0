namespace FentaTec.Core.Diagnostics;

/// <summary>
/// A sink that keeps records in memory - the shape an overlay view and test harnesses read.
/// <para>
/// A bounded ring retaining the newest records; a reader that falls too far behind the writer sees
/// fewer records than were emitted, never unbounded memory. Sized for a debug overlay, not an archive,
/// so it defaults to <see cref="LogLevel.Trace"/>.
/// </para>
/// </summary>
public sealed class MemorySink : ILogSink, IFentaTecLogger
{
    private readonly Lock _gate = new();
    private readonly LogRecord[] _records;

    private int _start;
    private int _count;
    private long _version;

    public MemorySink(int capacity = 4096, LogLevel minimumLevel = LogLevel.Trace)
    {
        // Capacity must be positive; the modulo arithmetic would divide by zero on an empty ring.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        _records = new LogRecord[capacity];
        MinimumLevel = minimumLevel;
    }

    public LogLevel MinimumLevel { get; }

    /// <summary>
    /// Bumped by every change to the contents, so an overlay polls without diffing.
    /// <para>
    /// <b>Changes only through <see cref="Emit"/> and <see cref="Clear"/>.</b> An overlay gates its
    /// whole frame on this value and draws from <see cref="Snapshot"/> - which copies under the same
    /// gate - so a mutation path that touched the ring without bumping the version would freeze the
    /// overlay on stale content.
    /// </para>
    /// </summary>
    public long Version => Interlocked.Read(ref _version);

    /// <summary>Records currently retained.</summary>
    public int Count
    {
        get
        {
            using Lock.Scope _ = _gate.EnterScope();
            return _count;
        }
    }

    /// <summary>A copy of the retained records, oldest first. Safe to enumerate while emission continues.</summary>
    public IReadOnlyList<LogRecord> Snapshot()
    {
        List<LogRecord> into = [];
        CopyTo(into);
        return into;
    }

    /// <summary>
    /// Replaces the contents of <paramref name="into"/> with the retained records, oldest first, and
    /// returns the <see cref="Version"/> the copy was taken at - read in the same atomic step, so a
    /// caller can never mix an old version with newer records.
    /// <para>
    /// Unlike <see cref="Snapshot"/> it allocates no fresh list, so a per-frame caller can keep one
    /// list and reuse it. <paramref name="into"/> is cleared first.
    /// </para>
    /// </summary>
    public long CopyTo(List<LogRecord> into)
    {
        ArgumentNullException.ThrowIfNull(into);

        using Lock.Scope _ = _gate.EnterScope();
        into.Clear();
        for (int i = 0; i < _count; i++)
        {
            into.Add(_records[(_start + i) % _records.Length]);
        }

        return _version;
    }

    /// <summary>Empties the ring.</summary>
    public void Clear()
    {
        using Lock.Scope _ = _gate.EnterScope();
        // Cleared so the ring drops its references to the old records, including any exceptions
        // they hold.
        Array.Clear(_records);
        _start = 0;
        _count = 0;
        // Clear bumps the version even when the ring was already empty.
        _version++;
    }

    public void Emit(in LogRecord record)
    {
        // The version moves under the same gate as the contents it announces.
        using (Lock.Scope _ = _gate.EnterScope())
        {
            if (_count < _records.Length)
            {
                // Same ring scheme as the router: append until full, then overwrite the oldest
                // slot and advance the start.
                _records[(_start + _count++) % _records.Length] = record;
            }
            else
            {
                _records[_start] = record;
                _start = (_start + 1) % _records.Length;
            }

            _version++;
        }
    }

    /// <summary>
    /// None and above are always off, matching the router, whatever MinimumLevel is.
    /// </summary>
    bool IFentaTecLogger.IsEnabled(LogLevel level, string category) =>
        level >= MinimumLevel && level < LogLevel.None;

    void IFentaTecLogger.Log(in LogRecord record)
    {
        // When used directly as a logger this enforces its own floor, which the router would
        // otherwise enforce.
        if (record.Level >= MinimumLevel)
        {
            Emit(record);
        }
    }

    public void Flush()
    {
    }

    public void Dispose()
    {
    }
}
