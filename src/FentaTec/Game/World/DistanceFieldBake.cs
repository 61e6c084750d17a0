/*
 * Bakes distance fields for a snapshot of world placements in the background, then packs them into
 * one atlas. Start copies the placements and wraps the Bake iterator in a stepped job run by the
 * work scheduler, handing it a token from a cancellation source the bake keeps. Callers either
 * poll with TryCollect or block with WaitForResult, and both mark the result as collected. Cancel
 * only signals the token, and the job's end is still observed through those same calls.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Threading;

namespace FentaTec.Game.World;

/// <summary>
/// Runs <see cref="SceneDistanceField.Build"/> as a scheduled job and packs its fields into a
/// <see cref="DistanceFieldAtlas"/>.
/// </summary>
/// <remarks>
/// Meshes each distinct model once into a dictionary the bake reads while it is stepped.
/// </remarks>
public sealed class DistanceFieldBake
{
    public readonly record struct Result(SceneDistanceField Scene, DistanceFieldAtlas Atlas);

    const string LogCategory = "DistanceField";

    readonly ScheduledJob<Result?> _job;
    readonly CancellationTokenSource _cancellation;
    bool _collected;

    DistanceFieldBake(ScheduledJob<Result?> job, CancellationTokenSource cancellation)
    {
        _job = job;
        _cancellation = cancellation;
    }

    public static DistanceFieldBake Start(IEnumerable<WorldPlacement> placements, IWorkScheduler work,
        int resolution = 32, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(placements);
        ArgumentNullException.ThrowIfNull(work);
        IFentaTecLogger log = logger ?? NullLogger.Instance;

        // Copying the placements keeps later changes to the caller's sequence away from a job that
        // reads them over many steps.
        WorldPlacement[] snapshot = [.. placements];
        var cancellation = new CancellationTokenSource();
        CancellationToken token = cancellation.Token;
        var job = new SteppedJob<Result?>(done => Bake(snapshot, work, resolution, log, done, token));
        return new DistanceFieldBake(new ScheduledJob<Result?>(job, work), cancellation);
    }

    /// <summary>True once, when the bake has finished with a result.</summary>
    public bool TryCollect(out Result result)
    {
        result = default;
        // After the first finished poll, every later call returns false without polling again.
        if (_collected || !_job.Poll())
        {
            return false;
        }
        _collected = true;
        if (_job.Result is { } value)
        {
            result = value;
            return true;
        }
        // A finished bake whose result is null, meaning no bakeable geometry, is also consumed
        // here, so it reports false now and on every later call.
        return false;
    }

    /// <summary>Blocks until the bake has finished and returns its result.</summary>
    public Result? WaitForResult()
    {
        // Setting the flag before waiting keeps a later TryCollect from handing out the same
        // result a second time.
        _collected = true;
        return _job.Wait();
    }

    public void Cancel()
    {
        _cancellation.Cancel();
    }

    static IEnumerable<bool> Bake(WorldPlacement[] snapshot, IWorkScheduler work, int resolution,
        IFentaTecLogger log, Action<Result?> done, CancellationToken token)
    {
        var meshes = new Dictionary<Formats.World.MefModel, MeshGeometry>();
        SceneDistanceField? scene = null;
        // The callback stores the built scene; if Build finishes without calling it, scene stays
        // null and the null branch below runs.
        foreach (bool step in SceneDistanceField.Build(snapshot, Mesh, resolution, log, work, built => scene = built, token))
        {
            yield return step;
        }

        if (scene is null || scene.FieldCount == 0)
        {
            log.Information(LogCategory, "This level has no bakeable geometry; no field was built.");
            done(null);
            yield break;
        }
        DistanceFieldAtlas atlas = DistanceFieldAtlas.Build(scene.Fields);
        log.Information(LogCategory, atlas.ToString());
        done(new Result(scene, atlas));
        yield break;

        // Caches geometry per model, so repeated placements of one model are meshed only once per
        // bake.
        MeshGeometry Mesh(Formats.World.MefModel model)
        {
            if (!meshes.TryGetValue(model, out MeshGeometry? mesh))
            {
                mesh = MefMeshBuilder.Build(model, 1f / 4096f);
                meshes[model] = mesh;
            }
            return mesh;
        }
    }
}
