/*
 * Draws the terrain octree's visible chunks each frame along one of three paths: pages batched
 * across chunks with occlusion queries, an arena drawn one bucket at a time, or one uploaded mesh
 * per chunk. Every path starts from the chunk list the traversal gathers into _chunks. TryGetEntry
 * turns each chunk into a cached entry, building its geometry and adding it to the batch pages on
 * a miss. The layers then draw base first, then overlays, then the lightmap multiply. The same
 * cached entries then feed a shadow caster, which replays the previous frame's chunk set when
 * nothing changed. Edits reported by the editable layer evict the entries they touch, and a
 * smoothing generation in the cache key makes a settings change rebuild only refined chunks.
 */
namespace FentaTec.Presentation.Igi1.World
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Numerics;
    using System.Runtime.InteropServices;
    using FentaTec.Core.Configuration;
    using FentaTec.Core.Diagnostics;
    using FentaTec.Core.Graphics;
    using FentaTec.Core.Numerics;
    using FentaTec.Core.Threading;
    using FentaTec.Formats.Textures;
    using FentaTec.Formats.World;
    using FentaTec.Game.Igi1.World;
    using FentaTec.Game.World;
    using FentaTec.Rendering;
    using FentaTec.Presentation.Rendering;

    /// <summary>The virtual textured ground, drawn batched, as an arena or one octree chunk at a time.</summary>
    public sealed class TerrainRenderer : ITerrainPresenter, IDisposable
    {
        private const string LogCategory = "Terrain";
        /// <summary>
        /// Visible pages re-query their occlusion only once per this many frames, staggered by
        /// query id; pages judged occluded request a query every frame.
        /// </summary>
        private const int SparseVisibleQueryInterval = 16;
        /// <summary>
        /// Query spacing used instead when the previous frame had many occluded chunks, so verdicts
        /// refresh faster while occlusion is paying off.
        /// </summary>
        private const int ProductiveVisibleQueryInterval = 4;
        /// <summary>
        /// Occluded-chunk count from the previous frame at or above which the tighter spacing
        /// applies.
        /// </summary>
        private const int ProductiveOccludedChunkThreshold = 64;
        /// <summary>
        /// Floor for CacheLimit; the setter never lets the limit drop below it.
        /// </summary>
        public const int CacheCapacity = 4096;
        public const int RetentionFrames = 300;
        /// <summary>
        /// Multiplies the shade of detail layers in ExportOverhead, so a full-weight detail vertex
        /// exports at 0.5.
        /// </summary>
        private const float OverheadFade = 0.5f;

        private readonly IGraphicsDevice _device;
        private readonly TerrainSurface _surface;
        private readonly TerrainData _terrain;
        private readonly IFentaTecLogger _logger;
        /// <summary>
        /// Caster replay snapshot: whether the last gathered caster list resolved fully, and the
        /// smoothing generation, camera and fade it was built with.
        /// </summary>
        private bool _casterReplayable;
        private int _casterSmoothing;
        private Vector3d _casterCamera;
        private float _casterOffset;
        private float _casterSlope;
        private readonly IWorkScheduler? _work;
        private readonly TerrainShadowCaster _caster;
        private bool _castsIntoCascades;
        private readonly TerrainBatcher _batcher;
        private readonly TerrainTileTextures _tiles;
        /// <summary>
        /// Incremented once per Draw; stamps LastUsedFrame on entries, staggers occlusion queries
        /// and tells the batcher's Trim what is current.
        /// </summary>
        private long _frame;
        private int _buildsThisFrame;
        /// <summary>
        /// Read on the next frame to pick the query spacing.
        /// </summary>
        private int _previousOccludedChunks;
        private bool _disposed;
        /// <summary>
        /// Null when smoothing is off (Level at or below 0); otherwise passed to chunk builds that
        /// refine.
        /// </summary>
        private TerrainSmoothing? _smooth;
        private (int Level, float Relax, float Limit) _smoothSettings;
        /// <summary>
        /// Bumped on every Smoothing change and folded into cache keys of refined chunks, so old
        /// entries stop matching.
        /// </summary>
        private int _smoothGeneration;
        private Igi1EditableTerrain? _editable;
        /// <summary>
        /// Visible chunks collected by this frame's traversal; reused every frame.
        /// </summary>
        private readonly List<TerrainChunk> _chunks = new List<TerrainChunk>();
        /// <summary>
        /// Chunks from the panoramic caster walk, which can differ from the visible list.
        /// </summary>
        private readonly List<TerrainChunk> _casterChunks = new List<TerrainChunk>();
        /// <summary>
        /// Positions drawn this frame with the smoothed surface, so the caster does not also cast
        /// their coarse form.
        /// </summary>
        private readonly HashSet<Vector3d> _drawnFine = new HashSet<Vector3d>();
        /// <summary>
        /// The caster chunk list as last gathered, compared element by element to decide whether
        /// replay is possible.
        /// </summary>
        private readonly List<TerrainChunk> _casterLast = new List<TerrainChunk>();
        /// <summary>
        /// Parallel to _casterChunks by index: each chunk's entry and whether it was cast coarse.
        /// </summary>
        private TerrainChunkEntry[] _casterEntries = Array.Empty<TerrainChunkEntry>();
        private bool[] _casterCoarse = Array.Empty<bool>();
        /// <summary>
        /// Shared with the batcher, which evicts and trims entries from it, so both sides see the
        /// same resident set.
        /// </summary>
        private readonly Dictionary<TerrainChunkKey, TerrainChunkEntry> _cache = new Dictionary<TerrainChunkKey, TerrainChunkEntry>();
        private readonly TerrainGeometryPool _geometryPool = new TerrainGeometryPool();
        private readonly List<TerrainBatchPage> _drawPages = new List<TerrainBatchPage>();
        private readonly List<TerrainBatchPage> _queryPages = new List<TerrainBatchPage>();
        /// <summary>
        /// Cached per lightmap page index, including invalid handles for pages that are missing or
        /// failed to upload.
        /// </summary>
        private readonly Dictionary<int, TextureHandle> _lightPages = new Dictionary<int, TextureHandle>();
        private int _cacheLimit = CacheCapacity;
        /// <summary>
        /// Decides per camera whether last frame's occlusion verdicts can be trusted this frame.
        /// </summary>
        private readonly OcclusionSettle _occlusionSettle = new OcclusionSettle(true);
        /// <summary>
        /// Scratch lists for the arena path, cleared at the start of each use.
        /// </summary>
        private readonly List<TerrainArenaPart> _arenaParts = new List<TerrainArenaPart>();
        private readonly HashSet<int> _arenaBucketsUsed = new HashSet<int>();
        private readonly List<int> _arenaBucketOrder = new List<int>();
        private readonly List<TerrainChunk> _arenaRefused = new List<TerrainChunk>();

        public TerrainRenderer(
            IGraphicsDevice device,
            TerrainSurface surface,
            IFentaTecLogger? logger = null,
            MaterialDetailPack? detailMaps = null,
            IReadOnlyList<Bgra32[]>? derivedDetail = null,
            IWorkScheduler? work = null)
        {
            ArgumentNullException.ThrowIfNull(device);
            ArgumentNullException.ThrowIfNull(surface);
            // Fails construction with every reported defect joined into the message.
            if (!surface.Terrain.IsUsable)
            {
                throw new ArgumentException("The terrain is not drawable: " + string.Join("; ", surface.Terrain.Defects), nameof(surface));
            }

            _device = device;
            _surface = surface;
            _terrain = surface.Terrain;
            _logger = logger ?? NullLogger.Instance;
            DetailMaps = detailMaps;
            // The batcher is handed this class's cache and geometry pool, so evictions and trims
            // it makes act on the entries TryGetEntry reads.
            _batcher = new TerrainBatcher(device, _cache, _geometryPool);
            _tiles = new TerrainTileTextures(
                device, _logger, detailMaps, surface.Terrain.Tiles, derivedDetail);
            // The atlas pixels are released only after the tile textures have been constructed
            // from them.
            surface.Terrain.Tiles?.ReleasePixels();
            _caster = new TerrainShadowCaster(device, work);
            _work = work;
        }

        /// <summary>What the last draw put on screen. Zero before the first one and on an empty view.</summary>
        public int LastChunkCount { get; private set; }
        public int LastTriangleCount { get; private set; }
        public int LastPassCount { get; private set; }
        public int LastBatchCount { get; private set; }
        public int LastOcclusionQueryCount { get; private set; }
        public int LastOccludedChunkCount { get; private set; }
        public int TileCount => _tiles.Count;
        /// <summary>The detail maps per tile, or <see langword="null"/> when there are none.</summary>
        public MaterialDetailPack? DetailMaps { get; }

        /// <summary>How many octree nodes the last walk opened.</summary>
        public int LastVisitedCount { get; private set; }
        public int LastDroppedChunkCount { get; private set; }

        /// <summary>How many baked chunk meshes are resident.</summary>
        public int CachedCount => _cache.Count;

        /// <summary>How many chunks had to be decompressed and converted last frame. A steady camera reaches 0.</summary>
        public int LastBuildCount => _buildsThisFrame;

        /// <summary>What the resident cache may grow to. Never below <see cref="CacheCapacity"/>.</summary>
        public int CacheLimit
        {
            get => _cacheLimit;
            // Example: setting 1000 leaves the limit at 4096; setting 8192 keeps 8192.
            set => _cacheLimit = Math.Max(CacheCapacity, value);
        }

        /// <summary>
        /// How heights are smoothed. Changing it rebuilds only the chunks cached with the old settings.
        /// </summary>
        public (int Level, float Relax, float Limit) Smoothing
        {
            get => _smoothSettings;
            set
            {
                // Draw assigns this every frame from console variables, so an unchanged value must
                // not bump the generation or every refined chunk would rebuild each frame.
                if (value == _smoothSettings)
                {
                    return;
                }

                _smoothSettings = value;
                _smoothGeneration++;
                // Level selects a factor of 2, 4 or 8 (Level 5 clamps to 3, giving 8); the limit
                // is scaled by 4096, the same factor Draw divides chunk positions by to get
                // metres.
                _smooth = value.Level <= 0 ? null : new TerrainSmoothing(
                    _terrain, 1 << System.Math.Clamp(value.Level, 1, 3),
                    value.Relax, value.Limit * 4096d);
            }
        }

        /// <summary>
        /// The editable layer over this terrain, created on first use and polled each draw to rebuild whatever
        /// it has touched.
        /// </summary>
        public IEditableTerrain? Editable
        {
            get
            {
                // Created lazily, never after disposal; the handlers subscribed here are removed
                // again in Dispose.
                if (_editable == null && !_disposed)
                {
                    _editable = Igi1EditableTerrain.For(_surface);
                    // Fills the scheduler only when the editable layer has none of its own.
                    _editable.Work ??= _work;
                    _editable.Changed += OnGroundChanged;
                    _editable.Painted += OnPainted;
                    _editable.Rebuilt += OnRebuilt;
                }

                return _editable;
            }
        }

        public int PageMeshesCreated => _batcher.PageMeshesCreated;
        public int PageMeshesDestroyed => _batcher.PageMeshesDestroyed;
        public int TrimCount => _batcher.TrimCount;
        public int EvictedChunkCount => _batcher.EvictedChunkCount;
        public int CompactedPageCount => _batcher.CompactedPageCount;
        public int SparePageCount => _batcher.SparePageCount;

        public (int Pages, long AllocatedVertices, long CapacityVertices) PageOccupancy => _batcher.PageOccupancy;

        public string Summary => string.Create(CultureInfo.InvariantCulture, $"{LastChunkCount} chunk(s) drawn");

        /// <summary>Dumps tile, chunk, triangle, query, cache and page counters, phrased like <see cref="Summary"/>.</summary>
        public void Describe(ICollection<string> into)
        {
            ArgumentNullException.ThrowIfNull(into);
            into.Add(string.Create(CultureInfo.InvariantCulture, $"tiles {TileCount}   chunks drawn {LastChunkCount}"));
            into.Add(string.Create(CultureInfo.InvariantCulture,
                $"triangles {LastTriangleCount}   passes {LastPassCount}   batches {LastBatchCount}"));
            into.Add(string.Create(CultureInfo.InvariantCulture,
                $"occlusion queries {LastOcclusionQueryCount}   occluded {LastOccludedChunkCount}"));
            into.Add(string.Create(CultureInfo.InvariantCulture, $"cached {CachedCount}   built this frame {LastBuildCount}"));
            into.Add(string.Create(CultureInfo.InvariantCulture,
                $"page meshes created {PageMeshesCreated}   destroyed {PageMeshesDestroyed}   spare {SparePageCount}"));
            var (pages, allocated, capacity) = PageOccupancy;
            into.Add(string.Create(CultureInfo.InvariantCulture,
                $"pages {pages}   vertices {allocated} of {capacity} ({capacity * 48L / (1024 * 1024)} MB)"));
            into.Add(string.Create(CultureInfo.InvariantCulture, $"trims {TrimCount}   evicted {EvictedChunkCount}   compacted pages {CompactedPageCount}"));
        }

        void ITerrainPresenter.Draw(in TerrainFrame frame)
        {
            // Console variables are read every frame; both setters ignore or clamp values, so
            // reapplying is cheap.
            CacheLimit = GeometryCVars.TerrainCache.Value;
            Smoothing = (
                GeometryCVars.TerrainSmooth.Value,
                GeometryCVars.TerrainSmoothRelax.Value,
                GeometryCVars.TerrainSmoothLimit.Value);
            // Remembered for SubmitShadowCaster and DrawShadowCaster, which run after this call.
            _castsIntoCascades = frame.CastsIntoCascades;
            var camera = frame.Camera;
            var projection = frame.Projection;
            Draw(in camera, in projection, frame.VerticalFieldOfView, frame.AspectRatio,
                frame.ViewDistance, frame.Batching, frame.OcclusionCulling);
        }

        /// <summary>
        /// Draws every terrain chunk the camera can see.
        /// </summary>
        /// <param name="viewDistance">
        /// How far out the view reaches, or 0 to derive it from the field of view.
        /// </param>
        public void Draw(in Camera3D camera, in Matrix4f projection, float verticalFieldOfView, float aspectRatio, int viewDistance = 0, bool batching = true, bool occlusionCulling = true)
        {
            // Polled before the traversal so changes it reports reach the cache before this
            // frame's lookups.
            _editable?.Poll();
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The traversal works in world units, while drawing below uses the metre-based camera
            // passed in.
            var cameraUnits = new Camera3D(WorldScene.ToUnits(camera.Position), camera.Orientation);
            _device.SetProjection(in projection);
            _device.SetCullMode(CullMode.Clockwise);
            _device.SetAlphaReference(0);
            var terrain = TerrainView.FromPerspective(in cameraUnits,
                verticalFieldOfView, aspectRatio, viewDistance > 0 ? viewDistance : null);
            // Fade start and slope from the view distance: at 1000, offset is (1064 × 0.375)
            // truncated = 399 and slope is 2.6666667 / 936 ≈ 0.00285.
            var fadeOffset = (float)(long)((terrain.ViewDistance + 64) * 0.375);
            var fadeSlope = 2.6666667f / (terrain.ViewDistance - 64);
            // Fills _chunks, capped at CacheLimit; the result carries how many chunks were
            // emitted, how many nodes were visited and how many were dropped for lack of room.
            var result = TerrainTraversal.Collect(_terrain.Octree, in terrain, _chunks, _surface.Discards, CacheLimit);
            // Incremented before any lookup, so entries touched this frame carry the new frame
            // number when Trim runs.
            _frame++;
            _buildsThisFrame = 0;
            // The unbatched paths issue no occlusion queries; their occlusion counts are reported
            // as zero. They still feed the shadow caster, as the batched path does.
            if (!batching)
            {
                // The arena path reports false when off or unavailable, and only then does the
                // per-chunk path draw.
                if (!DrawArena(in camera, fadeOffset, fadeSlope))
                {
                    DrawDirect(in camera, in result, fadeOffset, fadeSlope);
                }

                LastVisitedCount = result.Visited;
                // Alpha reference is restored to 128 for later passes, after being 0 for the
                // terrain.
                _device.SetAlphaReference(128);
                if (_device.AcceptsShadowCasters || _castsIntoCascades)
                {
                    SubmitShadowCaster(in camera, in terrain, fadeOffset, fadeSlope);
                }
                else
                {
                    LastCasterTriangleCount = 0;
                }
                // Trimming runs on this path too, so cache size stays bounded without batching.
                _batcher.Trim(_frame, CacheLimit);
                return;
            }

            _drawPages.Clear();
            _queryPages.Clear();
            // Resets per-frame page state before ranges are queued below.
            _batcher.BeginFrame();
            // Occlusion verdicts are used only when enabled and the settle tracker accepts this
            // camera; otherwise every page counts as visible.
            var occlusionEnabled = occlusionCulling && _occlusionSettle.VerdictsUsable(in camera);
            var querySpacing = _previousOccludedChunks >= ProductiveOccludedChunkThreshold
                ? ProductiveVisibleQueryInterval : SparseVisibleQueryInterval;
            // Occluded chunks are skipped on the way, so the drawn count is the difference.
            var triangles = 0;
            var passes = 0;
            var occludedChunks = 0;
            foreach (var chunk in _chunks)
            {
                if (!TryGetEntry(in chunk, out var entry))
                {
                    continue;
                }

                // Chunk position in metres, 4096 units per metre, to match the camera.
                var center = new Vector3d(chunk.Position.X / 4096d, chunk.Position.Y / 4096d, chunk.Position.Z / 4096d);
                var distanceMetres = (center - camera.Position).Length;
                // A page whose bounds hold the camera, with a 0.5 margin, is always drawn and
                // never queried.
                var containsCamera = entry.OcclusionPage.ContainsCamera(camera.Position, 0.5);
                var pageVisible = !occlusionEnabled
                    || containsCamera
                    || _device.OcclusionVisible(entry.OcclusionPage.OcclusionQuery);
                // Example: with spacing 16, frame 100 and query id 12, (100 + 12) % 16 is 0, so a
                // visible page queries this frame.
                var issueQuery = !pageVisible
                    || ((_frame + entry.OcclusionPage.OcclusionQuery.Id) % querySpacing) == 0;
                // Queries are requested even when occlusion is not trusted this frame, so verdicts
                // exist once it is; the page is listed only when RequestQuery accepts.
                if (occlusionCulling && !containsCamera && issueQuery && entry.OcclusionPage.RequestQuery(distanceMetres))
                {
                    _queryPages.Add(entry.OcclusionPage);
                }

                // An occluded chunk keeps the query requested above, which is how it can become
                // visible again.
                if (!pageVisible)
                {
                    occludedChunks++;
                    continue;
                }

                foreach (var layer in entry.Layers)
                {
                    // Each layer's index range joins its page; the page enters the draw list only
                    // when Queue returns true.
                    if (layer.Page.Queue(layer.Range, distanceMetres))
                    {
                        _drawPages.Add(layer.Page);
                    }

                    // Triangles and passes count what was queued, whether or not the page later
                    // uploads.
                    triangles += layer.TriangleCount;
                    passes++;
                }
            }

            // Both lists share one order, so queries and draws follow the same page sequence.
            _drawPages.Sort(TerrainBatchPage.DrawOrder);
            _queryPages.Sort(TerrainBatchPage.DrawOrder);

            var drawnBatches = 0;
            var queriesIssued = 0;
            // Base pages draw first with depth writes, so overlays drawn later can depth-test
            // against them.
            foreach (var page in _drawPages)
            {
                if (page.Key.IsBase)
                {
                    var modelView = camera.CreateModelView(page.OriginMetres);
                    // The query box is issued just before the page's own draw.
                    if (page.QueryRequested)
                    {
                        _device.SetDepthState(DepthState.TestAndWrite);
                        _device.IssueOcclusionQuery(page.OcclusionQuery, in modelView, page.Bounds);
                        queriesIssued++;
                    }

                    // A page that fails to upload is skipped and not counted as a batch.
                    if (DrawBatchPage(page, in modelView, fadeOffset, fadeSlope))
                    {
                        drawnBatches++;
                    }
                }
            }

            foreach (var page in _queryPages)
            {
                // A page queued to draw has had its query issued above.
                if (!page.HasVisibleRanges)
                {
                    _device.SetDepthState(DepthState.TestAndWrite);
                    var modelView = camera.CreateModelView(page.OriginMetres);
                    _device.IssueOcclusionQuery(page.OcclusionQuery, in modelView, page.Bounds);
                    queriesIssued++;
                }
            }

            // Overlay pages draw after all base pages and query boxes, testing depth without
            // writing it.
            foreach (var page in _drawPages)
            {
                if (!page.Key.IsBase)
                {
                    var overlayPage = page;
                    var modelView = camera.CreateModelView(page.OriginMetres);
                    if (DrawBatchPage(overlayPage, in modelView, fadeOffset, fadeSlope))
                    {
                        drawnBatches++;
                    }
                }
            }
            // Shared fade state is cleared so later geometry is not faded by the terrain's
            // settings.
            _device.ClearDetailFade();
            _device.SetAlphaReference(128);

            if (_device.AcceptsShadowCasters || _castsIntoCascades)
            {
                SubmitShadowCaster(in camera, in terrain, fadeOffset, fadeSlope);
            }
            else
            {
                LastCasterTriangleCount = 0;
            }

            // Emitted chunks minus those skipped as occluded.
            LastChunkCount = result.Emitted - occludedChunks;
            LastPassCount = passes;
            LastBatchCount = drawnBatches;
            LastOcclusionQueryCount = queriesIssued;
            LastOccludedChunkCount = occludedChunks;
            LastTriangleCount = triangles;
            LastVisitedCount = result.Visited;
            LastDroppedChunkCount = result.Dropped;
            // Tells the settle tracker this camera's verdicts were gathered, for the next frame's
            // VerdictsUsable check.
            _occlusionSettle.Observed(in camera);
            _previousOccludedChunks = occludedChunks;
            // A non-zero drop count means visible chunks were cut by the list cap and the ground
            // shows holes.
            if (result.Dropped > 0)
            {
                _logger.Warning(LogCategory,
                    string.Concat($"{result.Dropped} chunk(s) did not fit the visible list of {CacheLimit}; ",
                        "the ground has holes in it. Raise r_terrain_cache to match r_terrain_detail."));
            }

            _batcher.Trim(_frame, CacheLimit);
        }

        /// <summary><c>r_terrain_arena</c>: the visible view drawn one bucket at a time rather than one batch at a time.</summary>
        /// <remarks>
        /// Chunks the arena refuses are drawn one by one from their own meshes. When the arena is off or not
        /// ready this returns false, and the caller draws the chunks directly.
        /// </remarks>
        private bool DrawArena(in Camera3D camera, float fadeOffset, float fadeSlope)
        {
            // Any of the arena variable being off, the device not ready or BeginTerrainArena
            // failing hands drawing back to the per-chunk path.
            if (!GeometryCVars.TerrainArena.Value
                || !_device.TerrainArenaReady
                || !_device.BeginTerrainArena())
            {
                return false;
            }

            _arenaBucketsUsed.Clear();
            _arenaBucketOrder.Clear();
            _arenaRefused.Clear();

            var chunks = 0;
            var triangles = 0;
            var passes = 0;
            foreach (var chunk in _chunks)
            {
                if (!TryGetEntry(in chunk, out var entry))
                {
                    continue;
                }

                // A negative slot means the entry is not in the arena yet; AddToArena sets the
                // slot, and a refusal leaves the chunk for the per-chunk draw.
                if (entry.ArenaSlot < 0 && !AddToArena(entry))
                {
                    _arenaRefused.Add(chunk);
                    continue;
                }

                // The chunk is positioned in metres relative to the camera, as the other paths do.
                var meshModelView = camera.CreateModelView(new Vector3d(chunk.Position.X / 4096d, chunk.Position.Y / 4096d, chunk.Position.Z / 4096d));
                // The first fade argument scales with LOD: at exponent 20 it is 1536 / 2^5 = 48,
                // at exponent 25 it is 1536.
                _device.SetDetailFade((float)(1536d / (1 << (25 - chunk.LodExponent))), fadeOffset, fadeSlope, false);
                _device.PlaceTerrainChunk(entry.ArenaSlot, in meshModelView);
                foreach (var layer in entry.Geometry.Layers)
                {
                    // Each layer registers its bucket; a bucket shared by many chunks is recorded
                    // once.
                    UseArenaBucket(ArenaBucket(in layer));
                    triangles += layer.TriangleCount;
                    passes++;
                }

                // The light layer joins only when its lightmap page has a valid texture.
                if (entry.Geometry.Light is { } lightLayer && LightPage(lightLayer.Page).IsValid)
                {
                    UseArenaBucket(ArenaLightBucket(lightLayer.Page));
                    triangles += lightLayer.TriangleCount;
                    passes++;
                }

                chunks++;
            }

            // Sorted, the buckets draw base first, then overlays, then the light multiply.
            _arenaBucketOrder.Sort();
            foreach (var bucket in _arenaBucketOrder)
            {
                // Decodes the bucket: the pass from the top bits, and from the bits below the
                // detail bit either the tile index or, for the light pass, the lightmap page.
                var pass = bucket >> ArenaPassShift;
                var tile = bucket & (ArenaDetailBit - 1);
                if (pass == ArenaLight)
                {
                    _device.SetDetailFadeUnweighted(1f, fadeOffset, fadeSlope);
                    _device.SetDepthState(DepthState.TestOnly);
                    // The multiply takes the light pass's fog, not the scene's.
                    _device.SetFogTarget(FogTarget.White);
                    _device.DrawTerrainBucket(bucket, LightPage(tile), BlendMode.Modulate);
                    _device.SetFogTarget(FogTarget.Scene);
                    continue;
                }

                var baseLayer = pass == ArenaBase;
                _device.SetDetailFade(1f, fadeOffset, fadeSlope, (bucket & ArenaDetailBit) != 0);
                // Base buckets write depth and draw opaque; overlay buckets only test depth and
                // alpha-blend over them.
                _device.SetDepthState(baseLayer ? DepthState.TestAndWrite : DepthState.TestOnly);
                _device.DrawTerrainBucket(bucket, _tiles[tile], baseLayer ? BlendMode.Opaque : BlendMode.AlphaBlend);
            }

            // Refused chunks are drawn one by one.
            foreach (var chunk in _arenaRefused)
            {
                // Refused chunks need their own uploaded mesh; one that cannot upload is skipped.
                if (!TryGetEntry(in chunk, out var entry) || !EnsureDirectMesh(entry))
                {
                    continue;
                }

                chunks++;
                passes += DrawChunkDirect(in camera, in chunk, entry, fadeOffset, fadeSlope, ref triangles);
            }

            // Fade state is cleared only if some pass set it.
            if (passes > 0)
            {
                _device.ClearDetailFade();
            }

            LastChunkCount = chunks;
            LastPassCount = passes;
            // The bucket count stands in for the batch count on this path; it issues no queries.
            LastBatchCount = _arenaBucketOrder.Count;
            LastOcclusionQueryCount = 0;
            LastOccludedChunkCount = 0;
            LastTriangleCount = triangles;
            return true;
        }

        private void UseArenaBucket(int bucket)
        {
            // The set removes duplicates, and the list keeps the unique buckets for sorting.
            if (_arenaBucketsUsed.Add(bucket))
            {
                _arenaBucketOrder.Add(bucket);
            }
        }

        /// <summary>The bits above this hold a bucket's pass; below the detail bit, its tile or light page.</summary>
        private const int ArenaPassShift = 28;

        /// <summary>
        /// Sits between the pass bits and the tile bits, so tile and page indices must stay below
        /// 2^27 or they would spill into it.
        /// </summary>
        private const int ArenaDetailBit = 1 << 27;

        private const int ArenaBase = 0;

        private const int ArenaOverlay = 1;

        /// <summary>The per-texel light map multiply.</summary>
        private const int ArenaLight = 2;

        /// <summary>
        /// Describes the chunk to the arena as one part per layer, plus one for the light layer
        /// when present, each giving a bucket and an index range.
        /// </summary>
        private bool AddToArena(TerrainChunkEntry entry)
        {
            _arenaParts.Clear();
            foreach (var layer in entry.Geometry.Layers)
            {
                _arenaParts.Add(new TerrainArenaPart(
                    ArenaBucket(in layer), layer.IndexOffset, layer.IndexCount));
            }

            if (entry.Geometry.Light is { } light)
            {
                _arenaParts.Add(new TerrainArenaPart(ArenaLightBucket(light.Page), light.IndexOffset, light.IndexCount));
            }

            // The slot returned by the device is stored on the entry; a negative slot means the
            // arena refused the chunk.
            return (entry.ArenaSlot = _device.AddTerrainChunk(
                entry.Geometry.Vertices, entry.Geometry.Indices, CollectionsMarshal.AsSpan(_arenaParts))) >= 0;
        }

        /// <summary>Packs a layer's pass, detail flag and tile into one bucket.</summary>
        private static int ArenaBucket(in TerrainChunkLayer layer)
            => ((layer.IsBase ? ArenaBase : ArenaOverlay) << ArenaPassShift)
                | (layer.IsDetail ? ArenaDetailBit : 0)
                | layer.TileIndex;

        /// <summary>
        /// Example: page 3 becomes (2 &lt;&lt; 28) | 3 = 536870915, which sorts after every base
        /// and overlay bucket.
        /// </summary>
        private static int ArenaLightBucket(int page) => (ArenaLight << ArenaPassShift) | page;

        /// <summary>Draws every visible chunk from its own mesh, without batching.</summary>
        private void DrawDirect(in Camera3D camera, in TerrainTraversalResult result, float fadeOffset, float fadeSlope)
        {
            // Counts only chunks that resolved to an entry and had a usable mesh.
            var chunks = 0;
            var triangles = 0;
            var passes = 0;
            foreach (var chunk in _chunks)
            {
                if (!TryGetEntry(in chunk, out var entry) || !EnsureDirectMesh(entry))
                {
                    continue;
                }

                chunks++;
                passes += DrawChunkDirect(in camera, in chunk, entry, fadeOffset, fadeSlope, ref triangles);
            }

            // Fade state is cleared only if some pass set it.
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

        /// <summary>Draws one chunk from its own mesh: its layers, then the light multiply. Returns the passes drawn.</summary>
        private int DrawChunkDirect(in Camera3D camera, in TerrainChunk chunk, TerrainChunkEntry entry, float fadeOffset, float fadeSlope, ref int triangles)
        {
            // Every pass draws from the entry's one uploaded mesh, with the layer's index range
            // selecting its triangles.
            var passes = 0;
            var modelView = camera.CreateModelView(new Vector3d(chunk.Position.X / 4096d, chunk.Position.Y / 4096d, chunk.Position.Z / 4096d));
            foreach (var layer in entry.Geometry.Layers)
            {
                // Fade uses the same LOD-scaled factor as the arena path, with the detail flag per
                // layer.
                _device.SetDetailFade((float)(1536d / (1 << (25 - chunk.LodExponent))), fadeOffset, fadeSlope, layer.IsDetail);
                // Base layers write depth and draw opaque; overlay layers only test depth and
                // alpha-blend over the base.
                _device.SetDepthState(layer.IsBase ? DepthState.TestAndWrite : DepthState.TestOnly);
                _device.DrawMesh(entry.DirectMesh, layer.IndexOffset, layer.IndexCount,
                    modelView, _tiles[layer.TileIndex], TextureHandle.None,
                    layer.IsBase ? BlendMode.Opaque : BlendMode.AlphaBlend);
                triangles += layer.TriangleCount;
                passes++;
            }

            // The light multiply runs last so it darkens the blended result of all layers beneath.
            if (entry.Geometry.Light is { } light && LightPage(light.Page) is { IsValid: true } page)
            {
                _device.SetDetailFadeUnweighted((float)(1536d / (1 << (25 - chunk.LodExponent))), fadeOffset, fadeSlope);
                _device.SetDepthState(DepthState.TestOnly);
                // The multiply takes the light pass's fog, not the scene's.
                _device.SetFogTarget(FogTarget.White);
                _device.DrawMesh(entry.DirectMesh, light.IndexOffset, light.IndexCount,
                    modelView, page, TextureHandle.None, BlendMode.Modulate);
                _device.SetFogTarget(FogTarget.Scene);
                triangles += light.TriangleCount;
                passes++;
            }

            return passes;
        }

        /// <summary>A lightmap page as a texture, its texels converted through the light ramp on first use and cached.</summary>
        private TextureHandle LightPage(int index)
        {
            // Cached handles are returned as they are, including an invalid one for a page that
            // earlier failed or was missing.
            if (_lightPages.TryGetValue(index, out var cached))
            {
                return cached;
            }

            var handle = default(TextureHandle);
            // Only an in-range, non-empty page of an existing lightmap set is converted; anything
            // else yields the default, invalid handle.
            if (_terrain.Lightmaps is { } maps && index >= 0 && index < maps.Pages.Count && !maps.Pages[index].IsEmpty)
            {
                var page = maps.Pages[index];
                var ramp = _surface.Lights.Ramp;
                var texels = page.Texels.Span;
                // Each texel value indexes the light ramp to give its colour; a page of size 64
                // converts 4096 texels.
                var converted = new Bgra32[page.Size * page.Size];
                for (var i = 0; i < converted.Length; i++)
                {
                    converted[i] = ramp[texels[i]];
                }

                try
                {
                    // An upload failure is logged and leaves the handle invalid, so the page is
                    // not retried.
                    handle = _device.CreateTexture(new TextureDescription(page.Size, page.Size, 1, TextureFilter.Linear, TextureAddressMode.Repeat), converted);
                }
                catch (Exception exception) when (exception is ArgumentException or GraphicsDeviceException)
                {
                    _logger.Warning(LogCategory, $"Terrain lightmap page {index} did not upload: {exception.Message}");
                }
            }

            // Missing pages are cached too, as an invalid handle.
            _lightPages[index] = handle;
            return handle;
        }

        /// <summary>Uploads an entry's mesh the first time the direct path draws it.</summary>
        private bool EnsureDirectMesh(TerrainChunkEntry entry)
        {
            // Upload happens at most once per entry; the valid mesh stays on the entry until
            // Dispose destroys it.
            if (entry.DirectMesh.IsValid)
            {
                return true;
            }

            try
            {
                // Stored on the entry, so Dispose can find and destroy it.
                entry.DirectMesh = _device.CreateMesh(entry.Geometry.Vertices, entry.Geometry.Indices);
                return true;
            }
            catch (Exception exception) when (exception is ArgumentException or GraphicsDeviceException)
            {
                _logger.Warning(LogCategory, $"Terrain chunk did not upload: {exception.Message}");
                return false;
            }
        }

        private bool DrawBatchPage(
            TerrainBatchPage page,
            in Matrix4f modelView,
            float fadeOffset,
            float fadeSlope)
        {
            try
            {
                // Upload failure skips only this page, and the caller does not count it as drawn.
                page.EnsureUploaded(_device);
            }
            catch (Exception exception) when (exception is ArgumentException or GraphicsDeviceException)
            {
                _logger.Warning(LogCategory, $"Terrain batch {page.Key} did not upload: {exception.Message}");
                return false;
            }

            // The page key carries LOD and detail flag, so one fade setting serves every range in
            // the page.
            _device.SetDetailFade((float)(1536d / (1 << (25 - page.Key.LodExponent))), fadeOffset, fadeSlope, page.Key.IsDetail);
            _device.SetDepthState(page.Key.IsBase ? DepthState.TestAndWrite : DepthState.TestOnly);
            // Draws just the ranges queued this frame from the page's shared mesh.
            _device.DrawMeshRanges(page.Mesh, page.VisibleRanges,
                modelView, _tiles[page.Key.TileIndex], TextureHandle.None,
                page.Key.IsBase ? BlendMode.Opaque : BlendMode.AlphaBlend);
            return true;
        }

        public void Dispose()
        {
            // Repeated calls do nothing.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Handlers are detached so the editable layer no longer calls into a disposed
            // renderer.
            if (_editable != null)
            {
                _editable.Changed -= OnGroundChanged;
                _editable.Painted -= OnPainted;
                _editable.Rebuilt -= OnRebuilt;
            }

            _caster.Dispose();
            _batcher.DestroyPages();
            // Each entry's per-chunk mesh and arena slot are released; the slot is reset to -1 so
            // it reads as not in the arena.
            foreach (var entry in _cache.Values)
            {
                if (entry.DirectMesh.IsValid)
                {
                    _device.DestroyMesh(entry.DirectMesh);
                }

                if (entry.ArenaSlot >= 0)
                {
                    _device.RemoveTerrainChunk(entry.ArenaSlot);
                    entry.ArenaSlot = -1;
                }
            }

            _tiles.Destroy();
            // Invalid handles cached for missing pages are skipped.
            foreach (var page in _lightPages.Values)
            {
                if (page.IsValid)
                {
                    _device.DestroyTexture(page);
                }
            }

            _lightPages.Clear();

            _cache.Clear();
            _geometryPool.Clear();
            _batcher.Clear();
            _drawPages.Clear();
            _queryPages.Clear();
            _chunks.Clear();
        }

        /// <summary>Uploads replacement tiles.</summary>
        public void ReloadTiles(TexAtlasFile tiles)
        {
            // Cached chunk geometry is left as it is; only the tile textures are replaced.
            _tiles.Reload(tiles);
        }

        /// <param name="entry">The cached or newly built entry for the chunk.</param>
        /// <returns><see langword="false"/> when the chunk has no block or builds no geometry.</returns>
        private bool TryGetEntry(in TerrainChunk chunk, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out TerrainChunkEntry? entry)
        {
            // Only chunks the smoothing refines carry its generation in their key.
            var smooth = TerrainSmoothing.Refines(chunk.LodExponent) ? _smooth : null;
            // Chunks the smoothing does not refine carry generation 0, so changing the smoothing
            // leaves their cached meshes in use.
            var key = new TerrainChunkKey(
                (long)chunk.Position.X, (long)chunk.Position.Y, (long)chunk.Position.Z,
                chunk.LodExponent, smooth == null ? 0 : _smoothGeneration);
            // A hit refreshes LastUsedFrame so the batcher's Trim keeps the entry.
            if (_cache.TryGetValue(key, out entry))
            {
                entry.LastUsedFrame = _frame;
                return true;
            }

            // A chunk with no block is not cached and is looked up again on later frames.
            if (!_terrain.TryGetBlock(in chunk, out var block))
            {
                return false;
            }

            // Built at 1/4096 scale, so vertices are in metres relative to the chunk, with the
            // chunk's resolved heights, lights, the shared pool and smoothing only where it
            // refines.
            var geometry = TerrainChunkMesh.Build(in chunk, in block, _surface,
                1f / 4096, _surface.Heights.Resolve(in chunk), _geometryPool,
                _surface.Lights.Resolve(in chunk), smooth);
            if (geometry == null)
            {
                return false;
            }

            // Counts real builds; cache hits do not count.
            _buildsThisFrame++;
            entry = new TerrainChunkEntry(chunk, geometry) { LastUsedFrame = _frame };
            // The new geometry joins the batch pages immediately, so the batched path can queue
            // its ranges this frame.
            entry.Layers = _batcher.AddToBatches(in chunk, geometry);
            // The first layer's page stands for the whole chunk in occlusion queries.
            entry.OcclusionPage = entry.Layers[0].Page;
            _cache[key] = entry;
            return true;
        }

        private void SubmitShadowCaster(in Camera3D camera, in TerrainView view, float fadeOffset, float fadeSlope)
        {
            // The caster walk takes the panoramic view.
            TerrainTraversal.Collect(_terrain.Octree, view with { Panoramic = true }, _casterChunks,
                _surface.Discards, CacheLimit);
            // Positions drawn with the finer surface do not cast the coarse one.
            _drawnFine.Clear();
            // Without smoothing no chunk is refined, so the set stays empty and every chunk with
            // coarse geometry casts coarse.
            if (_smooth != null)
            {
                foreach (var chunk in _chunks)
                {
                    if (TerrainSmoothing.Refines(chunk.LodExponent))
                    {
                        _drawnFine.Add(chunk.Position);
                    }
                }
            }

            // When replay is not possible, the caster is rebuilt from scratch and a new snapshot
            // taken.
            if (!ReplayCaster(camera.Position, fadeOffset, fadeSlope))
            {
                _caster.Begin(camera.Position, fadeOffset, fadeSlope);
                EnsureCasterCapacity(_casterChunks.Count);
                // Assumed replayable until any chunk fails to resolve to an entry.
                _casterReplayable = true;
                for (var i = 0; i < _casterChunks.Count; i++)
                {
                    var chunk = _casterChunks[i];
                    if (TryGetEntry(in chunk, out var entry))
                    {
                        // Coarse geometry casts only where it exists and the position was not
                        // drawn with the finer surface.
                        var coarse = entry.Geometry.Coarse != null && !_drawnFine.Contains(chunk.Position);
                        _caster.Add(in chunk, entry.Geometry, coarse);
                        _casterEntries[i] = entry;
                        _casterCoarse[i] = coarse;
                    }
                    else
                    {
                        // A null slot marks an unresolved chunk, and the cleared flag makes the
                        // next frame gather again.
                        _casterEntries[i] = null!;
                        _casterReplayable = false;
                    }
                }

                _casterLast.Clear();
                _casterLast.AddRange(_casterChunks);
                _casterSmoothing = _smoothGeneration;
                _casterCamera = camera.Position;
                _casterOffset = fadeOffset;
                _casterSlope = fadeSlope;
            }

            // Commit runs on every path, whether the caster was rebuilt, re-added or left as it
            // was.
            _caster.Commit();
            // Cascades are not drawn here; DrawShadowCaster draws them later with the light
            // camera.
            if (_device.AcceptsShadowCasters)
            {
                _caster.Submit(in camera);
            }

            LastCasterTriangleCount = _caster.LastTriangleCount;
        }

        /// <summary>
        /// Reuses the last frame's caster chunks when the list is unchanged, re-adding them only when their
        /// coarse flags, the camera or the fade moved; <see langword="false"/> when they must be gathered again.
        /// </summary>
        private bool ReplayCaster(in Vector3d camera, float fadeOffset, float fadeSlope)
        {
            // Replay needs a fully resolved previous gather, the same smoothing generation and an
            // identical chunk list, compared value by value in order.
            if (!_casterReplayable
                || _casterSmoothing != _smoothGeneration
                || !CollectionsMarshal.AsSpan(_casterChunks).SequenceEqual(CollectionsMarshal.AsSpan(_casterLast)))
            {
                return false;
            }

            var count = _casterChunks.Count;
            for (var i = 0; i < count; i++)
            {
                // An evicted surface has to be rebuilt through the ordinary path, which also keeps it cached.
                var entry = _casterEntries[i];
                // Every entry is checked before any is touched, so a failure leaves nothing
                // half-updated.
                if (entry == null || entry.Evicted)
                {
                    return false;
                }
            }

            var unchanged = true;
            for (var i = 0; i < count; i++)
            {
                var entry = _casterEntries[i];
                // Caster-only chunks are stamped as used, so Trim does not drop them while they
                // still cast.
                entry.LastUsedFrame = _frame;
                var coarse = entry.Geometry.Coarse != null && !_drawnFine.Contains(_casterChunks[i].Position);
                if (coarse != _casterCoarse[i])
                {
                    _casterCoarse[i] = coarse;
                    unchanged = false;
                }
            }

            // With nothing changed, the caster keeps its contents and only Commit runs.
            if (unchanged && camera == _casterCamera && fadeOffset == _casterOffset && fadeSlope == _casterSlope)
            {
                return true;
            }

            // The same chunks are added again with the new coarse flags, camera or fade, with no
            // cache lookups.
            _caster.Begin(in camera, fadeOffset, fadeSlope);
            for (var i = 0; i < count; i++)
            {
                _caster.Add(_casterChunks[i], _casterEntries[i].Geometry, _casterCoarse[i]);
            }

            _casterCamera = camera;
            _casterOffset = fadeOffset;
            _casterSlope = fadeSlope;
            return true;
        }

        private void EnsureCasterCapacity(int count)
        {
            if (_casterEntries.Length < count)
            {
                // Grows to at least double: length 10 asked for 12 becomes 20; length 0 asked for
                // 10 becomes 10. The old contents are not kept, since the caller refills every
                // slot.
                var capacity = Math.Max(count, _casterEntries.Length * 2);
                _casterEntries = new TerrainChunkEntry[capacity];
                _casterCoarse = new bool[capacity];
            }
        }

        public void DrawShadowCaster(in Camera3D lightCamera)
        {
            // Cascades draw only when the last frame said the terrain casts into them.
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_castsIntoCascades)
            {
                _caster.DrawCascade(in lightCamera);
            }
        }

        public int LastCasterTriangleCount { get; private set; }

        /// <summary>
        /// A region just changed: every cached chunk it touches is now stale and must rebuild rather than keep
        /// drawing the pre-edit ground. Cached chunks only, since an uncached one is built from the then-current
        /// heights when it arrives.
        /// </summary>
        private void OnGroundChanged(double minX, double minY, double maxX, double maxY)
        {
            // Only chunks with LOD exponent 14 or more are evicted, when their box grown by the
            // extent overlaps the rectangle; for example X = 100000 with extent 8192 still
            // overlaps a rectangle starting at minX = 108192.
            _batcher.Evict(entry =>
            {
                var chunk = entry.Chunk;
                var e = chunk.Extent;
                return chunk.LodExponent >= 14
                    && chunk.Position.X + e >= minX && chunk.Position.X - e <= maxX
                    && chunk.Position.Y + e >= minY && chunk.Position.Y - e <= maxY;
            });
            // The smoothed surface does not hold the edit, so its region is dropped too.
            _smooth?.Forget(minX, minY, maxX, maxY);
        }

        /// <summary>A region was rebuilt: its chunks are evicted as for a repaint, and its smoothing is dropped.</summary>
        private void OnRebuilt(double minX, double minY, double maxX, double maxY)
        {
            // Evicts without a LOD limit, then drops the smoothing for the region.
            OnPainted(minX, minY, maxX, maxY);
            _smooth?.Forget(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// A region was repainted: each cached chunk it touches is evicted and rebuilds its geometry.
        /// </summary>
        private void OnPainted(double minX, double minY, double maxX, double maxY)
        {
            // Unlike OnGroundChanged, any LOD overlapping the rectangle is evicted.
            _batcher.Evict(entry =>
            {
                var chunk = entry.Chunk;
                var e = chunk.Extent;
                return chunk.Position.X + e >= minX && chunk.Position.X - e <= maxX
                    && chunk.Position.Y + e >= minY && chunk.Position.Y - e <= maxY;
            });
        }

        /// <summary>
        /// Draws the field inside the bounds, seen straight down, into <paramref name="sink"/>: the tiles as
        /// ground textures, then each chunk layer's triangles with world position, tile UV and a shade. It goes
        /// through the same <see cref="TerrainChunkMesh.Build"/> the drawn terrain does.
        /// </summary>
        public bool ExportOverhead(Vector3d min, Vector3d max, TexAtlasFile? tiles, IOverheadSink sink)
        {
            ArgumentNullException.ThrowIfNull(sink);
            // Without tiles nothing is exported and the result is false.
            if (tiles == null || tiles.Tiles.Count == 0)
            {
                return false;
            }

            // Textures are sent by index, matching the TileIndex each layer passes to GroundPass.
            for (var index = 0; index < tiles.Tiles.Count; index++)
            {
                var tile = tiles.Tiles[index];
                sink.GroundTexture(index, tile.Width, tile.Height, tile.GetLevel(0));
            }

            // The eye sits above the top of the bounds by their height plus 8192000 units; for Z
            // from 0 to 100000 it is at 8392000.
            var height = max.Z - min.Z + 8192000d;
            var eye = new Vector3d((min.X + max.X) / 2, (min.Y + max.Y) / 2, max.Z + height);
            // Half the width over the distance to the floor, widened by ten percent: 0.55 is 1.1
            // times 0.5.
            float xRange = (float)((max.X - min.X) * 0.55 / (eye.Z - min.Z));
            float yRange = (float)((max.Y - min.Y) * 0.55 / (eye.Z - min.Z));
            // Pitch −π/2 looks straight down; the view distance is (1 << 29) − 1, the largest the
            // form allows.
            var looking = new TerrainView(
                new Camera3D(eye, Camera3D.LookRotation(0f, -(float)Math.PI / 2)),
                xRange, yRange, (1 << 29) - 1, TerrainView.DefaultFloorZ);
            var visited = new List<TerrainChunk>();
            // The list cap is 64 × 4096 = 262144 chunks, far above the drawn view's limit.
            TerrainTraversal.Collect(_terrain.Octree, in looking, visited, _surface.Discards, 64 * 4096);

            var vertices = new List<OverheadVertex>();
            foreach (var chunk in visited)
            {
                var body = chunk.Position;
                var extent = chunk.Extent;
                // The walk uses a frustum, so chunks whose extent misses the requested rectangle
                // are dropped here.
                if (body.X - extent > max.X || body.X + extent < min.X || body.Y - extent > max.Y || body.Y + extent < min.Y)
                {
                    continue;
                }

                if (!_terrain.TryGetBlock(in chunk, out var block))
                {
                    continue;
                }

                // Built at scale 1, so positions stay in world units, with no pool, lights or
                // smoothing, and nothing cached.
                var geometry = TerrainChunkMesh.Build(in chunk, in block, _surface, 1f, _surface.Heights.Resolve(in chunk));
                if (geometry == null)
                {
                    continue;
                }

                foreach (var layer in geometry.Layers)
                {
                    vertices.Clear();
                    // Indices are expanded into a flat triangle list, three vertices per triangle.
                    for (var i = layer.IndexOffset; i < layer.IndexOffset + layer.IndexCount; i++)
                    {
                        var vertex = geometry.Vertices[geometry.Indices[i]];
                        // The colour's alpha sets the shade: full, half or none.
                        var weight = vertex.Colour.A;
                        // Example: alpha 255 gives 1, 128 gives 0.5 and 20 gives 0.
                        float scale = weight >= 213 ? 1f : weight >= 43 ? 0.5f : 0f;
                        // Detail layers are halved, while ordinary layers keep their full shade.
                        var shade = scale * (layer.IsDetail ? OverheadFade : 1f);
                        // Vertices are moved from chunk-relative to world position.
                        vertices.Add(new OverheadVertex(
                            chunk.Position.X + vertex.Position.X, chunk.Position.Y + vertex.Position.Y,
                            chunk.Position.Z + vertex.Position.Z, vertex.DiffuseU, vertex.DiffuseV, shade));
                    }

                    // The vertex list is cleared and reused for each layer, so the sink must use
                    // the span before returning.
                    sink.GroundPass(layer.TileIndex, layer.IsBase, CollectionsMarshal.AsSpan(vertices));
                }
            }
            return true;
        }

        void ITerrainPresenter.DrawShadowCaster(in Camera3D lightCamera)
        {
            // Forwards to the public method, which also throws once disposed.
            DrawShadowCaster(in lightCamera);
        }
    }
}
