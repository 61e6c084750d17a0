using System.Collections.Concurrent;
using System.Globalization;

namespace FentaTec.Core.Diagnostics;

/// <summary>
/// A <see cref="ILogSink"/> that writes records to a file, on a single background
/// thread, so nothing else in the process ever waits on a disk.
/// </summary>
/// <remarks>
/// <para>
/// Each line carries the offset the record was stamped at (see
/// <see cref="LogRecord.Timestamp"/>) rather than the time the line happens to be written, so a
/// record's place in the log is where it was emitted. The first line of the file records
/// when and by which process it was opened.
/// </para>
/// <para>
/// The queue is unbounded and never dropped from: a burst of logging rides out
/// in memory instead of slowing the frame, and the worker is the only writer. At
/// process end <see cref="Dispose"/> completes adding, waits for the worker, and closes
/// the file.
/// </para>
/// </remarks>
public sealed class FileSink : ILogSink, IDisposable
{
    /// <summary>
    /// How long shutdown and the barriers wait for the worker. Writing is fast;
    /// this bounds a stuck disk, after which the remaining lines are lost rather
    /// than hanging a dying process.
    /// </summary>
    private static readonly TimeSpan FlushTimeout = TimeSpan.FromSeconds(2);

    private readonly BlockingCollection<LogRecord> _queue = new(new ConcurrentQueue<LogRecord>());
    private readonly StreamWriter _writer;
    private readonly Thread _thread;
    private long _pending;
    private bool _disposed;

    private FileSink(string path, StreamWriter writer, LogLevel minimumLevel)
    {
        Path = path;
        MinimumLevel = minimumLevel;
        _writer = writer;
        // A background thread does not keep the process alive, so only Dispose guarantees the last
        // lines reach the disk.
        _thread = new Thread(Run) { IsBackground = true, Name = "Log file writer", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    /// <summary>Gets the path the log is written to.</summary>
    public string Path { get; }

    /// <summary>The level below which records are filtered out.</summary>
    public LogLevel MinimumLevel { get; }

    /// <summary>
    /// Opens the log at <paramref name="path"/>, rotating the previous one out first.
    /// </summary>
    /// <param name="path">The session's log path; the directory is created if missing.</param>
    /// <param name="keep">
    /// Rotated files to retain: the previous log becomes .1, and files beyond
    /// <paramref name="keep"/> are discarded, so the history is bounded. Zero disables
    /// rotation and overwrites.
    /// </param>
    public static FileSink Open(string path, int keep = 4, LogLevel minimumLevel = LogLevel.Trace)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentOutOfRangeException.ThrowIfNegative(keep);

        var full = System.IO.Path.GetFullPath(path);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full) ?? ".");

        StreamWriter writer;
        try
        {
            // The probe runs before rotation so a file held by another process is never renamed or
            // deleted; if it is held, Open falls back to a sibling file.
            ThrowIfHeld(full);
            Rotate(full, keep);
            writer = Create(full);
        }
        catch (IOException)
        {
            // Another process holds this exact file; a second session takes a sibling
            // rather than truncating a run it does not own.
            full = Numbered(full, Environment.ProcessId);
            // The sibling is named after this process, so app.log becomes app.<pid>.log; if that
            // file is held too, this second Create throws to the caller.
            writer = Create(full);
        }

