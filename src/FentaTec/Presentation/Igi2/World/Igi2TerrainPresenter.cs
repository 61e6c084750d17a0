using System.Runtime.InteropServices;

using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

using FentaTec.Formats.World;

using FentaTec.Game.Igi2.World;
using FentaTec.Game.World;

using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi2.World;

/// <summary>
/// One IGI 2 terrain surface, either uploaded once in chunks or tessellated every frame and
/// streamed to the device.
/// </summary>
/// <remarks>
/// <para>A chunk holds at most <see cref="MaximumIndicesPerChunk"/> indices, its vertices stored
/// relative to the centre of its tile. Without a level of detail every chunk is uploaded once at
/// construction; with one, every tile is tessellated against the view each frame and streamed
/// into meshes taken from a pool of <see cref="ChunkPoolSlots"/> slots cycled per frame.</para>
///
/// <para>The ground is drawn in three passes: the base layers with depth written, the overlay
/// layers blended with depth equal, then the lightmap added on top.</para>
/// </remarks>
public sealed class Igi2TerrainPresenter : ITerrainPresenter
{
    /// <summary>The log category the terrain presenter reports construction under.</summary>
    public const string LogCategory = "igi2.terrain";

    /// <summary>
    /// The most indices one chunk holds before another is started.
    /// </summary>
    public const int MaximumIndicesPerChunk = 9999;

    /// <summary>
    /// How many pools of streamed meshes are cycled, one per frame, so that a frame does not
    /// rewrite a mesh the frame before may still be read from.
    /// </summary>
    public const int ChunkPoolSlots = 3;

    private readonly IGraphicsDevice _device;
    private readonly Igi2TerrainLodSettings _settings;

    private readonly bool _tessellates;
    private readonly List<Chunk> _chunks = [];
    private readonly List<Tile> _tiles = [];
    private readonly List<TextureHandle> _lightmaps = [];
    private readonly Igi2EditableTerrain? _editable;

    private readonly List<MeshHandle>[] _pools =
        [.. Enumerable.Range(0, ChunkPoolSlots).Select(_ => new List<MeshHandle>())];
    private int _poolSlot;
    private int _poolUsed;

    private bool _disposed;

    /// <summary>
    /// Uploads one surface using its own <see cref="Igi2TerrainSurface.Materials"/> resolutions.
    /// </summary>
    public Igi2TerrainPresenter(
        IGraphicsDevice device,
        Igi2TerrainSurface surface,
        Func<string, TextureHandle> textures,
        IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(textures);

        _device = device;

        var log = logger ?? NullLogger.Instance;
        foreach (var tile in surface.Tiles)
        {
            var mesh = Igi2TerrainMesh.Build(tile, surface.Materials, surface.Discards);
            foreach (var pass in mesh.Passes)
            {
                // A pass whose material has no entry in the table is not uploaded at all.
                if (!surface.Materials.TryGetValue(pass.MaterialId, out var task))
                {
                    continue;
                }

                Upload(
                    mesh,
                    pass,
                    tile.Centre,
                    textures(task.Texture),
                    textures(task.DetailTexture));
            }

            var lightmap = CreateLightmap(device, tile);
            if (lightmap.IsValid)
            {
                // A tile without a lightmap gets no lightmap chunks, so its ground is drawn
                // without one.
                UploadLightmap(mesh, tile, lightmap);
                _lightmaps.Add(lightmap);
            }
        }

        // Every chunk holds whole triangles, so the sum of indices divides by three exactly.
        TriangleCount = _chunks.Sum(c => c.IndexCount) / 3;
        ChunkCount = _chunks.Count;

        log.Information(LogCategory, $"Terrain: {_chunks.Count} chunk(s), {TriangleCount} triangles.");
    }

