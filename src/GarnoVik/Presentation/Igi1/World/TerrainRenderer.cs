/*
 * Draws the terrain's visible chunks in display units converted from level units. Each frame an
 * octree traversal fills a chunk list, and each chunk's geometry is looked up or built into a
 * cache keyed by position and LOD. The geometry is then drawn one of two ways: either directly,
 * one mesh per chunk, or merged into shared batch pages ordered as base pages, then occlusion-only
 * queries, then overlay pages. A second, panoramic traversal feeds the shadow caster, which is
 * submitted at once or kept for cascade drawing through DrawShadowCaster. The batcher trims stale
 * entries at the end of every Draw, using the frame counter that TryGetEntry stamps on each entry
 * it touches.
 */
using System;
using System.Collections.Generic;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Formats.Textures;
using GarnoVik.Formats.World;
using GarnoVik.Game.Igi1.World;
using GarnoVik.Rendering;
using GarnoVik.Game.World;
using GarnoVik.Presentation.Rendering;

namespace GarnoVik.Presentation.Igi1.World;

/// <summary>
/// Draws the terrain's visible chunks, one pass per tile layer, merged into shared batch pages with
/// occlusion queries, and submits the terrain as a shadow caster.
/// </summary>
public sealed class TerrainRenderer : ITerrainPresenter, IDisposable
{
    private const string LogCategory = "Terrain";

    /// <summary>
    /// When the previous frame left at least 64 chunks occluded, visible pages re-run their
    /// occlusion query every 4 frames instead of every 16, since culling is paying off then.
    /// </summary>
    private const int SparseVisibleQueryInterval = 16;
    private const int ProductiveVisibleQueryInterval = 4;
    private const int ProductiveOccludedChunkThreshold = 64;
    /// <summary>
    /// CacheCapacity is also the floor of CacheLimit, so the limit is never set below 4096.
    /// </summary>
    public const int CacheCapacity = 4096;
    public const int RetentionFrames = 300;

    private readonly IGraphicsDevice _device;
    private readonly TerrainSurface _surface;
    private readonly TerrainData _terrain;
    private readonly IGarnoVikLogger _logger;
    private readonly TerrainShadowCaster _caster;
    /// <summary>
    /// Refreshed on every ITerrainPresenter.Draw call, and read later by DrawShadowCaster to decide
    /// whether cascades get terrain.
    /// </summary>
    private bool _castsIntoCascades;
    private readonly TerrainBatcher _batcher;
    private readonly TerrainTileTextures _tiles;
    /// <summary>
    /// Refilled by the main traversal every frame; shadow casting uses _casterChunks so that it
    /// does not overwrite this list while it is still in use.
    /// </summary>
    private readonly List<TerrainChunk> _chunks = new();
    private readonly List<TerrainChunk> _casterChunks = new();
    private readonly Dictionary<TerrainChunkKey, TerrainChunkEntry> _cache = new();
    private readonly TerrainGeometryPool _geometryPool = new();
    private readonly List<TerrainBatchPage> _drawPages = new();
    private readonly List<TerrainBatchPage> _queryPages = new();
    /// <summary>
    /// Keyed by lightmap page index; an invalid handle is kept too, so a missing or failed page is
    /// not rebuilt every frame.
    /// </summary>
    private readonly Dictionary<int, TextureHandle> _lightPages = new();
    private int _cacheLimit = CacheCapacity;
    /// <summary>
    /// Incremented once per Draw; it stamps cache entries for trimming and staggers visible-page
    /// query revalidation.
    /// </summary>
    private long _frame;
    private int _buildsThisFrame;
    private int _previousOccludedChunks;
    private readonly OcclusionSettle _occlusionSettle = new(true);
    private bool _disposed;

