using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1.World;

/// <summary>
/// Packs generated terrain chunk-layer ranges into shared retention pages. Page composition is
/// stable between append/eviction events; a persistent vertex buffer uploads only the page range
/// added or removed by a page rebuild.
/// </summary>
internal sealed class TerrainBatcher
{
    /// <summary>
    /// Extra chunks evicted beyond the cache limit when no chunk is idle, so that one eviction
    /// releases a bounded batch of ranges instead of a single chunk on every step.
    /// </summary>
    private const int EvictionMargin = 256;

    /// <summary>
    /// Bounds the retained free pool. The buffers are reused without CPU sorting, so this caps
    /// idle VRAM while giving a later cache refill page add/remove uploads instead of page
    /// creation/destruction. Active gameplay caps can still require more than this working set.
    /// </summary>
    private const int MaximumSparePages = 512;

    private readonly IGraphicsDevice _device;
    private readonly Dictionary<TerrainBatchKey, List<TerrainBatchPage>> _batchPages = new();
    private readonly Dictionary<TerrainChunkKey, TerrainChunkEntry> _cache;
    private readonly TerrainGeometryPool _geometryPool;
    private readonly List<TerrainChunkKey> _evictions = new();
    private readonly List<(TerrainChunkKey Key, long LastUsedFrame)> _evictionOrder = new();
    private readonly HashSet<TerrainBatchPage> _affectedPages = new();
    private readonly Stack<TerrainBatchPage> _sparePages = new();
    private readonly List<TerrainBatchKey> _emptyBatchKeys = new();
    private int _pageMeshCreates;
    private int _pageMeshDestroys;
    private int _evictedChunks;
    private int _rebuiltPages;
    private int _trims;

    /// <summary>
    /// Owns the terrain-page half of the world renderer's generated-cache lifecycle, including
    /// page retention/compaction and the shared geometry pool.
    /// </summary>
    public TerrainBatcher(
        IGraphicsDevice device,
        Dictionary<TerrainChunkKey, TerrainChunkEntry> cache,
        TerrainGeometryPool geometryPool)
    {
        _device = device;
        _cache = cache;
        _geometryPool = geometryPool;
    }

    /// <summary>
    /// Exposes page mesh lifecycle counters without making the mutable fields submodule state.
    /// </summary>
    public int PageMeshesCreated => _pageMeshCreates;

    /// <summary>
    /// Exposes page mesh lifecycle counters without making the mutable fields submodule state.
    /// </summary>
    public int PageMeshesDestroyed => _pageMeshDestroys;

    /// <summary>
    /// Observes retention work without exposing mutable diagnostic fields.
    /// </summary>
    public int TrimCount => _trims;

    /// <inheritdoc cref="TrimCount"/>
    public int EvictedChunkCount => _evictedChunks;

    /// <inheritdoc cref="TrimCount"/>
    public int CompactedPageCount => _rebuiltPages;

    /// <inheritdoc cref="TrimCount"/>
    public int SparePageCount => _sparePages.Count;

    /// <inheritdoc cref="TrimCount"/>
    public (int Pages, long Vertices, long Capacity) PageOccupancy
    {
        get
        {
            int pages = 0;
            long vertices = 0, capacity = 0;
            foreach (var list in _batchPages.Values)
            {
                foreach (var page in list)
                {
                    pages++;
                    vertices += page.VertexCount;
                    capacity += page.VertexCapacity;
                }
            }

            return (pages, vertices, capacity);
        }
    }

    public void NotePageMeshCreated() => _pageMeshCreates++;

    public void NotePageMeshDestroyed() => _pageMeshDestroys++;

    /// <summary>
    /// Re-primes only page-origin-dependent cached ranges after a retention or authority change.
    /// </summary>
    public void BeginFrame()
    {
        foreach (var list in _batchPages.Values)
        {
            foreach (var page in list)
            {
                page.BeginFrame();
            }
        }
    }

