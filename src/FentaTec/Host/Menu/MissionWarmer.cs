/*
 * Pre-reads mission directories so later loads hit the operating system's file cache, in two modes
 * that share one lock. Warm reads a single hovered mission in full and sets hovering, which
 * cancels and holds off the background sweep. When that warm ends and is still the latest,
 * ResumeSweep restarts the sweep over the missions not yet completed. Both modes do nothing when
 * the scheduler is not concurrent.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Threading;
using FentaTec.Engine.Titles;
using FentaTec.Game.World;

namespace FentaTec.Host.Menu;

/// Warms a highlighted mission's files into the operating system's file cache off the main thread, so the
/// selection's own backdrop build reads from RAM rather than from disk.
public sealed class MissionWarmer(
    string gamePath,
    IMissionCatalogue<MissionDescriptor> missions,
    IFentaTecLogger logger,
    IWorkScheduler work) : IDisposable
{
    readonly Lock _gate = new();
    CancellationTokenSource? _cancellation;
    int _warming = -1;
    int[] _sweep = [];
    readonly HashSet<int> _swept = [];
    CancellationTokenSource? _sweepCancellation;
    bool _hovering;

    public void Warm(int missionId)
    {
        if (!work.IsConcurrent) return;
        if (!missions.TryGet(missionId, out MissionDescriptor? descriptor) || descriptor is null) return;
        CancellationTokenSource cancellation;
        using (_gate.EnterScope())
        {
            // A mission already being warmed, or the last one warmed, is not read again, because
            // _warming is never cleared.
            if (_warming == missionId) return;
            // Cancelling the previous warm's token stops its read loop at the next chunk; the new
            // warm owns the fresh source.
            _cancellation?.Cancel();
            _cancellation?.Dispose();
            cancellation = _cancellation = new();
            _warming = missionId;
            _hovering = true;
            // The sweep is cancelled rather than paused; missions it had not finished stay out of
            // _swept and are picked up on resume.
            _sweepCancellation?.Cancel();
        }
        string directory = Path.Combine(gamePath, descriptor.MissionDirectory);
        CancellationToken token = cancellation.Token;
        work.Run(() =>
        {
            // Hovered reads include sound banks, unlike the sweep.
            WarmDirectory(directory, false, token);
            using (_gate.EnterScope())
                if (ReferenceEquals(_cancellation, cancellation)) _hovering = false;
            ResumeSweep();
        }, token);
    }

    /// Sweeps every given mission's files, sound banks aside. A hovered mission's warm pauses the sweep, which
    /// resumes with the missions not yet swept once that warm finishes.
    public void WarmAll(IEnumerable<int> missionIds)
    {
        ArgumentNullException.ThrowIfNull(missionIds);
        if (!work.IsConcurrent) return;
        using (_gate.EnterScope()) _sweep = [.. missionIds];
        ResumeSweep();
    }

    void ResumeSweep()
    {
        int[] remaining;
        CancellationToken token;
        using (_gate.EnterScope())
        {
            if (_hovering) return;
            // Example: a sweep of 1, 2 and 3 with 1 already swept resumes with 2 and 3; with all
            // three swept it does nothing.
            remaining = [.. _sweep.Where(id => !_swept.Contains(id))];
            if (remaining.Length == 0) return;
            _sweepCancellation?.Cancel();
            _sweepCancellation?.Dispose();
            _sweepCancellation = new();
            token = _sweepCancellation.Token;
        }
        work.Run(() =>
        {
            foreach (int missionId in remaining)
            {
                if (token.IsCancellationRequested) return;
                if (!missions.TryGet(missionId, out MissionDescriptor? descriptor) || descriptor is null) continue;
                // A mission counts as swept only when its whole directory was read; a cancellation
                // or an IO error leaves it for the next resume.
                if (WarmDirectory(Path.Combine(gamePath, descriptor.MissionDirectory), true, token))
                    using (_gate.EnterScope()) _swept.Add(missionId);
            }
        }, token);
    }

    /// <summary>
    /// Cancels both the hovered warm and the sweep and empties the sweep list, so a later
    /// ResumeSweep finds nothing to do.
    /// </summary>
    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            _cancellation?.Cancel();
            _cancellation?.Dispose();
            _cancellation = null;
            _sweepCancellation?.Cancel();
            _sweepCancellation?.Dispose();
            _sweepCancellation = null;
            _sweep = [];
        }
    }

    bool WarmDirectory(string directory, bool skipSounds, CancellationToken token)
    {
        if (!Directory.Exists(directory)) return false;
        try
        {
            // The data read is discarded; the single 64 KiB buffer only pulls each file through
            // the cache.
            byte[] sink = new byte[64 * 1024];
            foreach (string file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                token.ThrowIfCancellationRequested();
                // A sweep leaves the sound banks cold; the backdrop does not need them.
                if (skipSounds && IsUnderSounds(directory, file)) continue;
                using FileStream stream = File.OpenRead(file);
                while (stream.Read(sink, 0, sink.Length) > 0) token.ThrowIfCancellationRequested();
            }
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.Warning("Menu", $"Could not warm mission data at {directory}: {exception.Message}");
            return false;
        }
    }

    static bool IsUnderSounds(string directory, string file)
    {
        // Example: Sounds/bank1.dat relative to the mission directory has Sounds as its first
        // segment and matches, while a top-level sounds.txt has no separator and does not.
        string relative = Path.GetRelativePath(directory, file);
        int separator = relative.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
        return separator > 0 && relative.AsSpan(0, separator).Equals("sounds", StringComparison.OrdinalIgnoreCase);
    }
}