        // The first line records when and by which process the file was opened.
        writer.WriteLine(
            $"# Log opened {DateTimeOffset.Now.ToString(
                "yyyy-MM-dd HH:mm:ss zzz",
                CultureInfo.InvariantCulture)}"
            + $" by process {Environment.ProcessId}");
        writer.Flush();
        return new FileSink(full, writer, minimumLevel);
    }

    /// <inheritdoc/>
    public void Emit(in LogRecord record)
    {
        // This is a cheap early exit; a race with completion is still caught below.
        if (_queue.IsAddingCompleted)
        {
            return;
        }

        // The count is raised before Add so Flush can never see zero while a record is on its way
        // into the queue.
        Interlocked.Increment(ref _pending);
        try
        {
            _queue.Add(record);
        }
        catch (InvalidOperationException)
        {
            // Raced with completion; the line is discarded like any after shutdown.
            Interlocked.Decrement(ref _pending);
        }
    }

    // Buffered, not per-record: one write per line thrashes the disk during a
    // verbose session. Records sit in the StreamWriter's buffer until it fills
    // or a burst ends (see Drain); this waits for the worker to catch up.

    /// <inheritdoc/>
    public void Flush() => SpinWait.SpinUntil(
        () => Interlocked.Read(in _pending) == 0,
        TimeSpan.FromSeconds(2));

    /// <summary>
    /// Completes the queue, waits for the worker within
    /// <see cref="FlushTimeout"/>, and closes the file.
    /// </summary>
    public void Dispose()
    {
        // This check is not synchronised, so two threads disposing at once could both pass it.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _queue.CompleteAdding();
        // After the timeout the writer is disposed even if the worker is still running; the worker
        // then hits ObjectDisposedException and stops.
        _thread.Join(FlushTimeout);
        _writer.Dispose();
        _queue.Dispose();
    }

    // An exclusive open attempt: the one test that tells us another process holds the
    // file, which File.Exists cannot (existence says nothing of sharing). The opened
    // handle is discarded at once, so no descriptor outlives the check.
    private static void ThrowIfHeld(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        // FileShare.None fails with IOException while any other handle is open; that exception is
        // what sends Open to the sibling path.
        using var probe = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
    }

    private static StreamWriter Create(string path) => new(
        new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
    {
        AutoFlush = false,
    };

    // One deliberate pass: the previous log is renamed, back to keep, oldest
    // deleted first so its rename has a slot to land in.
    private static void Rotate(string path, int keep)
    {
        if (!File.Exists(path))
        {
            return;
        }

        if (keep == 0)
        {
            File.Delete(path);
            return;
        }

        // With keep 4, log.4 is deleted, then 3 becomes 4, 2 becomes 3 and 1 becomes 2, and the
        // current log becomes log.1.
        File.Delete(Numbered(path, keep));
        for (var seq = keep - 1; seq >= 1; seq--)
        {
            var from = Numbered(path, seq);
            if (File.Exists(from))
            {
                File.Move(from, Numbered(path, seq + 1));
            }
        }

        File.Move(path, Numbered(path, 1));
    }

    /// <summary>
    /// The number goes before the extension, so game.log becomes game.2.log, which keeps the
    /// extension usable by other tools.
    /// </summary>
    private static string Numbered(string path, int number) => System.IO.Path.Combine(
        System.IO.Path.GetDirectoryName(path) ?? ".",
        FormattableString.Invariant($"{System.IO.Path.GetFileNameWithoutExtension(path)}.{number}{System.IO.Path.GetExtension(path)}"));

    // One consumer thread: the single writer this class promises, and ordered
    // output even from concurrent producers.
    private void Run()
    {
        try
        {
            Drain();
        }
        catch (ObjectDisposedException)
        {
            // Disposed while the worker still ran; the unwritten lines are lost
            // rather than crashing the process.
        }
    }

    // Only a disk failure may be swallowed here, and only per line: logging must
    // never crash the game.
    //
    // Flushing once per burst rather than per record: the writer stays buffered while
    // records arrive, then empties the buffer when the queue runs out of records.
    private void Drain()
    {
        foreach (var @record in _queue.GetConsumingEnumerable())
        {
            try
            {
                LogFormatter.WriteFileLine(_writer, in @record);
                // Count is read after the write, so a record that arrives meanwhile delays the
                // flush until the burst really ends.
                if (_queue.Count == 0)
                {
                    _writer.Flush();
                }
            }
            catch (IOException)
            {
                // The disk failed; the process must not hear about it.
            }
            finally
            {
                // The decrement sits in finally so Flush is released even when the disk write
                // fails.
                Interlocked.Decrement(ref _pending);
            }
        }

        // Best-effort at completion: at process shutdown the disk may be gone, and
        // the lines would be lost regardless.
        try
        {
            _writer.Flush();
        }
        catch (IOException)
        {
        }
    }
}