    /// <summary>
    /// Appends every generated layer to an existing compatible page, allocating new pages only
    /// when a batch is saturated. Indices remain generated-geometry local.
    /// </summary>
    public TerrainBatchedLayer[] AddToBatches(
        in TerrainChunk chunk,
        TerrainChunkGeometry geometry)
    {
        int verticesPerPass = geometry.VerticesPerPass;
        var layers = new TerrainBatchedLayer[geometry.Layers.Length];
        for (int slot = 0; slot < geometry.Layers.Length; slot++)
        {
            layers[slot] = AppendLayer(in chunk, geometry, slot, verticesPerPass);
        }

        return layers;
    }

    private TerrainBatchedLayer AppendLayer(
        in TerrainChunk chunk,
        TerrainChunkGeometry geometry,
        int slot,
        int vertexCount)
    {
        TerrainChunkLayer layer = geometry.Layers[slot];
        TerrainBatchKey key = TerrainBatchKey.For(in chunk, in layer, slot);
        if (!_batchPages.TryGetValue(key, out var pages))
        {
            pages = new List<TerrainBatchPage>();
            _batchPages.Add(key, pages);
        }

        TerrainBatchPage page = null!;
        foreach (var candidate in pages)
        {
            // This is first fit in list order. Earlier pages fill up before later ones are tried.
            if (candidate.CanFit(vertexCount))
            {
                page = candidate;
                break;
            }
        }

        if (page is null)
        {
            // Acquiring a page prefers a spare from the pool, which is rekeyed, over creating a
            // new page mesh.
            page = AcquirePage(key);
            pages.Add(page);
        }

        // Generated geometry has zero object origin. Its chunk-origin byte offset is therefore
        // exactly its first source vertex, regardless of the page range that will own it later.
        int vertexOffset = slot * vertexCount;

        // Positions are divided by 4096 to convert render units into metres. The offset is taken
        // relative to the page origin so that the narrowing to float below keeps its precision.
        Vector3d localOffset = new Vector3d(
            chunk.Position.X / 4096d,
            chunk.Position.Y / 4096d,
            chunk.Position.Z / 4096d) - page.OriginMetres;

        MeshDrawRange range = page.Append(
            geometry.Vertices.AsSpan(vertexOffset, vertexCount),
            geometry.Indices.AsSpan(layer.IndexOffset, layer.IndexCount),
            vertexOffset,
            new Vector3f((float)localOffset.X, (float)localOffset.Y, (float)localOffset.Z));
        return new TerrainBatchedLayer(page, range, layer.TriangleCount, vertexCount);
    }

    private TerrainBatchPage AcquirePage(TerrainBatchKey key)
    {
        if (_sparePages.TryPop(out TerrainBatchPage? spare))
        {
            spare.Rekey(key, _device);
            return spare;
        }

        return new TerrainBatchPage(key, _device, this);
    }

    private void RetirePage(TerrainBatchPage page)
    {
        // When the spare pool already holds 512 pages, further retired pages are destroyed rather
        // than kept.
        if (_sparePages.Count < MaximumSparePages)
        {
            page.Reset();
            _sparePages.Push(page);
            return;
        }

        page.Destroy(_device);
    }

    /// <summary>
    /// Evicts idle chunks beyond the retained frontier, compacting batches that lose a meaningful
    /// share of their capacity and eventually releasing empty batch slots. Visible/current chunks
    /// are never eligible. If recently used chunks alone exceed the budget, trim the oldest while
    /// preserving current traversal; ordinary coarse/fine and vertical overlap therefore reuses
    /// resident geometry rather than rebuilding a different prefix.
    /// </summary>
    public void Trim(long frame, int cacheLimit)
    {
        // Nothing is trimmed while the cache is within its limit, even if some entries are idle.
        if (_cache.Count <= cacheLimit)
        {
            return;
        }

        _evictions.Clear();
        foreach (var (key, entry) in _cache)
        {
            // Chunks not used for more than 300 frames are idle and evicted in one batch. The
            // unchecked subtraction lets a frame counter that wrapped past long.MaxValue still
            // give a small positive age.
            if ((unchecked(frame - entry.LastUsedFrame)) > 300)
            {
                _evictions.Add(key);
            }
        }

        if (_evictions.Count == 0)
        {
            // Hysteresis needs to evict a batch. Do not discard the most recently materialised
            // entries merely because they are unavoidable for the current near/coarse frontier;
            // only oldest non-current entries are eligible.
            int excess = _cache.Count - cacheLimit + EvictionMargin;
            _evictionOrder.Clear();
            _evictionOrder.EnsureCapacity(_cache.Count);
            foreach (var (key, entry) in _cache)
            {
                // Entries used in the current frame are never eligible. If every entry is current,
                // nothing is evicted and the cache stays over the limit.
                if (entry.LastUsedFrame != frame)
                {
                    _evictionOrder.Add((key, entry.LastUsedFrame));
                }
            }

            _evictionOrder.Sort((left, right) => left.LastUsedFrame.CompareTo(right.LastUsedFrame));
            // This cannot release more entries than there are non-current candidates.
            int release = Math.Min(excess, _evictionOrder.Count);
            for (int i = 0; i < release; i++)
            {
                _evictions.Add(_evictionOrder[i].Key);
            }
        }

        EvictCollected();
    }