    /// <summary>
    /// Uploads one surface with the table of level of detail it is refined against.
    /// </summary>
    /// <remarks>
    /// Each tile gets its own table over its own heights, and is drawn translated by its own
    /// centre, at the same world coordinates the static path uses.
    /// </remarks>
    public Igi2TerrainPresenter(
        IGraphicsDevice device,
        Igi2TerrainSurface surface,
        Igi2TerrainLodSettings settings,
        Func<string, TextureHandle> textures,
        IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(textures);

        _device = device;
        _settings = settings;
        _tessellates = true;

        var log = logger ?? NullLogger.Instance;
        foreach (var tile in surface.Tiles)
        {
            // Textures are resolved once per tile here, rather than every frame.
            var resolved = new Dictionary<int, (TextureHandle Diffuse, TextureHandle Detail)>();
            foreach (var (id, task) in surface.Materials)
            {
                resolved[id] = (textures(task.Texture), textures(task.DetailTexture));
            }

            _tiles.Add(new Tile(
                new Igi2TerrainLod(tile, surface.Materials, surface.Discards),
                tile.Centre,
                CreateLightmap(device, tile),
                tile.LightmapProjection(),
                resolved));
        }

        _editable = surface.Editing;
        // These handlers are removed in Dispose, so the editable surface does not keep a disposed
        // presenter alive.
        _editable.Changed += OnHeightsChanged;
        _editable.Painted += OnPainted;

        log.Information(
            LogCategory,
            $"Terrain: {_tiles.Count} tile(s) tessellated per frame, detail "
            + $"{settings.Detail}, adaption {settings.Adaption}.");
    }

    /// <summary>The writable surface this presenter is built over, for the level editor.</summary>
    public IEditableTerrain? Editable => _editable;

    /// <summary>Gets the number of triangles uploaded.</summary>
    public int TriangleCount { get; private set; }

    /// <summary>Gets the number of vertex buffers.</summary>
    public int ChunkCount { get; private set; }

    /// <summary>Gets the squares drawn last frame, zero when not tessellating.</summary>
    public int SquaresDrawn { get; private set; }

    /// <summary>Gets the squares culled last frame, zero when not tessellating.</summary>
    public int SquaresCulled { get; private set; }

    /// <summary>Gets a value indicating whether the grid is refined against the view.</summary>
    public bool IsTessellated => _tessellates;

    /// <summary>Gets a one-line description of the surface.</summary>
    public string Summary =>
        _tessellates
            ? $"{ChunkCount} chunk(s), {TriangleCount} triangles, {SquaresDrawn} squares"
            : $"{_chunks.Count} chunk(s), {TriangleCount} triangles";

    /// <summary>
    /// Draws the surface for a frame; see <see cref="ITerrainPresenter.Draw"/>.
    /// </summary>
    /// <param name="frame">The frame's camera and projection.</param>
    public void Draw(in TerrainFrame frame)
    {
        // A disposed presenter has freed its meshes, so drawing after Dispose throws.
        ObjectDisposedException.ThrowIf(_disposed, this);

        _device.SetCullMode(CullMode.CounterClockwise);
        _device.SetAlphaReference(0);
        _device.SetLightmapModulates(true);

        // The finally block resets fog, lightmap modulation and alpha reference to the values
        // other drawing relies on, even if DrawGround throws.
        try
        {
            DrawGround(in frame);
        }
        finally
        {
            // FogTarget.Scene is restored because each pass changes it.
            _device.SetFogTarget(FogTarget.Scene);
            _device.SetLightmapModulates(false);
            _device.SetAlphaReference(128);
        }
    }

    /// <summary>
    /// The lightmap is added on top, so fog treats it as additive. The other passes are treated as
    /// alpha. The scene target does both by the pass's blend: additive draws fade to black, the
    /// others to the fog colour.
    /// </summary>
    private static FogTarget FogTargetOf(ChunkPass pass) =>
        pass is ChunkPass.Lightmap ? FogTarget.Scene : FogTarget.Scene;