    /// <param name="detailMaps">
    /// The terrain's detail textures, or <see langword="null"/> where the component is absent, in
    /// which case its procedural stand-ins serve.
    /// </param>
    public TerrainRenderer(IGraphicsDevice device, TerrainSurface surface, IGarnoVikLogger? logger = null,
        MaterialDetailPack? detailMaps = null, IReadOnlyList<Bgra32[]>? derivedDetail = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(surface);
        // An unusable terrain is rejected here, and the message joins every listed defect with
        // semicolons.
        if (!surface.Terrain.IsUsable)
        {
            throw new ArgumentException(
                $"The terrain is not drawable: {string.Join("; ", surface.Terrain.Defects)}", nameof(surface));
        }
        _device = device;
        _surface = surface;
        _terrain = surface.Terrain;
        _logger = logger ?? NullLogger.Instance;
        DetailMaps = detailMaps;
        _batcher = new TerrainBatcher(device, _cache, _geometryPool);
        _tiles = new TerrainTileTextures(device, _logger, detailMaps, surface.Terrain.Tiles, derivedDetail);
        // The tile textures are uploaded by now; the tile index still has to reach the renderer, but
        // the decoded pixels are no longer needed.
        surface.Terrain.Tiles?.ReleasePixels();
        _caster = new TerrainShadowCaster(device);
    }

    public int LastChunkCount { get; private set; }

    public int LastTriangleCount { get; private set; }
    public int LastPassCount { get; private set; }
    public int LastBatchCount { get; private set; }
    public int LastOcclusionQueryCount { get; private set; }
    public int LastOccludedChunkCount { get; private set; }

    public int TileCount => _tiles.Count;

    /// <summary>
    /// The terrain's detail textures, or <see langword="null"/> where the component is absent, in
    /// which case the renderer's procedural stand-ins serve.
    /// </summary>
    public MaterialDetailPack? DetailMaps { get; }

    /// <summary>Cache entries the traversal visited, on this frame.</summary>
    public int LastVisitedCount { get; private set; }

    /// <summary>
    /// Chunks the traversal passed over because its list was full, on this frame. Displayed rather than
    /// quietly reused, so a small visible list is seen as a hole in the ground.
    /// </summary>
    public int LastDroppedChunkCount { get; private set; }

    /// <summary>Chunks currently resident in the geometry cache.</summary>
    public int CachedCount => _cache.Count;

    /// <summary>Chunks whose geometry was generated on this frame.</summary>
    public int LastBuildCount => _buildsThisFrame;

    public int CacheLimit
    {
        get => _cacheLimit;
        // A smaller request is raised to the floor; for example, setting 1000 yields 4096.
        set => _cacheLimit = Math.Max(CacheCapacity, value);
    }

    public int PageMeshesCreated => _batcher.PageMeshesCreated;
    public int PageMeshesDestroyed => _batcher.PageMeshesDestroyed;
    public int TrimCount => _batcher.TrimCount;
    public int EvictedChunkCount => _batcher.EvictedChunkCount;
    public int CompactedPageCount => _batcher.CompactedPageCount;
    public int SparePageCount => _batcher.SparePageCount;

    public (int Pages, long Vertices, long VertexCapacity) PageOccupancy => _batcher.PageOccupancy;

    public string Summary => FormattableString.Invariant($"{LastChunkCount} chunk(s) drawn");

    /// <summary>Describes what was last drawn.</summary>
    public void Describe(ICollection<string> into)
    {
        ArgumentNullException.ThrowIfNull(into);
        into.Add(FormattableString.Invariant($"tiles {TileCount}   chunks drawn {LastChunkCount}"));
        into.Add(FormattableString.Invariant($"triangles {LastTriangleCount}   passes {LastPassCount}   batches {LastBatchCount}"));
        into.Add(FormattableString.Invariant($"occlusion queries {LastOcclusionQueryCount}   occluded {LastOccludedChunkCount}"));
        into.Add(FormattableString.Invariant($"cached {CachedCount}   built this frame {LastBuildCount}"));
        into.Add(FormattableString.Invariant($"page meshes created {PageMeshesCreated}   destroyed {PageMeshesDestroyed}   spare {SparePageCount}"));
        var (pages, vertices, capacity) = PageOccupancy;
        // Integer arithmetic truncates the megabyte figure: a capacity of 1,048,576 gives
        // 1,048,576 × 48 / 1,048,576 = 48, and 30,000 gives 1 after truncation.
        into.Add(FormattableString.Invariant($"pages {pages}   vertices {vertices} of {capacity} ({capacity * 48L / (1024 * 1024)} MB)"));
        into.Add(FormattableString.Invariant($"trims {TrimCount}   evicted {EvictedChunkCount}   compacted pages {CompactedPageCount}"));
    }