    /// <summary>
    /// Removes already-materialized cached chunks satisfying a renderer-owned predicate through
    /// the same page/pool/renderer-resource cleanup as retention trimming. The renderer owns the
    /// authoritative predicate; this method deliberately does not inspect scheduler state.
    /// </summary>
    public void Evict(Func<TerrainChunkEntry, bool> which)
    {
        ArgumentNullException.ThrowIfNull(which);

        _evictions.Clear();
        foreach (var (key, entry) in _cache)
        {
            if (which(entry))
            {
                _evictions.Add(key);
            }
        }

        EvictCollected();
    }

    private void EvictCollected()
    {
        if (_evictions.Count == 0)
        {
            return;
        }

        _affectedPages.Clear();
        foreach (var key in _evictions)
        {
            // Every key in the eviction list was just read from the cache and is removed only
            // here, so this lookup cannot miss.
            TerrainChunkEntry entry = _cache[key];
            foreach (var layer in entry.Layers)
            {
                // Releasing only lowers the page's live vertex count. Its ranges stay in place
                // until the page is reset and refilled below.
                layer.Page.Release(layer.VertexCount);
                if (layer.Page.NeedsCompaction)
                {
                    _affectedPages.Add(layer.Page);
                }
            }

            if (entry.DirectMesh.IsValid)
            {
                _device.DestroyMesh(entry.DirectMesh);
            }

            if (entry.ArenaSlot >= 0)
            {
                _device.RemoveTerrainChunk(entry.ArenaSlot);
                // This marks the arena slot as free on the entry as well, so a later eviction of
                // the same entry object does not remove that slot a second time.
                entry.ArenaSlot = -1;
            }

            _cache.Remove(key);
            // The entry is flagged rather than forgotten, so holders of the object can see that
            // its layers and geometry are no longer valid.
            entry.Evicted = true;
            // The geometry goes back to the pool only after all of its layer ranges have been
            // released and its device resources destroyed.
            _geometryPool.Return(entry.Geometry);
        }

        _trims++;
        _evictedChunks += _evictions.Count;
        _rebuiltPages += _affectedPages.Count;

        // Affected pages are emptied before survivors are re-appended. AppendLayer can then refill
        // the same page, and no surviving range points into stale content.
        foreach (var page in _affectedPages)
        {
            page.Reset();
        }

        if (_affectedPages.Count == 0)
        {
            return;
        }

        // Only survivors with at least one layer on an affected page are rebuilt. Layers on
        // untouched pages keep their existing ranges.
        foreach (var surviving in _cache.Values)
        {
            bool rebuild = false;
            foreach (var layer in surviving.Layers)
            {
                if (_affectedPages.Contains(layer.Page))
                {
                    rebuild = true;
                    break;
                }
            }

            if (!rebuild)
            {
                continue;
            }

            int verticesPerPass = surviving.Geometry.VerticesPerPass;
            for (int slot = 0; slot < surviving.Layers.Length; slot++)
            {
                if (_affectedPages.Contains(surviving.Layers[slot].Page))
                {
                    // A re-appended layer may land on a different page of the same batch key, or
                    // on a newly acquired one, so the stored layer is replaced as a whole.
                    surviving.Layers[slot] = AppendLayer(surviving.Chunk, surviving.Geometry, slot, verticesPerPass);
                }
            }

            // The occlusion page follows layer 0. This assumes every surviving entry has at least
            // one layer.
            surviving.OcclusionPage = surviving.Layers[0].Page;
        }

        _emptyBatchKeys.Clear();
        foreach (var (key, pages) in _batchPages)
        {
            // The loop walks backwards so that RemoveAt does not skip the page that follows a
            // removed one.
            for (int i = pages.Count - 1; i >= 0; i--)
            {
                // Pages emptied by the reset and not refilled by a survivor go to the spare pool
                // or are destroyed.
                if (pages[i].VertexCount == 0)
                {
                    RetirePage(pages[i]);
                    pages.RemoveAt(i);
                }
            }

            if (pages.Count == 0)
            {
                _emptyBatchKeys.Add(key);
            }
        }

        // Empty keys are gathered first and removed afterwards, because a dictionary cannot be
        // changed while it is being enumerated.
        foreach (TerrainBatchKey key in _emptyBatchKeys)
        {
            _batchPages.Remove(key);
        }
    }

