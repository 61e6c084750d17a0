using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Threading;

namespace FentaTec.Game.World;

/// <summary>A probe-grid bake running as a scheduled job while its progressive results keep being
/// published for the renderer.</summary>
public sealed class IrradianceProbeBake
{
    /// <summary>The logging category for GI bake progress and outcomes.</summary>
    private const string LogCategory = "GI";
    private readonly ScheduledJob<IrradianceVolume> _job;
    private readonly CancellationTokenSource _cancellation;
    private readonly Stream _stream;
    private readonly IFentaTecLogger _log;
    /// <summary>
    /// Set once the finished grid is handed over through TryCollect or WaitForResult; further
    /// TryCollect calls then return false.
    /// </summary>
    private bool _collected;

    private IrradianceProbeBake(
        ScheduledJob<IrradianceVolume> job,
        CancellationTokenSource cancellation,
        Stream stream,
        IFentaTecLogger log)
    {
        _job = job;
        _cancellation = cancellation;
        _stream = stream;
        _log = log;
    }

    /// <summary>Whether the baker has finished and its result is ready to collect.</summary>
    public bool IsComplete => _job.IsFinished;

    public bool Poll() => _job.Poll();

    /// <summary>Starts the bake of <paramref name="scene"/> on <paramref name="work"/>.
    /// <paramref name="groundAlbedo"/> is the level's diffuse ground tint; <paramref name="spacing"/> is
    /// the grid pitch in metres.</summary>
    public static IrradianceProbeBake Start(
        WorldScene scene,
        WorldRayCast cast,
        Vector3f sunDirection,
        float spacing,
        Vector3f groundAlbedo,
        IWorkScheduler work,
        IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(cast);
        ArgumentNullException.ThrowIfNull(work);
        var log = logger ?? NullLogger.Instance;
        var cancellation = new CancellationTokenSource();
        var token = cancellation.Token;
        // The stream is shared by the job, which publishes, and this instance, which takes; it is
        // built before the job so both hold the same object.
        var stream = new Stream();
        return new IrradianceProbeBake(
            new ScheduledJob<IrradianceVolume>(
                new SteppedJob<IrradianceVolume>(
                    done => Trace(scene, cast, sunDirection, spacing, groundAlbedo, log, stream, work, done, token)),
                work),
            cancellation,
            stream,
            log);
    }

    /// <summary>Runs the bake step by step and hands the finished volume to <paramref name="done"/>.</summary>
    private static IEnumerable<bool> Trace(
        WorldScene scene,
        WorldRayCast cast,
        Vector3f sunDirection,
        float spacing,
        Vector3f groundAlbedo,
        IFentaTecLogger log,
        Stream stream,
        IWorkScheduler work,
        Action<IrradianceVolume> done,
        CancellationToken token)
    {
        // The stopwatch covers the bake alone.
        var timestamp = Stopwatch.GetTimestamp();

        // The baker hands its result over through the callback once it is complete.
        IrradianceVolume? volume = null;
        // Each step the baker yields is passed straight through, so the scheduler drives the bake
        // one step at a time and cancellation is seen between steps.
        foreach (var step in IrradianceProbeBaker.Bake(
                     scene,
                     cast,
                     sunDirection,
                     spacing,
                     groundAlbedo,
                     log,
                     stream.Publish,
                     work,
                     baked => volume = baked,
                     token))
        {
            yield return step;
        }
        // The elapsed time is logged only when the baker delivered a volume; a cancelled bake logs
        // nothing.
        if (volume is not null)
        {
            var elapsed = Stopwatch.GetElapsedTime(timestamp);
            log.Information(
                LogCategory,
                $"Probe bake took {elapsed.TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture)} s; the field lights the level from the next frame.");
        }
        // done is always called, even with null, so the job finishes rather than hanging after
        // cancellation.
        done(volume!); // null once a cancelled bake has stopped its dispatch
    }

    /// <summary>The latest progressive volume, when one was published since the last call.</summary>
    public bool TryCollectLatest(out IrradianceVolume? volume) => _stream.TryTake(out volume);

    /// <summary>Takes the finished grid once. False while the bake still runs, or after it was taken.</summary>
    public bool TryCollect(out IrradianceVolume? volume)
    {
        volume = null;
        // Poll is checked after the collected flag, so a handed-over result is never polled again.
        if (_collected || !_job.Poll())
            return false;

        _collected = true;
        // A failure is logged but still reported as collected, with the job's result (possibly
        // null) handed out, so callers fall back to flat ambient.
        if (_job.Failure is { } failure)
        {
            _log.Error(
                LogCategory,
                $"The probe bake failed and the level will use flat ambient: {failure.Message}",
                failure);
        }

        volume = _job.Result;
        return true;
    }

    /// <summary>Blocks until the grid is finished and hands it over — the standalone composition
    /// roots that have no frame to overlap the bake with use this.</summary>
    public IrradianceVolume? WaitForResult()
    {
        // Marking collected first keeps a later TryCollect from handing the same grid out a second
        // time.
        _collected = true;
        return _job.Wait();
    }

    /// <summary>Cancels the bake.</summary>
    public void Cancel() => _cancellation.Cancel();

    /// <summary>The bake's single-value stream. It keeps only the latest published volume; the lock is
    /// held only for the handoff.</summary>
    private sealed class Stream
    {
        /// <summary>The only object whose monitor guards <see cref="_latest"/> and its version.</summary>
        private readonly System.Threading.Lock _gate = new();

        /// <summary>The volume the renderer would read if the frame arrived right now.</summary>
        private IrradianceVolume? _latest;

        /// <summary>Incremented every time <see cref="_latest"/> is replaced.</summary>
        private int _version;

        /// <summary>The version the renderer has observed; a mismatch means there is news.</summary>
        private int _taken;

        public void Publish(IrradianceVolume volume)
        {
            using System.Threading.Lock.Scope _ = _gate.EnterScope();
            _latest = volume;
            // Bumping the version on every publish, even of the same volume, makes the next
            // TryTake report news.
            _version++;
        }

        public bool TryTake(out IrradianceVolume? volume)
        {
            using System.Threading.Lock.Scope _ = _gate.EnterScope();
            // Equal versions mean nothing new since the last take; intermediate volumes
            // overwritten in between are never seen.
            if (_version == _taken)
            {
                volume = null;
                return false;
            }
            _taken = _version;
            volume = _latest;
            return true;
        }
    }
}