    private void DrawGround(in TerrainFrame frame)
    {
        if (!_tessellates)
        {
            for (var pass = 0; pass < 3; pass++)
            {
                var which = (ChunkPass)pass;
                // Only the base pass writes depth. Overlay and lightmap draw with depth equal, so
                // they land only where the base geometry already is. They must therefore produce
                // exactly the same positions as the base pass.
                _device.SetDepthState(
                    which is ChunkPass.Base ? DepthState.TestAndWrite : DepthState.TestOnly);
                _device.SetFogTarget(FogTargetOf(which));

                foreach (var chunk in _chunks)
                {
                    // Chunks are kept in one list, so each pass skips the chunks belonging to the
                    // other passes.
                    if (chunk.Pass != which || chunk.IndexCount == 0)
                    {
                        continue;
                    }

                    var modelView = frame.Camera.CreateModelView(
                        WorldScene.ToMetres(chunk.Origin),
                        Matrix3f.Identity);

                    var blend = which switch
                    {
                        ChunkPass.Base => BlendMode.Opaque,
                        ChunkPass.Overlay => BlendMode.AlphaBlend,
                        _ => BlendMode.Additive,
                    };

                    _device.DrawMesh(
                        chunk.Mesh, 0, chunk.IndexCount,
                        in modelView, chunk.Diffuse, chunk.Detail, blend);
                }
            }

            // Depth is left read-write for whatever draws after the terrain.
            _device.SetDepthState(DepthState.TestAndWrite);
            return;
        }

        // The camera is converted to terrain units, because the tessellation works in the same
        // units as the stored heights.
        var view = Igi2TerrainView.FromCamera(
            new Camera3D(WorldScene.ToUnits(frame.Camera.Position), frame.Camera.Orientation),
            frame.VerticalFieldOfView,
            frame.AspectRatio);

        // Each frame streams into the next slot of the pool, starting from its first mesh.
        _poolSlot = (_poolSlot + 1) % ChunkPoolSlots;
        // Meshes in the current slot are reused from the start. A slot is only rewritten every
        // third frame, which gives the device time to finish reading it.
        _poolUsed = 0;

        var triangles = 0;
        var drawn = 0;
        var culled = 0;
        // All tiles are tessellated before any pass is drawn, so the three passes draw the same
        // output.
        _ready.Clear();
        foreach (var tile in _tiles)
        {
            var output = tile.Lod.TessellateFrame(in view, in _settings);
            drawn += output.SquaresDrawn;
            culled += output.SquaresCulled;
            _ready.Add((
                tile,
                output,
                frame.Camera.CreateModelView(
                    WorldScene.ToMetres(tile.Centre),
                    Matrix3f.Identity)));
        }

        // The pass order follows the ChunkPass values, so reordering that enum would change the
        // draw order.
        for (var pass = 0; pass < 3; pass++)
        {
            var which = (ChunkPass)pass;
            _device.SetDepthState(
                which is ChunkPass.Base ? DepthState.TestAndWrite : DepthState.TestOnly);
            _device.SetFogTarget(FogTargetOf(which));

            foreach (var (tile, output, modelView) in _ready)
            {
                // The lightmap pass ignores the material layers and covers every ground triangle
                // once per tile.
                if (which is ChunkPass.Lightmap)
                {
                    // One pass over the whole ground, added on top of the blended layers.
                    if (tile.Lightmap.IsValid)
                    {
                        triangles += StreamLightmap(output.Mesh, tile, in modelView);
                    }

                    continue;
                }

                foreach (var layer in output.Mesh.Passes)
                {
                    if (!tile.Textures.TryGetValue(layer.MaterialId, out var texture))
                    {
                        continue;
                    }

                    var opaque = which is ChunkPass.Base;
                    // Within one layer, the base indices are drawn opaque in the first pass and
                    // the overlay indices are blended in the second.
                    var indices = opaque ? layer.BaseIndices : layer.OverlayIndices;
                    var blend = opaque ? BlendMode.Opaque : BlendMode.AlphaBlend;
                    triangles += Stream(output.Mesh, layer, indices, blend,
                        tile.Centre, texture, in modelView);
                }
            }
        }

        _device.SetDepthState(DepthState.TestAndWrite);

        _ready.Clear();
        TriangleCount = triangles;
        // In tessellating mode, ChunkCount reports how many pooled meshes this frame used, not how
        // many buffers exist.
        ChunkCount = _poolUsed;
        SquaresDrawn = drawn;
        SquaresCulled = culled;
    }

    private readonly List<(Tile Tile, Igi2TerrainTessellation Output, Matrix4f ModelView)> _ready = [];

    /// <summary>
    /// One surface's tessellation and the transform it is translated by, for a pass over all.
    /// </summary>
    private readonly record struct Tile(
        Igi2TerrainLod Lod,
        Vector3d Centre,
        TextureHandle Lightmap,
        (float X, float Y, float Z, float W) Projection,
        Dictionary<int, (TextureHandle Diffuse, TextureHandle Detail)> Textures);

    /// <summary>Lists the chunks; see <see cref="ITerrainPresenter.Describe"/>.</summary>
    /// <param name="into">The lines to append to.</param>
    public void Describe(ICollection<string> into)
    {
        ArgumentNullException.ThrowIfNull(into);

        into.Add($"igi2 terrain: {ChunkCount} chunk(s)");
        into.Add(
            _tessellates
                ? $"igi2 terrain: {TriangleCount} triangles, {SquaresDrawn} squares, {SquaresCulled} culled"
                : $"igi2 terrain: {TriangleCount} triangles, drawn without level of detail");
    }