    void ITerrainPresenter.Draw(in TerrainFrame frame)
    {
        // The console variable is read on every frame and passes through the CacheLimit setter, so
        // its value is clamped to at least CacheCapacity.
        CacheLimit = GeometryCVars.TerrainCache.Value;
        _castsIntoCascades = frame.CastsIntoCascades;
        Draw(frame.Camera, frame.Projection, frame.VerticalFieldOfView, frame.AspectRatio,
            frame.ViewDistance, frame.Batching, frame.OcclusionCulling);
    }

    /// <summary>
    /// Draws the visible chunks.
    /// </summary>
    /// <param name="viewDistance">
    /// Display units from the camera to the resolution cut-off; <c>0</c> or less selects the default.
    /// </param>
    public void Draw(in Camera3D camera, in Matrix4f projection, float verticalFieldOfView, float aspectRatio,
        int viewDistance = 0, bool batching = true, bool occlusionCulling = true)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The terrain octree is laid out in level units, 4096 per metre, so the camera is moved into
        // those units before the traversal.
        var terrainCamera = new Camera3D(WorldScene.ToUnits(camera.Position), camera.Orientation);
        // A non-positive viewDistance is passed as null, which leaves TerrainView to choose its
        // own distance.
        var view = TerrainView.FromPerspective(terrainCamera, verticalFieldOfView, aspectRatio, viewDistance <= 0 ? null : viewDistance);
        var result = TerrainTraversal.Collect(_terrain.Octree, in view, _chunks, _surface.Discards, CacheLimit);

        _frame++;
        _buildsThisFrame = 0;
        _device.SetProjection(in projection);
        _device.SetCullMode(CullMode.CounterClockwise);
        // Terrain passes run with alpha reference 0; it is raised to 128 after the terrain, before
        // the shadow caster is submitted.
        _device.SetAlphaReference(0);

        // fadeOffset is truncated to a whole number before it becomes a float. With a ViewDistance
        // of 1000, (1000 + 64) × 0.375 = 399 and fadeSlope = (8/3) / 936 ≈ 0.00285.
        float fadeOffset = (long)((view.ViewDistance + 64) * 0.375);
        float fadeSlope = 8f / 3f / (view.ViewDistance - 64);

        if (!batching)
        {
            // The direct path does its own counting and trims like the batched path, but it
            // returns before the occlusion bookkeeping below.
            DrawDirect(camera, in result, fadeOffset, fadeSlope);
            _device.SetAlphaReference(128);
            if (_device.AcceptsShadowCasters || _castsIntoCascades)
            {
                SubmitShadowCaster(camera, view, fadeOffset, fadeSlope);
            }
            else
            {
                LastCasterTriangleCount = 0;
            }
            _batcher.Trim(_frame, CacheLimit);
            return;
        }