    public void DestroyPages()
    {
        foreach (var page in _sparePages)
        {
            page.Destroy(_device);
        }

        _sparePages.Clear();
        foreach (var list in _batchPages.Values)
        {
            foreach (var page in list)
            {
                page.Destroy(_device);
            }
        }
    }

    public void Clear()
    {
        // This only drops the page lists. It does not destroy the pages or return them to the
        // spare pool.
        _batchPages.Clear();
    }
}

internal readonly record struct TerrainChunkKey(
    long X,
    long Y,
    long Z,
    int Lod,
    int Smoothing = 0);

internal readonly record struct TerrainBatchKey(
    int LodExponent,
    int TileIndex,
    bool IsBase,
    bool IsDetail,
    int LayerSlot,
    long CellX,
    long CellY,
    long CellZ)
{
    /// <summary>
    /// Width of one batch cell in metres. Chunk positions are in render units of 4096 per metre.
    /// </summary>
    public const int BatchCellMetres = 2048;

    public static TerrainBatchKey For(in TerrainChunk chunk, in TerrainChunkLayer layer, int layerSlot)
    {
        // One cell spans 2048 × 4096 = 8,388,608 render units. Math.Floor keeps negative positions
        // in their own cells, so a position of -1 falls in cell -1, not cell 0.
        double cell = BatchCellMetres * 4096d;
        return new TerrainBatchKey(
            chunk.LodExponent,
            layer.TileIndex,
            layer.IsBase,
            layer.IsDetail,
            layerSlot,
            (long)Math.Floor(chunk.Position.X / cell),
            (long)Math.Floor(chunk.Position.Y / cell),
            (long)Math.Floor(chunk.Position.Z / cell));
    }
}

internal readonly record struct TerrainBatchedLayer(
    TerrainBatchPage Page,
    MeshDrawRange Range,
    int TriangleCount,
    int VertexCount);

internal sealed class TerrainChunkEntry(TerrainChunk chunk, TerrainChunkGeometry geometry)
{
    public TerrainChunk Chunk { get; } = chunk;

    public TerrainChunkGeometry Geometry { get; } = geometry;

    public TerrainBatchedLayer[] Layers { get; set; } = Array.Empty<TerrainBatchedLayer>();

    public MeshHandle DirectMesh { get; set; }

    public int ArenaSlot { get; set; } = -1;

    /// <summary>
    /// Page index buffer used by its per-frame software minimum-Z pass. Base detail layers vary
    /// in triangle count across a moving budget frontier, but every generated layer covers the
    /// same footprint. Its shared batch remains renderable if a trim removes this entry.
    /// </summary>
    public TerrainBatchPage? OcclusionPage { get; set; }

    public long LastUsedFrame { get; set; }

    public bool Evicted { get; set; }
}