    /// <summary>
    /// Calling Dispose a second time does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Only the tessellating constructor subscribes to these events, so only it has handlers to
        // remove.
        if (_editable is not null)
        {
            _editable.Changed -= OnHeightsChanged;
            _editable.Painted -= OnPainted;
        }

        foreach (var chunk in _chunks)
        {
            _device.DestroyMesh(chunk.Mesh);
        }

        // Every slot is destroyed, including slots that were not used in the last frame.
        foreach (var pool in _pools)
        {
            foreach (var mesh in pool)
            {
                _device.DestroyMesh(mesh);
            }

            pool.Clear();
        }

        // The lightmaps either constructor created per tile belong to this presenter alone.
        foreach (var lightmap in _lightmaps.Concat(_tiles.Select(t => t.Lightmap)))
        {
            if (lightmap.IsValid)
            {
                _device.DestroyTexture(lightmap);
            }
        }

        _lightmaps.Clear();
        _chunks.Clear();
        _tiles.Clear();
    }

    private void OnHeightsChanged(int tile, int left, int top, int right, int bottom)
    {
        // A tile number beyond the tiles held is ignored.
        if (tile < _tiles.Count)
        {
            _tiles[tile].Lod.Refresh(left, top, right, bottom);
        }
    }

    private void OnPainted(int tile, int left, int top, int right, int bottom)
    {
        if (tile < _tiles.Count)
        {
            // Painting changes only material weights, so the heights are not refreshed.
            _tiles[tile].Lod.RefreshMaterials();
        }
    }

    private void UploadLightmap(
        Igi2TerrainMesh mesh,
        Igi2TerrainTile tile,
        TextureHandle lightmap)
    {
        var projection = tile.LightmapProjection();
        var remap = new Dictionary<int, ushort>();
        var vertices = new List<Vertex3D>();
        var indices = new List<ushort>();

        // The lightmap chunks use the ground indices, so they cover the same triangles as the base
        // layers.
        var ground = mesh.GroundIndices.Span;
        for (var i = 0; i < ground.Length; i += 3)
        {
            // A chunk is closed before a triangle would overflow it, so a triangle is never split
            // across two chunks. Closing at 9999 also keeps the vertex count at or below 9999, so
            // every compact index fits in a ushort.
            if (indices.Count + 3 > MaximumIndicesPerChunk)
            {
                Store(vertices, indices, ChunkPass.Lightmap, tile.Centre, lightmap, TextureHandle.None);
                // The remap must be cleared with the buffers, because compact indices only mean
                // something within the chunk they were handed out for.
                remap.Clear();
                vertices.Clear();
                indices.Clear();
            }

            for (var corner = 0; corner < 3; corner++)
            {
                var source = ground[i + corner];
                if (!remap.TryGetValue(source, out var compact))
                {
                    // A vertex's compact index is its position in this chunk's list, so a source
                    // vertex shared by several triangles is stored once per chunk.
                    compact = (ushort)vertices.Count;
                    remap[source] = compact;
                    vertices.Add(BuildLightmapVertex(mesh, source, tile.Centre, projection));
                }

                indices.Add(compact);
            }
        }

        Store(vertices, indices, ChunkPass.Lightmap, tile.Centre, lightmap, TextureHandle.None);
    }

    private static TextureHandle CreateLightmap(IGraphicsDevice device, Igi2TerrainTile tile)
    {
        var map = tile.Lightmap;
        if (map is null)
        {
            return TextureHandle.None;
        }

        // Pixels are copied row by row, with column as the fast index, into a buffer of width
        // times height.
        var width = map.Width;
        var height = map.Height;
        var pixels = new Bgra32[width * height];

        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < width; column++)
            {
                pixels[row * width + column] = map.GetLight(column, row);
            }
        }

        return device.CreateTexture(new TextureDescription(width, height), pixels);
    }

    private static Vertex3D Build(
        Igi2TerrainMesh mesh,
        Igi2TerrainPass pass,
        int index,
        Vector3d centre)
    {
        var position = mesh.Positions[index];
        var diffuse = Igi2TerrainMesh.TextureCoordinate(pass.TextureScale, position, pass.MappingStyle);
        var detail = Igi2TerrainMesh.TextureCoordinate(pass.DetailTextureScale, position, pass.MappingStyle);
        var normal = mesh.Normals[index];
        // Weights outside zero to one are clamped before they are packed into the vertex colour.
        var weight = Math.Clamp(pass.Weights.Span[index], 0f, 1f);

        // Positions are stored relative to the tile centre and divided by 4096, so a vertex 8192
        // units east of the centre gets X = 2.0. This keeps float values small; the centre is
        // added back through the model-view transform.
        return new Vertex3D(
            new Vector3f(
                (float)((position.X - centre.X) / 4096.0),
                (float)((position.Y - centre.Y) / 4096.0),
                (float)((position.Z - centre.Z) / 4096.0)),
            normal,
            diffuse.U,
            diffuse.V,
            detail.U,
            detail.V,
            new Bgra32(Share(weight), Share(weight), Share(weight), 0xFF));
    }

    /// <summary>
    /// A layer's weight, from zero to one, written as a byte from 0 to 255.
    /// </summary>
    private static byte Share(float weight) =>
        (byte)Math.Clamp((int)MathF.Round(weight * 255f), 0, 255);

    private static Vertex3D BuildLightmapVertex(
        Igi2TerrainMesh mesh,
        int index,
        Vector3d centre,
        (float X, float Y, float Z, float W) projection)
    {
        var position = mesh.Positions[index];
        // The projection maps world X and Y linearly to lightmap coordinates, with X and Y as
        // scales and Z and W as offsets.
        var u = (float)(position.X * projection.X + projection.Z);
        var v = (float)(position.Y * projection.Y + projection.W);

        return new Vertex3D(
            new Vector3f(
                (float)((position.X - centre.X) / 4096.0),
                (float)((position.Y - centre.Y) / 4096.0),
                (float)((position.Z - centre.Z) / 4096.0)),
            mesh.Normals[index],
            u,
            v,
            0f,
            0f,
            new Bgra32(0xFF, 0xFF, 0xFF, 0xFF));
    }

    private int Stream(
        Igi2TerrainMesh mesh,
        Igi2TerrainPass pass,
        ReadOnlySpan<int> indices,
        BlendMode blend,
        Vector3d centre,
        (TextureHandle Diffuse, TextureHandle Detail) texture,
        in Matrix4f modelView)
    {
        var triangles = 0;

        // The buffers are shared by Stream and StreamLightmap and are cleared on entry. Each call
        // therefore starts a fresh chunk.
        _remap.Clear();
        _vertices.Clear();
        _compact.Clear();

        for (int i = 0; i < indices.Length; i += 3)
        {
            // The streamed path splits at the same limit as the uploaded path, so the ushort
            // indices fit here too.
            if (_compact.Count + 3 > MaximumIndicesPerChunk)
            {
                triangles += Flush(texture, blend, in modelView);
            }

            for (int corner = 0; corner < 3; corner++)
            {
                var source = indices[i + corner];
                if (!_remap.TryGetValue(source, out var compact))
                {
                    compact = (ushort)_vertices.Count;
                    _remap[source] = compact;
                    _vertices.Add(Build(mesh, pass, source, centre));
                }

                _compact.Add(compact);
            }
        }

        // The final flush draws whatever is left after the last full chunk. It returns zero when
        // nothing is left.
        return triangles + Flush(texture, blend, in modelView);
    }

    /// <summary>
    /// Where a streamed pass gathers its vertices and indices before they are flushed.
    /// </summary>
    private readonly Dictionary<int, ushort> _remap = [];
    private readonly List<Vertex3D> _vertices = [];
    private readonly List<ushort> _compact = [];

    /// <summary>
    /// Streams the lightmap pass, which covers every vertex of the ground rather than one
    /// layer's share.
    /// </summary>
    private int StreamLightmap(Igi2TerrainMesh mesh, Tile tile, in Matrix4f modelView)
    {
        var triangles = 0;
        var texture = (tile.Lightmap, TextureHandle.None);

        _remap.Clear();
        _vertices.Clear();
        _compact.Clear();

        var indices = mesh.GroundIndices.Span;
        for (var i = 0; i < indices.Length; i += 3)
        {
            if (_compact.Count + 3 > MaximumIndicesPerChunk)
            {
                triangles += Flush(texture, BlendMode.Additive, in modelView);
            }

            for (int corner = 0; corner < 3; corner++)
            {
                var source = indices[i + corner];
                if (!_remap.TryGetValue(source, out var compact))
                {
                    compact = (ushort)_vertices.Count;
                    _remap[source] = compact;
                    _vertices.Add(BuildLightmapVertex(mesh, source, tile.Centre, tile.Projection));
                }

                _compact.Add(compact);
            }
        }

        return triangles + Flush(texture, BlendMode.Additive, in modelView);
    }

    /// <summary>
    /// Takes one mesh of the current pool, uploads what has been gathered into it and draws it.
    /// </summary>
    private int Flush(
        (TextureHandle Diffuse, TextureHandle Detail) texture,
        BlendMode blend,
        in Matrix4f modelView)
    {
        // A pass with no gathered indices takes no mesh and draws nothing.
        if (_compact.Count == 0)
        {
            return 0;
        }

        var pool = _pools[_poolSlot];
        // When every mesh in this slot is already in use, the pool grows by one, sized for a full
        // chunk. The pool never shrinks before Dispose.
        if (_poolUsed == pool.Count)
        {
            pool.Add(_device.CreateMeshStorage(MaximumIndicesPerChunk, MaximumIndicesPerChunk));
        }

        // Each flush takes a different mesh, so earlier draws in the same frame are never
        // overwritten.
        var mesh = pool[_poolUsed++];
        _device.UploadMeshRange(
            mesh, 0,
            CollectionsMarshal.AsSpan(_vertices),
            0,
            CollectionsMarshal.AsSpan(_compact));
        _device.DrawMesh(mesh, 0, _compact.Count, in modelView, texture.Diffuse, texture.Detail, blend);

        // The triangle count is read before the buffers are cleared for the next chunk.
        var triangles = _compact.Count / 3;
        _remap.Clear();
        _vertices.Clear();
        _compact.Clear();

        return triangles;
    }

    private void Upload(
        Igi2TerrainMesh mesh,
        Igi2TerrainPass pass,
        Vector3d centre,
        TextureHandle diffuse,
        TextureHandle detail)
    {
        // Base and overlay indices become separate chunks, because they are drawn with different
        // depth and blend states.
        Upload(mesh, pass, pass.BaseIndices, ChunkPass.Base, centre, diffuse, detail);
        Upload(mesh, pass, pass.OverlayIndices, ChunkPass.Overlay, centre, diffuse, detail);
    }

    private void Upload(
        Igi2TerrainMesh mesh,
        Igi2TerrainPass pass,
        ReadOnlySpan<int> indices,
        ChunkPass which,
        Vector3d centre,
        TextureHandle diffuse,
        TextureHandle detail)
    {
        var remap = new Dictionary<int, ushort>();
        var vertices = new List<Vertex3D>();
        var faceIndices = new List<ushort>();

        for (int i = 0; i < indices.Length; i += 3)
        {
            if (faceIndices.Count + 3 > MaximumIndicesPerChunk)
            {
                Store(vertices, faceIndices, which, centre, diffuse, detail);
                remap.Clear();
                vertices.Clear();
                faceIndices.Clear();
            }

            for (int corner = 0; corner < 3; corner++)
            {
                var source = indices[i + corner];
                if (!remap.TryGetValue(source, out var compact))
                {
                    compact = (ushort)vertices.Count;
                    remap[source] = compact;
                    vertices.Add(Build(mesh, pass, source, centre));
                }

                faceIndices.Add(compact);
            }
        }

        Store(vertices, faceIndices, which, centre, diffuse, detail);
    }

    private void Store(
        List<Vertex3D> vertices,
        List<ushort> indices,
        ChunkPass which,
        Vector3d centre,
        TextureHandle diffuse,
        TextureHandle detail)
    {
        // An empty batch creates no mesh, so passes with no triangles leave no chunk behind.
        if (indices.Count == 0)
        {
            return;
        }

        _chunks.Add(new Chunk(
            _device.CreateMesh(vertices.ToArray(), indices.ToArray()),
            indices.Count,
            which,
            centre,
            diffuse,
            detail));
    }

    private readonly record struct Chunk(
        MeshHandle Mesh,
        int IndexCount,
        ChunkPass Pass,
        Vector3d Origin,
        TextureHandle Diffuse,
        TextureHandle Detail);

    /// <summary>
    /// The numeric order of these values is the draw order used by both paths in DrawGround.
    /// </summary>
    private enum ChunkPass
    {
        Base,
        Overlay,
        Lightmap,
    }

    void ITerrainPresenter.Draw(in TerrainFrame frame) => Draw(in frame);
}