        _drawPages.Clear();
        _queryPages.Clear();
        _batcher.BeginFrame();
        // Occlusion results from earlier frames are trusted only when culling is on and the settle
        // tracker accepts the current camera; otherwise every chunk counts as visible.
        bool verdictsIgnored = !occlusionCulling || !_occlusionSettle.VerdictsUsable(in camera);
        int visibleQueryInterval = _previousOccludedChunks >= ProductiveOccludedChunkThreshold
            ? ProductiveVisibleQueryInterval
            : SparseVisibleQueryInterval;
        int triangles = 0;
        int passes = 0;
        int occludedChunks = 0;
        foreach (var chunk in _chunks)
        {
            if (!TryGetEntry(in chunk, out var entry))
            {
                continue;
            }

            // Chunk positions are in level units, so each is divided by 4096 to get a distance in
            // the same space as camera.Position.
            double distance = (new Vector3d(chunk.Position.X / 4096d, chunk.Position.Y / 4096d, chunk.Position.Z / 4096d)
                - camera.Position).Length;
            // A camera inside or within 0.5 of the page bounds would give a misleading query, so
            // such a page is treated as visible and never queried.
            bool containsCamera = entry.OcclusionPage.ContainsCamera(camera.Position, 0.5);
            bool knownVisible = verdictsIgnored || containsCamera
                || _device.OcclusionVisible(entry.OcclusionPage.OcclusionQuery);
            // Occluded pages may always re-query. Visible ones re-query only when frame plus query
            // id is a multiple of the interval, which spreads them across frames: with interval
            // 16, query id 12 re-queries on frames 4, 20, 36 and so on.
            bool canRevalidate = !knownVisible
                || (_frame + entry.OcclusionPage.OcclusionQuery.Id) % visibleQueryInterval == 0;
            // The page joins the query list only when its RequestQuery accepts this chunk's
            // distance as well.
            bool sharedQueryNeeded = occlusionCulling && !containsCamera && canRevalidate
                && entry.OcclusionPage.RequestQuery(distance);
            if (sharedQueryNeeded)
            {
                _queryPages.Add(entry.OcclusionPage);
            }
            // An occluded chunk is counted but none of its layers are queued, so its ranges stay
            // out of the draw pages this frame.
            if (!knownVisible)
            {
                occludedChunks++;
                continue;
            }
            foreach (var layer in entry.Layers)
            {
                // Only a true result from Queue adds the page to _drawPages; triangles and passes
                // are counted for every layer regardless.
                bool queued = layer.Page.Queue(layer.Range, distance);
                if (queued)
                {
                    _drawPages.Add(layer.Page);
                }
                triangles += layer.TriangleCount;
                passes++;
            }
        }
        _drawPages.Sort(TerrainBatchPage.DrawOrder);
        _queryPages.Sort(TerrainBatchPage.DrawOrder);

        int chunkPasses = 0;
        int batches = 0;
        int queries = 0;
        // Base pages come first because they write depth: their queries test against base depth
        // already drawn, and the overlay pages below depend on it.
        foreach (var page in _drawPages)
        {
            if (!page.Key.IsBase)
            {
                continue;
            }
            var drawView = camera.CreateModelView(page.OriginMetres);
            // The page's own query is issued before its geometry, so it tests against depth from
            // earlier pages rather than against itself.
            if (page.QueryRequested)
            {
                _device.SetDepthState(DepthState.Opaque);
                _device.IssueOcclusionQuery(page.OcclusionQuery, in drawView, page.Bounds);
                queries++;
            }
            if (DrawBatchPage(page, in drawView, fadeOffset, fadeSlope))
            {
                chunkPasses++;
            }
        }

        // Queries for pages with nothing visible go after all base geometry, so the whole
        // laid-down depth can hide them; pages that drew ranges skip this step.
        foreach (var page in _queryPages)
        {
            if (page.HasVisibleRanges)
            {
                continue;
            }
            _device.SetDepthState(DepthState.Opaque);
            var queryView = camera.CreateModelView(page.OriginMetres);
            _device.IssueOcclusionQuery(page.OcclusionQuery, in queryView, page.Bounds);
            queries++;
        }

        // Overlay pages use equal depth without writes and multiply blending, so they land only on
        // pixels the base layer wrote this frame.
        foreach (var page in _drawPages)
        {
            if (page.Key.IsBase)
            {
                continue;
            }
            var drawView = page;
            var overlayView = camera.CreateModelView(page.OriginMetres);
            if (DrawBatchPage(drawView, in overlayView, fadeOffset, fadeSlope))
            {
                chunkPasses++;
            }
        }
        _device.ClearDetailFade();

