using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Threading;

namespace FentaTec.Game.World;

/// <summary>
/// The level's lighting bake, recomputed on the worker when a Session opens rather than read from a file.
/// </summary>
public sealed class LightmapBake
{
    private const string LogCategory = "Lightmap";

    private readonly ScheduledJob<BakedLightmaps> _job;
    private readonly CancellationTokenSource _cancellation;
    private readonly IFentaTecLogger _log;
    private bool _collected;

    private LightmapBake(
        ScheduledJob<BakedLightmaps> job,
        CancellationTokenSource cancellation,
        IFentaTecLogger log)
    {
        _job = job;
        _cancellation = cancellation;
        _log = log;
    }
    public bool IsComplete => _job.IsFinished;

    /// <summary>
    /// Queues the whole bake on <paramref name="work"/> and returns at once, so a Session opens on the
    /// shipped lightmaps and takes the recomputed set from the next frame that finds it done.
    /// </summary>
    public static LightmapBake Start(
        WorldScene scene,
        IReadOnlyList<LightmapTarget> targets,
        LightmapTriangle[] triangles,
        LightmapBvh bvh,
        WorldRayCast cast,
        Vector3f sunDirection,
        Vector3f sunColour,
        Vector3f skyColour,
        IWorkScheduler work,
        int bounces = 4,
        int hemisphereRays = 64,
        IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(triangles);
        ArgumentNullException.ThrowIfNull(bvh);
        ArgumentNullException.ThrowIfNull(cast);
        ArgumentNullException.ThrowIfNull(work);

        // A missing logger becomes a no-op logger, so the bake never has to check for null before
        // logging.
        var log = logger ?? NullLogger.Instance;
        var cancellation = new CancellationTokenSource();
        var token = cancellation.Token;

        var steps = new SteppedJob<BakedLightmaps>(
            done => Bake(
                scene,
                targets,
                triangles,
                bvh,
                cast,
                sunDirection,
                sunColour,
                skyColour,
                bounces,
                hemisphereRays,
                work,
                log,
                done,
                token));

        return new LightmapBake(
            new ScheduledJob<BakedLightmaps>(steps, work),
            cancellation,
            log);
    }

    /// <summary>
    /// Each yielded value is one finished slice of work, so the scheduler can interleave the bake
    /// with frames. Stages run strictly in order: direct and sky, then bounces, then denoise, then
    /// compose, since each reads what the previous one wrote into the targets.
    /// </summary>
    private static IEnumerable<bool> Bake(
        WorldScene scene,
        IReadOnlyList<LightmapTarget> targets,
        LightmapTriangle[] triangles,
        LightmapBvh bvh,
        WorldRayCast cast,
        Vector3f sunDirection,
        Vector3f sunColour,
        Vector3f skyColour,
        int bounces,
        int hemisphereRays,
        IWorkScheduler work,
        IFentaTecLogger log,
        Action<BakedLightmaps> done,
        CancellationToken token)
    {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        token.ThrowIfCancellationRequested();
        foreach (var slice in LightmapBaker.BakeDirectAndSky(
                     targets,
                     cast,
                     sunDirection,
                     sunColour,
                     skyColour,
                     hemisphereRays,
                     work,
                     token))
        {
            yield return slice;
        }

        // Checked between stages so a cancel stops the bake before the next stage starts; a stage
        // that returns early on cancel would otherwise hand half-filled targets onward.
        token.ThrowIfCancellationRequested();
        foreach (var slice in LightmapBaker.BakeBounces(
                     targets,
                     triangles,
                     bvh,
                     skyColour,
                     bounces,
                     hemisphereRays,
                     work,
                     token))
        {
            yield return slice;
        }

        token.ThrowIfCancellationRequested();
        foreach (var slice in LightmapBaker.Denoise(targets, work, cancellationToken: token))
        {
            yield return slice;
        }

        token.ThrowIfCancellationRequested();
        // Composed only after denoise has run over every target, so the swapped-in maps hold the
        // smoothed lighting.
        var baked = BakedLightmaps.Compose(scene, targets);

        var seconds = System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalSeconds;
        log.Information(
            LogCategory,
            string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"Lightmap bake took {seconds:0.00} s over {baked.ObjectCount} object(s); it swaps in from the next frame."));

        // The result is handed over only on the full path; a cancel or exception ends the sequence
        // before this line, and done is never called.
        done(baked);
    }

    /// <summary>
    /// Picks the result up once when it has landed, logging a failed bake, so the Session keeps the shipped
    /// lightmaps instead of every surface going dark.
    /// </summary>
    public bool TryCollect(out BakedLightmaps? baked)
    {
        baked = null;
        // Returns false while the job is still running and on every call after the first pickup,
        // so a result is handed out at most once.
        if (_collected || !_job.Poll())
        {
            return false;
        }

        _collected = true;
        var failure = _job.Failure;
        // A failed bake is logged here once; the result read below is then whatever the job holds
        // after a failure, and the caller keeps the shipped maps.
        if (failure is { })
        {
            _log.Error(
                LogCategory,
                $"The lightmap bake failed and the shipped lightmaps stay: {failure.Message}",
                failure);
        }

        baked = _job.Result;
        return true;
    }

    /// <summary>
    /// Lets the queued bake run out and uses it, for what cannot defer: the headless render and the benchmark
    /// have to measure the recomputed set, so they wait on the bake rather than skip it.
    /// </summary>
    public BakedLightmaps? WaitForResult()
    {
        // Marked collected first so a later TryCollect does not hand out the same result a second
        // time.
        _collected = true;
        return _job.Wait();
    }

    public void Cancel() => _cancellation.Cancel();
}
