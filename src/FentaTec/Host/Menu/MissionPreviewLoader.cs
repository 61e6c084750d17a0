/*
 * Builds a mission's menu backdrop on the work scheduler and hands it to the render side one
 * result at a time. Request records the wanted mission and starts a build only when none is
 * running. When a build finishes, Start publishes it, or drops it if the selection moved on, and
 * then chains into the newest wanted mission. TryCollect takes the published preview, and Dispose
 * stops further publication. The lock guards _ready, _wanted, _building and _disposed, while Build
 * runs outside it and creates a fresh file system, resource registry and game loop for each
 * mission it loads.
 */
using System.Diagnostics;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Threading;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Level;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Engine.Vfs;
using FentaTec.Game.World;
using FentaTec.Host.Lighting;
using FentaTec.Presentation.Cameras;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Host.Menu;

public sealed class MissionPreviewLoader(
    string gamePath,
    IMissionCatalogue<MissionDescriptor> missions,
    MagicObjectRegistry magic,
    GiBakeCache probeFields,
    MenuCameraLibrary cameras,
    MissionPreviewContext context,
    IFentaTecLogger logger,
    IWorkScheduler work) : IDisposable
{
    const string LogCategory = "Preview";
    /// <summary>
    /// How many points the scene extraction is asked for when the camera library holds none for the
    /// mission.
    /// </summary>
    const int ShowcasePointCount = 5;

    readonly Lock _gate = new();
    MissionPreview? _ready;
    /// <summary>
    /// The mission the menu last asked for, or -1 before any request and after Dispose.
    /// </summary>
    int _wanted = -1;
    /// <summary>
    /// The mission whose build is running, or -1 when none is; only one build runs at a time,
    /// because Request starts one only while this is -1 and Start claims it directly when chaining.
    /// </summary>
    int _building = -1;
    bool _disposed;

    public bool HasResult
    {
        get { using (_gate.EnterScope()) return _ready is not null; }
    }

    public void Request(int missionId)
    {
        using (_gate.EnterScope())
        {
            // A repeat request for the mission already wanted does nothing, so hovering the same
            // entry again does not queue another build.
            if (_disposed || _wanted == missionId) return;
            _wanted = missionId;
            // A finished preview for another mission is discarded and its background
            // distance-field bake cancelled, so TryCollect never returns a backdrop for a mission
            // no longer selected.
            if (_ready is { } stale && stale.MissionId != missionId)
            {
                stale.PendingDistanceField?.Cancel();
                _ready = null;
            }
            // With a build in flight, only _wanted changes; that build's completion in Start reads
            // the new id and chains to it.
            if (_building >= 0) return;
            _building = missionId;
        }
        Start(missionId);
    }

    /// Tooling's catalogue path: always derives the camera points from the scene, never the library, so
    /// its authoring tools edit that path regardless of what the library already holds for the mission.
    public MissionPreview? BuildForTooling(int missionId) => Build(missionId, forceDerivedPoints: true);

    /// <summary>
    /// Hands the finished preview to the caller, who owns it from then on; clearing _ready makes a
    /// second call return false until another build publishes.
    /// </summary>
    public bool TryCollect(out MissionPreview? preview)
    {
        using (_gate.EnterScope())
        {
            preview = _ready;
            if (preview is null) return false;
            _ready = null;
            return true;
        }
    }

    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            // Builds still running read this flag when they finish and publish nothing once it is
            // set.
            _disposed = true;
            _ready?.PendingDistanceField?.Cancel();
            _ready = null;
            _wanted = -1;
        }
    }

    void Start(int missionId) => work.Run(() =>
    {
        MissionPreview? built = null;
        // Only engine-fatal, IO and data-format failures are logged and turned into no preview;
        // any other exception is not caught here.
        try { built = Build(missionId); }
        catch (Exception exception) when (exception is EngineFatalException or IOException or InvalidDataException)
        {
            logger.Warning(LogCategory, $"Mission {missionId} could not be previewed: {exception.Message}");
        }
        int chain;
        using (_gate.EnterScope())
        {
            // The slot is freed first so a chained start can claim it again under the same lock.
            _building = -1;
            if (_disposed) return;
            // The preview is published only if the selection is still this mission; otherwise its
            // pending bake is cancelled and it is dropped.
            if (built is not null && _wanted == missionId) _ready = built;
            else if (built is not null)
            {
                built.PendingDistanceField?.Cancel();
                logger.Debug(LogCategory, $"Mission {missionId}'s backdrop finished after the selection moved on; dropped.");
            }
            // Example: a build for 3 finishes while _wanted is 7, so chain is 7, _building becomes
            // 7 and Start(7) runs after the lock is released; if _wanted is still 3, even after a
            // failed build, nothing chains.
            chain = _wanted != missionId && _wanted >= 0 ? _wanted : -1;
            if (chain >= 0) _building = chain;
        }
        if (chain >= 0) Start(chain);
    });

    MissionPreview Build(int missionId, bool forceDerivedPoints = false)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        // Each build gets its own file system, resources and game loop, and these travel with the
        // preview rather than being shared with the running game.
        VirtualFileSystem files = new(logger);
        files.RegisterDevice(new LocalFileDevice(gamePath));
        ResourceRegistry resources = new(files, logger) { Overrides = context.Overrides };
        GameLoop gameLoop = new(context.TimeSource, context.Host, null, context.Scheduler, logger, context.StructuralTaskTypes);
        foreach (KeyValuePair<string, byte[]> archive in context.SessionArchives)
            resources.Register(archive.Key, archive.Value);
        TitleSession.Start(context.TitleModules, gameLoop, files, resources, logger, inherited: context.TitleServices);
        missions.Register(gameLoop.Natives);
        context.MissionState.Register(gameLoop.Natives);

        LoadedMission mission = LoadLevel(gameLoop, missions, files, resources, context.Formats, missionId, logger, out LevelTask levelTask, out ConditionalContainerGate gate);
        // Every conditional container area is opened for the backdrop; the release action is
        // stored in the preview instead of being called here.
        System.Action releaseEveryContainerArea = gate.OpenEveryArea(levelTask);
        // Off the render thread's critical path: the worker derives the fallback tile while the stream stands
        // up, so the first drawn backdrop already wears detail. Off when the setting is off - the menu owns
        // only the upload - and off for a mission with no terrain, whose empty result is the same "no detail".
        Task<Bgra32[][]> materialDetail = ShouldDeriveGroundDetail(MaterialCVars.MaterialDetail.Value) ? DeriveGroundDetailAsync(mission.Terrain) : Task.FromResult(Array.Empty<Bgra32[]>());

        // The vehicle registry is optional; when the title services hold none, the world builder
        // receives null.
        context.TitleServices.TryGet(out VehiclePhysicsRegistry? vehicleRegistry);
        ITitleWorldBuilder worldBuilder = context.WorldBuilder;
        WorldBuildRequest request = new(mission, levelTask, resources, magic, logger, vehicleRegistry, null);
        WorldBuildResult built = worldBuilder.Build(ref request);
        WorldScene? scene = built.Scene;
        // A world without solids still gets an empty collision index, so the preview never carries
        // a null one.
        ObjectCollisionIndex solids = built.Solids ?? ObjectCollisionIndex.Build([], null, null);
        TerrainData terrain = mission.Terrain;
        TerrainSurface? ground = terrain is not null && terrain.IsUsable ? TerrainSurface.Build(terrain, levelTask, logger) : null;
        // The catalogue's authored points when it has any - a handful the mission is actually framed for,
        // rather than every distinctive first-person feature the scene holds. Tooling's catalogue path still
        // derives fresh, since its whole job is editing those derived points.
        IReadOnlyList<ShowcasePoint> showcase = !forceDerivedPoints && cameras.PointsFor(missionId, context.TitleId) is { Count: > 0 } library
            ? library
            : MissionShowcasePoints.Extract(scene, levelTask, ShowcasePointCount, cameras.For(missionId, context.TitleId), logger);
        DirectionalLightSettings read = default;
        DirectionalLightSettings? settings = DirectionalLightSettings.TryRead(levelTask, out read) ? read : null;
        // The sun direction stays the default vector when no light settings were read or the light
        // is below the horizon, and that value is passed to the irradiance volume lookup.
        Vector3f sun = settings is { IsBelowHorizon: false } lit
            ? lit.Direction
            : default;
        IrradianceVolume? volume = GlobalIlluminationCVars.GlobalIllumination.Value
            ? probeFields.TryLoad(missionId, GlobalIlluminationCVars.GlobalIlluminationSpacing.Value, sun) : null;
        // Proposed from the preview's own scene rather than the game's.
        EmissiveLightProposer.Proposal proposal = LocalLightCVars.GlobalIlluminationLamps.Value != 0
            ? EmissiveLightProposer.Propose(scene, resources, context.Lamps, missionId, context.TitleId, logger, context.Formats)
            : EmissiveLightProposer.Proposal.None;
        int fieldResolution = RayTracingCVars.DistanceFieldResolution.Value;
        SceneDistanceField? distanceField = null;
        DistanceFieldBake? pendingDistanceField = null;
        // Distance fields need the setting on, compute support and the full backdrop; a cached
        // field is used as is, otherwise a bake starts on the scheduler and is returned pending,
        // for whoever discards the preview to cancel.
        if (RayTracingCVars.DistanceFields.Value && context.ComputeSupported && !FrameCVars.MenuBackdropLite.Value)
        {
            distanceField = context.DistanceFields.TryLoad(missionId, fieldResolution);
            if (distanceField is null)
            {
                pendingDistanceField = DistanceFieldBake.Start(scene.Placements, work, fieldResolution, logger);
                logger.Information(LogCategory, $"Mission {missionId} has no cached distance field; baking one at {fieldResolution} voxels behind the menu.");
            }
        }
        // Joins the ground-detail task started before the world build, which has run alongside all
        // the work since.
        Bgra32[][] detailTiles = materialDetail.GetAwaiter().GetResult();
        // Decoded behind the menu for every texture the scene draws, so flying over a city does not stall on
        // decode.
        TextureDecodeCache decodeCache = TextureDecodeCache.StartFor(resources, 0.5f, work, context.DetailMaps, TextureDecodeCache.TexturesUsedBy(scene), context.BlockCompressionSupported);
        // Blocks until the texture decode finishes; a failure other than cancellation is only
        // logged, and the backdrop is returned with the cache as it stands.
        try { decodeCache.Completion.GetAwaiter().GetResult(); }
        catch (Exception exception) when (exception is not OperationCanceledException) { logger.Warning(LogCategory, $"The backdrop's textures did not all decode ahead: {exception.Message}"); }
        logger.Information(LogCategory, $"Built the backdrop for mission {missionId} in {stopwatch.ElapsedMilliseconds} ms off the render thread.");
        return new(missionId, mission, gameLoop, levelTask, scene, solids, ground, detailTiles, showcase, settings, volume, resources, files, proposal, distanceField, pendingDistanceField, fieldResolution, decodeCache, built.Ground, built.Spins, built.Visibility, releaseEveryContainerArea, built.Models);
    }

    /// <summary>
    /// A mission's level on a loop with no screen, as the backdrop and the dedicated server load it:
    /// its Level task under the loop's root, filled by the mission loader, and its conditional
    /// containers gated.
    /// </summary>
    internal static LoadedMission LoadLevel(GameLoop loop, IMissionCatalogue<MissionDescriptor> missions, VirtualFileSystem files,
        ResourceRegistry resources, FentaTec.Formats.AssetFormatProfile formats, int missionId, IFentaTecLogger logger,
        out LevelTask level, out ConditionalContainerGate gate)
    {
        // The Level task is created under the loop's root before any loader, since the level
        // loader fills that task.
        level = (LevelTask)loop.Tasks.New(loop.Tasks.Root, loop.Types.Get("Level"));
        LevelLoader levelLoader = new(level, loop.TaskCommands, loop.Natives, resources, logger);
        TerrainLoader terrainLoader = new(resources, loop.Natives, logger);
        LoadedMission mission = new MissionLoader(missions, files, resources, levelLoader, logger, terrainLoader, formats: formats).Load(missionId);
        gate = new(loop.Variables, logger);
        // The gate is prepared only after the mission has loaded into the level.
        gate.Prepare(level);
        return mission;
    }

    /// <summary>
    /// Any positive detail setting derives the tiles; 0 or a negative value skips them.
    /// </summary>
    internal static bool ShouldDeriveGroundDetail(float materialDetail) => materialDetail > 0.0f;

    Task<Bgra32[][]> DeriveGroundDetailAsync(TerrainData? terrain)
    {
        // No usable terrain, or an atlas without tiles, yields an empty array at once without
        // scheduling any work.
        if (terrain is not { IsUsable: true, Tiles: { Tiles.Count: > 0 } atlas }) return Task.FromResult(Array.Empty<Bgra32[]>());
        return work.Run(() =>
        {
            Bgra32[][] derived = new Bgra32[atlas.Tiles.Count][];
            // Each tile is derived from its top mip level into its own slot, so the parallel
            // writes need no lock; the worker count leaves one core free, so 8 cores give 7
            // workers and a single core still gives 1.
            work.ForRange(0, derived.Length, Math.Max(1, Environment.ProcessorCount - 1), i =>
            {
                FentaTec.Formats.Textures.TextureImage texture = atlas.Tiles[i];
                derived[i] = FentaTec.Rendering.MaterialDetailPack.Derive(texture.GetLevel(0), texture.Width, texture.Height);
            });
            return derived;
        });
    }
}