        _device.SetAlphaReference(128);
        if (_device.AcceptsShadowCasters || _castsIntoCascades)
        {
            SubmitShadowCaster(camera, view, fadeOffset, fadeSlope);
        }
        else
        {
            LastCasterTriangleCount = 0;
        }

        // Emitted counts every chunk the traversal produced, including chunks TryGetEntry skipped,
        // minus those counted as occluded.
        LastChunkCount = result.Emitted - occludedChunks;
        LastPassCount = passes;
        LastBatchCount = chunkPasses;
        LastOcclusionQueryCount = queries;
        LastOccludedChunkCount = occludedChunks;
        LastTriangleCount = triangles;
        LastVisitedCount = result.Visited;
        LastDroppedChunkCount = result.Dropped;
        // The settle tracker sees the camera only after this frame's verdicts were used, and the
        // occluded count chooses next frame's revalidation interval.
        _occlusionSettle.Observed(in camera);
        _previousOccludedChunks = occludedChunks;

        if (result.Dropped > 0)
        {
            _logger.Warning(LogCategory,
                $"{result.Dropped} chunk(s) did not fit the visible list of {CacheLimit}; " +
                "the ground has holes in it. Raise r_terrain_cache to match r_terrain_detail.");
        }
        _batcher.Trim(_frame, CacheLimit);
    }

    /// <summary>
    /// The A/B control for the material and lightmap batcher: one draw per chunk per tile and light
    /// page, with no tile queue and no merging.
    /// </summary>
    private void DrawDirect(in Camera3D camera, in TerrainTraversalResult result,
        float fadeOffset, float fadeSlope)
    {
        int chunks = 0, triangles = 0, passes = 0;
        // Each chunk gets a single mesh built lazily by EnsureDirectMesh, and every tile and light
        // pass draws an index range of it.
        foreach (var chunk in _chunks)
        {
            if (!TryGetEntry(in chunk, out var entry) || !EnsureDirectMesh(entry))
            {
                continue;
            }

            var modelView = camera.CreateModelView(
                new Vector3d(chunk.Position.X / 4096d, chunk.Position.Y / 4096d, chunk.Position.Z / 4096d));
            foreach (var layer in entry.Geometry.Layers)
            {
                // The fade scale depends on LOD: with LodExponent 15 it is 1536 / 2^10 = 1.5, and
                // each step up in exponent doubles it.
                _device.SetDetailFade((float)(1536d / (1 << (25 - chunk.LodExponent))), fadeOffset, fadeSlope, layer.IsDetail);
                // Only the base layer writes depth; detail layers then draw with equal depth and
                // multiply blending over it.
                _device.SetDepthState(layer.IsBase ? DepthState.Opaque : DepthState.EqualNoWrite);
                _device.DrawMesh(entry.DirectMesh, layer.IndexOffset, layer.IndexCount,
                    modelView, _tiles[layer.TileIndex], TextureHandle.None,
                    layer.IsBase ? BlendMode.Opaque : BlendMode.Multiply);
                triangles += layer.TriangleCount;
                passes++;
            }
            // A light pass is drawn only when the chunk has light geometry and its page produced a
            // valid texture.
            if (entry.Geometry.Light is { } light)
            {
                var lightPage = LightPage(light.Page);
                if (lightPage.IsValid)
                {
                    _device.SetDetailFadeUnweighted((float)(1536d / (1 << (25 - chunk.LodExponent))), fadeOffset, fadeSlope);
                    _device.SetDepthState(DepthState.EqualNoWrite);
                    // The light pass draws against the unresolved fog target and is switched back
                    // to the scene target right after.
                    _device.SetFogTarget(FogTarget.Unresolved);
                    _device.DrawMesh(entry.DirectMesh, light.IndexOffset, light.IndexCount,
                        modelView, lightPage, TextureHandle.None, BlendMode.LightAdd);
                    _device.SetFogTarget(FogTarget.Scene);
                    triangles += light.TriangleCount;
                    passes++;
                }
            }
            chunks++;
        }
        // The detail fade state is cleared only if some pass set it.
        if (passes > 0)
        {
            _device.ClearDetailFade();
        }
        LastChunkCount = chunks;
        LastPassCount = passes;
        LastBatchCount = 0;
        LastOcclusionQueryCount = 0;
        LastOccludedChunkCount = 0;
        LastTriangleCount = triangles;
        LastVisitedCount = result.Visited;
    }

    /// <summary>
    /// One lightmap page mapped through the light ramp, uploaded whole and cached for the session,
    /// including a page that could not be uploaded.
    /// </summary>
    private TextureHandle LightPage(int index)
    {
        // A cached handle is returned even when invalid, so a page that failed once is not tried
        // again for the session.
        if (_lightPages.TryGetValue(index, out var cached))
        {
            return cached;
        }
        TextureHandle handle = default;
        var pages = _terrain.Lightmaps;
        // A missing lightmap set, an out-of-range index or an empty page skip the upload and cache
        // the default handle.
        if (pages is not null && index >= 0 && index < pages.Pages.Count && !pages.Pages[index].IsEmpty)
        {
            var page = pages.Pages[index];
            var ramp = _surface.Lights.Ramp;
            var texels = page.Texels.Span;
            var pixels = new Bgra32[page.Size * page.Size];
            for (int i = 0; i < pixels.Length; i++)
            {
                // Each texel is an index into the light ramp, giving a Size × Size BGRA image.
                pixels[i] = ramp[texels[i]];
            }
            try
            {
                handle = _device.CreateTexture(
                    new TextureDescription(page.Size, page.Size, 1, TextureFilter.Linear, TextureAddressMode.Clamp), pixels);
            }
            catch (Exception ex) when (ex is ArgumentException or GraphicsDeviceException)
            {
                _logger.Warning(LogCategory, $"Terrain lightmap page {index} did not upload: {ex.Message}");
            }
        }
        _lightPages[index] = handle;
        return handle;
    }

    /// <summary>Once per chunk, because every pass over it shares that one mesh.</summary>
    private bool EnsureDirectMesh(TerrainChunkEntry entry)
    {
        // A mesh created once is reused on later frames until Dispose destroys it.
        if (entry.DirectMesh.IsValid)
        {
            return true;
        }
        try
        {
            entry.DirectMesh = _device.CreateMesh(entry.Geometry.Vertices, entry.Geometry.Indices);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or GraphicsDeviceException)
        {
            _logger.Warning(LogCategory, $"Terrain chunk did not upload: {ex.Message}");
            return false;
        }
    }

    private bool DrawBatchPage(TerrainBatchPage page, in Matrix4f modelView,
        float fadeOffset, float fadeSlope)
    {
        try
        {
            // A page that fails to upload is logged and reported as not drawn, so it adds nothing
            // to the batch count.
            page.EnsureUploaded(_device);
        }
        catch (Exception ex) when (ex is ArgumentException or GraphicsDeviceException)
        {
            _logger.Warning(LogCategory, $"Terrain batch {page.Key} did not upload: {ex.Message}");
            return false;
        }
        // Uses the same LOD-based fade scale as the direct path, taken from the page key instead
        // of the chunk.
        _device.SetDetailFade((float)(1536d / (1 << (25 - page.Key.LodExponent))), fadeOffset, fadeSlope,
            page.Key.IsDetail);
        _device.SetDepthState(page.Key.IsBase ? DepthState.Opaque : DepthState.EqualNoWrite);
        _device.DrawMeshRanges(page.Mesh, page.VisibleRanges, modelView, _tiles[page.Key.TileIndex], TextureHandle.None,
            page.Key.IsBase ? BlendMode.Opaque : BlendMode.Multiply);
        return true;
    }

    public void Dispose()
    {
        // Repeat calls return at once, so resources are released only once.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // GPU objects are destroyed before the collections that reference them are cleared.
        _caster.Dispose();
        _batcher.DestroyPages();
        foreach (var entry in _cache.Values)
        {
            if (entry.DirectMesh.IsValid)
                _device.DestroyMesh(entry.DirectMesh);
        }
        _tiles.Destroy();
        foreach (var page in _lightPages.Values)
        {
            if (page.IsValid)
                _device.DestroyTexture(page);
        }
        _lightPages.Clear();
        _cache.Clear();
        _geometryPool.Clear();
        _batcher.Clear();
        _drawPages.Clear();
        _queryPages.Clear();
        _chunks.Clear();
    }

    /// <summary>
    /// Replaces the tile textures with those of the given atlas.
    /// </summary>
    public void ReloadTiles(TexAtlasFile tiles) => _tiles.Reload(tiles);

    private bool TryGetEntry(in TerrainChunk chunk, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out TerrainChunkEntry? entry)
    {
        // Positions are truncated to whole level units, so the key is formed from the truncated
        // coordinates and the LOD exponent.
        var key = new TerrainChunkKey((long)chunk.Position.X, (long)chunk.Position.Y, (long)chunk.Position.Z, chunk.LodExponent);
        if (_cache.TryGetValue(key, out entry))
        {
            // A hit only refreshes the use stamp that the batcher's Trim weighs against the
            // current frame.
            entry.LastUsedFrame = _frame;
            return true;
        }

        // A chunk whose block cannot be fetched is skipped and tried again on any later frame that
        // reaches it.
        if (!_terrain.TryGetBlock(in chunk, out var block))
        {
            return false;
        }
        var geometry = TerrainChunkMesh.Build(in chunk, in block, _surface, 1f / 4096f, _surface.Heights.Resolve(in chunk),
            _geometryPool, _surface.Lights.Resolve(in chunk));
        // A chunk with no drawable geometry is not cached and not drawn.
        if (geometry is null)
        {
            return false;
        }

        // Builds are counted here, so chunks built by the shadow caster traversal also appear in
        // LastBuildCount.
        _buildsThisFrame++;
        entry = new TerrainChunkEntry(chunk, geometry) { LastUsedFrame = _frame };
        entry.Layers = _batcher.AddToBatches(in chunk, geometry);
        // The chunk's occlusion query is carried by the page of its first layer.
        entry.OcclusionPage = entry.Layers[0].Page;
        _cache[key] = entry;
        return true;
    }

    private void SubmitShadowCaster(in Camera3D camera, in TerrainView view, float fadeOffset, float fadeSlope)
    {
        var tree = _terrain.Octree;
        // The caster traversal is panoramic, so chunks behind the camera can still cast shadows;
        // it fills its own list so _chunks stays intact.
        var casterView = view with { Panoramic = true };
        TerrainTraversal.Collect(tree, in casterView, _casterChunks, _surface.Discards, CacheLimit);
        var position = camera.Position;
        _caster.Begin(in position, fadeOffset, fadeSlope);
        foreach (var chunk in _casterChunks)
        {
            // Entries missing from the cache are built here as in the main pass.
            if (TryGetEntry(in chunk, out var entry))
            {
                _caster.Add(in chunk, entry.Geometry);
            }
        }
        _caster.Commit();
        // The committed caster is submitted now only when the device accepts casters; otherwise it
        // is kept for DrawCascade calls.
        if (_device.AcceptsShadowCasters)
        {
            _caster.Submit(in camera);
        }
        LastCasterTriangleCount = _caster.LastTriangleCount;
    }

    public void DrawShadowCaster(in Camera3D lightCamera)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Nothing is drawn unless the last Draw frame asked for cascade casting.
        if (!_castsIntoCascades)
        {
            return;
        }
        _caster.DrawCascade(in lightCamera);
    }

    public int LastCasterTriangleCount { get; private set; }

    void ITerrainPresenter.DrawShadowCaster(in Camera3D lightCamera) => DrawShadowCaster(in lightCamera);
}
