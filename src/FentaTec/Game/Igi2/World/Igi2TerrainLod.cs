using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// The adaptive tessellator over one tile tree, with the one material per distinct draw task the game itself resolves.
/// </summary>
public sealed class Igi2TerrainLod
{
    private readonly Igi2TerrainTile _tile;
    private readonly IReadOnlyDictionary<int, TerrainMaterialTask> _materials;
    private readonly Igi2TerrainHeightPyramid _bounds;
    private readonly Igi2TerrainDiscard[] _discards;
    /// <summary>
    /// Created on first use by TessellateFrame and reused on every later call. Tessellate always
    /// makes a new builder instead.
    /// </summary>
    private Igi2TerrainTessellationBuilder? _frameBuilder;

    /// <summary>Draw-task slot of each material id, or <c>-1</c> for an id with no material task.</summary>
    private readonly int[] _slotOf = new int[256];

    /// <summary>The distinct material id belonging to each draw-task slot.</summary>
    private readonly List<int> _slotMaterial = new();

    /// <param name="tile">The tile whose terrain is adapted.</param>
    /// <param name="materials">Every material task by id; faces using an absent id draw untextured.</param>
    /// <param name="discards">The areas removed from <paramref name="tile"/>'s draw, used to keep it watertight.</param>
    public Igi2TerrainLod(
        Igi2TerrainTile tile,
        IReadOnlyDictionary<int, TerrainMaterialTask> materials,
        IReadOnlyList<Igi2TerrainDiscard>? discards = null)
    {
        ArgumentNullException.ThrowIfNull(materials);
        _tile = tile;
        _materials = materials;
        _bounds = Igi2TerrainHeightPyramid.Build(tile);
        // An array passed in is used as it is. A null becomes an empty array, so IsDiscarded's
        // length check ends early.
        _discards = discards as Igi2TerrainDiscard[] ?? (discards ?? Array.Empty<Igi2TerrainDiscard>()).ToArray();

        RootSize = 1;
        while (RootSize < Math.Max(tile.Width, tile.Height)) RootSize <<= 1;
        SeamSize = tile.SeamSize;
        RefreshMaterials();
    }

    /// <summary>Rebuilds the draw-task slots from the materials in use and the materials now resolvable.</summary>
    public void RefreshMaterials()
    {
        // Every slot is reset to -1 first, so an id whose task has since gone keeps no stale slot.
        Array.Fill(_slotOf, -1);
        _slotMaterial.Clear();
        var used = new HashSet<byte>();
        for (var y = 0; y < _tile.Height; y++)
            for (var x = 0; x < _tile.Width; x++)
                used.Add(_tile.MaterialAt(x, y));
        // Ids are visited in ascending order, so slot numbers follow material id order, the same
        // order the mesh's passes use.
        foreach (var id in used.Order())
        {
            // An id with no task keeps slot -1 and is drawn untextured.
            if (!_materials.ContainsKey(id)) continue;
            _slotOf[id] = _slotMaterial.Count;
            _slotMaterial.Add(id);
        }
    }

    /// <summary>The side of every root cell, in texels: the terrain extent rounded up to a single power of two square.</summary>
    public int RootSize { get; }

    /// <summary>The vertices by which two edge-adjacent tiles share their border.</summary>
    public int SeamSize { get; }

    /// <summary>Draw-task passes a tessellation of this tile contains.</summary>
    public int PassCount => _slotMaterial.Count;

    internal Igi2TerrainTile Tile => _tile;
    internal IReadOnlyDictionary<int, TerrainMaterialTask> Materials => _materials;
    internal Igi2TerrainHeightPyramid Bounds => _bounds;
    internal int[] SlotOf => _slotOf;
    internal List<int> SlotMaterials => _slotMaterial;

    /// <summary>Adapts the tile to <paramref name="view"/> with independently reused buffers.</summary>
    /// <param name="view">Where and towards what the terrain is seen from.</param>
    /// <param name="settings">Detail and adaption, from the level's own terrain node.</param>
    public Igi2TerrainTessellation Tessellate(
        in Igi2TerrainView view,
        in Igi2TerrainLodSettings settings) =>
        new Igi2TerrainTessellationBuilder(this, reuseBuffers: false).Run(in view, in settings);

    /// <summary>Adapts the tile to <paramref name="view"/>, reusing this tile's own frame builder between calls.</summary>
    /// <param name="view">Where and towards what the terrain is seen from.</param>
    /// <param name="settings">Detail and adaption, from the level's own terrain node.</param>
    public Igi2TerrainTessellation TessellateFrame(
        in Igi2TerrainView view,
        in Igi2TerrainLodSettings settings) =>
        (_frameBuilder ??= new Igi2TerrainTessellationBuilder(this, reuseBuffers: true)).Run(in view, in settings);

    /// <summary>Describes the lod for logs and diagnostics.</summary>
    public override string ToString() =>
        $"I.G.I. 2 terrain quadtree over tile {_tile.Id}, root {RootSize}x{RootSize}, {PassCount} pass(es)";

    /// <summary>Folds a rewritten sub-rectangle of this tile back into its refinement pyramid.</summary>
    public void Refresh(int left, int top, int right, int bottom) =>
        _bounds.Update(_tile, left, top, right, bottom);

    internal double HeightAt(int x, int y) =>
        _tile.GridHeightAt(x, y);

    internal Vector3d PositionOf(int x, int y) =>
        new(EdgeX(x), EdgeY(y), HeightAt(x, y));

    /// <summary>
    /// Positions sit at texel centres. For a width of 4, a texel width of 2 and a centre at 0, x =
    /// 0 maps to -4 + 0.5 * 2 = -3.
    /// </summary>
    internal double EdgeX(int x) =>
        _tile.Centre.X - _tile.Width * _tile.TexelWidth * 0.5 + (x + 0.5) * _tile.TexelWidth;

    internal double EdgeY(int y) =>
        _tile.Centre.Y - _tile.Height * _tile.TexelHeight * 0.5 + (y + 0.5) * _tile.TexelHeight;

    /// <summary>
    /// Coordinates past the last column or row read the last texel, because RootSize can exceed the
    /// tile's extent.
    /// </summary>
    internal byte MaterialAt(int x, int y) =>
        _tile.MaterialAt(Math.Min(x, _tile.Width - 1), Math.Min(y, _tile.Height - 1));

    internal Bgra32 LightAt(int x, int y) =>
        _tile.LightAt(Math.Min(x, _tile.Width - 1), Math.Min(y, _tile.Height - 1));

    internal Vector3f NormalAt(int x, int y) =>
        _tile.NormalAt(Math.Min(x, _tile.Width - 1), Math.Min(y, _tile.Height - 1));

    /// <summary>
    /// When there are no discards, this check stops before AnyContains is called.
    /// </summary>
    internal bool IsDiscarded(double x, double y) =>
        _discards.Length != 0 && Igi2TerrainDiscard.AnyContains(_discards, x, y);
}

/// <summary>
/// The unitless dials of I.G.I. 2's quadtree, as the level's own <see cref="TerrainTask"/> stores them.
/// </summary>
/// <param name="Detail">Above which a node is subdivided unless an edge is flagged; higher keeps more vertices.</param>
/// <param name="Adaption">How strongly a flagged edge relaxes its node's roughness.</param>
public readonly record struct Igi2TerrainLodSettings(float Detail, float Adaption)
{
    /// <summary>Blend speed toward a freshly changed split's resolution.</summary>
    public const float MorphSpeed = 0.5f;

    /// <summary>Blend speed toward a freshly changed material.</summary>
    public const float MaterialMorphSpeed = 2.0f;

    /// <summary>The smallest squared edge-span length a split goes on past.</summary>
    public const float MinimumSplitEdgeLengthSquared = 4194304.0f;

    /// <summary>The steepness ratio past which <see cref="Adaption"/> stops relaxing roughness.</summary>
    public const float SteepEdgeRatio = 10.0f;

    /// <summary>The whole-number unit a morph value is quantised to before being blended.</summary>
    public const int MorphResolution = 65535;

    /// <summary>Reads the dials from the topmost <see cref="TerrainTask"/> under <paramref name="levelRoot"/>.</summary>
    /// <param name="levelRoot">The level's root task.</param>
    public static Igi2TerrainLodSettings? Read(FentaTec.Engine.Tasks.GameTask levelRoot)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        var terrain = Find(levelRoot);
        // Null means the level holds no TerrainTask.
        return terrain is null ? null : new Igi2TerrainLodSettings(terrain.Detail, terrain.Adaption);
    }

    /// <summary>The subdivision threshold a node of the given roughness is tested against this frame.</summary>
    /// <param name="roughness">Depth divided by the shallower pass count.</param>
    public float ThresholdFor(float roughness) =>
        Detail / (1.0f + MorphSpeed * roughness * Adaption);

    /// <summary>Maps one morph value to the blend actually used, run through a cosine easing curve.</summary>
    /// <param name="morph">One node's morph value, <c>0</c> at a freshly changed split's resolution and <c>1</c> at rest.</param>
    public static float MorphFraction(float morph) =>
        morph >= 1.0f ? 1.0f : (float)((1.0 - Math.Cos(morph * Math.PI)) * 0.5);

    private static FentaTec.Game.Igi2.World.TerrainTask? Find(FentaTec.Engine.Tasks.GameTask task)
    {
        // The search is depth first. Each child is tested, then its own subtree, before the next
        // sibling; the root itself is never tested.
        foreach (var child in task.Children)
        {
            if (child is FentaTec.Game.Igi2.World.TerrainTask terrain) return terrain;
            if (Find(child) is { } nested) return nested;
        }
        return null;
    }
}

/// <summary>
/// One material's share of the tessellation: its base faces, then its overlay faces drawn only within it.
/// </summary>
/// <param name="MaterialId">The material whose tile this is drawn with.</param>
/// <param name="TextureScale">The material's base texture scale, in texels at 4096.</param>
/// <param name="DetailTextureScale">The scale of its detail overlay, in the same unit.</param>
/// <param name="Indices">The base faces, then the overlay faces, one triangle per three values.</param>
/// <param name="BaseTriangleCount">How many of the leading triangles are base faces.</param>
/// <param name="Weights">One blend factor per vertex, kept in step with the shared positions.</param>
/// <param name="MappingStyle">
/// Which pair of vertex coordinates a texture coordinate is derived from, mirroring
/// <see cref="Igi2TerrainMesh.TextureCoordinate"/>.
/// </param>
public readonly record struct Igi2TerrainPass(
    int MaterialId,
    float TextureScale,
    float DetailTextureScale,
    ReadOnlyMemory<int> Indices,
    int BaseTriangleCount,
    ReadOnlyMemory<float> Weights,
    int MappingStyle = 0)
{
    /// <summary>Indices of the leading base faces, three per triangle.</summary>
    public ReadOnlySpan<int> BaseIndices => Indices.Span[..(BaseTriangleCount * 3)];

    /// <summary>Indices of the overlay faces, three per triangle.</summary>
    public ReadOnlySpan<int> OverlayIndices => Indices.Span[(BaseTriangleCount * 3)..];
}

/// <summary>
/// A tessellated I.G.I. 2 terrain tile: the shared triangle vertices, and one pass of faces per distinct material.
/// </summary>
public sealed class Igi2TerrainMesh
{
    private Igi2TerrainMesh(
        IReadOnlyList<Vector3d> positions,
        IReadOnlyList<Vector3f> normals,
        IReadOnlyList<Bgra32> lights,
        IReadOnlyList<Igi2TerrainPass> passes,
        ReadOnlyMemory<int> groundIndices,
        int width,
        int height)
    {
        Positions   = positions;
        Normals     = normals;
        Lights      = lights;
        Passes      = passes;
        GroundIndices = groundIndices;
        Width       = width;
        Height      = height;
    }

    /// <summary>
    /// Every triangle of the view-independent, whole-tile ground collision mesh, in <see cref="Positions"/> terms:
    /// two per grid cell that is not superseded, less those whose corners are all discarded.
    /// </summary>
    public ReadOnlyMemory<int> GroundIndices { get; }

    /// <summary>The shared triangle corners, one per input texel.</summary>
    public IReadOnlyList<Vector3d> Positions { get; }

    /// <summary>One unit normal per corner, for shading and collision.</summary>
    public IReadOnlyList<Vector3f> Normals { get; }

    /// <summary>One tint per corner.</summary>
    public IReadOnlyList<Bgra32> Lights { get; }

    /// <summary>One pass per distinct material, in ascending material id order.</summary>
    public IReadOnlyList<Igi2TerrainPass> Passes { get; }

    /// <summary>The corners along the tile's x axis.</summary>
    public int Width { get; }

    /// <summary>The corners along the tile's y axis.</summary>
    public int Height { get; }

    /// <summary>Every face, across both of a pass's bases, in every pass.</summary>
    public int TriangleCount => Passes.Sum(p => p.Indices.Length) / 3;

    /// <summary>The texels whose material id has no material task, drawn untextured.</summary>
    public int UncoveredSampleCount { get; private init; }

    internal static Igi2TerrainMesh Create(
        IReadOnlyList<Vector3d> positions,
        IReadOnlyList<Vector3f> normals,
        IReadOnlyList<Bgra32> lights,
        IReadOnlyList<Igi2TerrainPass> passes,
        ReadOnlyMemory<int> groundIndices,
        int width,
        int height,
        int uncovered) =>
        new(positions, normals, lights, passes, groundIndices, width, height)
        {
            UncoveredSampleCount = uncovered
        };

    /// <summary>
    /// Tessellates <paramref name="tile"/>'s whole extent into one set of faces per distinct material.
    /// </summary>
    /// <param name="tile">The tile to tessellate.</param>
    /// <param name="materials">Every material task by the id its texels name; faces of an absent id draw untextured.</param>
    /// <param name="discards">The areas removed from <paramref name="tile"/>'s drawn surface, used to keep it watertight.</param>
    public static Igi2TerrainMesh Build(
        Igi2TerrainTile tile,
        IReadOnlyDictionary<int, TerrainMaterialTask> materials,
        IReadOnlyList<Igi2TerrainDiscard>? discards = null)
    {
        ArgumentNullException.ThrowIfNull(materials);
        var width  = tile.Width;
        var height = tile.Height;
        var count  = width * height;

        var positions = new Vector3d[count];
        var normals   = new Vector3f[count];
        var lights    = new Bgra32[count];
        var material  = new byte[count];
        var discarded = new bool[count];

        var excluded = discards as Igi2TerrainDiscard[] ?? (discards ?? Array.Empty<Igi2TerrainDiscard>()).ToArray();
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Row-major index, shared by positions, normals, lights, materials and the discard
                // flags.
                var i = y * width + x;
                positions[i] = tile.PositionOf(x, y);
                normals[i]   = tile.NormalAt(x, y);
                lights[i]    = tile.LightAt(x, y);
                material[i]  = tile.MaterialAt(x, y);
                discarded[i] = excluded.Length > 0
                    && Igi2TerrainDiscard.AnyContains(excluded, positions[i].X, positions[i].Y);
            }
        }

        var passes = new List<Igi2TerrainPass>();
        // Ascending distinct ids keep Passes in material id order. An id with no task gets no pass
        // and is counted in uncovered below.
        foreach (var id in material.Distinct().Order())
        {
            if (!materials.TryGetValue(id, out var task)) continue;
            var baseIndices    = new List<int>();
            var overlayIndices = new List<int>();
            for (var y = 0; y + 1 < height; y++)
            {
                for (var x = 0; x + 1 < width; x++)
                {
                    // A superseded cell is skipped here and again in the ground loop, so drawn
                    // faces and collision stay in step.
                    if (tile.IsSuperseded(x, y, size: 1)) continue;
                    var a = y       * width + x;
                    var b = y       * width + x + 1;
                    var c = (y + 1) * width + x;
                    var d = (y + 1) * width + x + 1;

                    // A triangle touching this material joins its base faces when this is the lowest
                    // resolvable material among its corners, its overlay faces otherwise.
                    Emit(baseIndices, overlayIndices, materials, material, discarded, id, a, c, b);
                    // Both triangles of a cell share the b-c diagonal and keep the same winding as
                    // a, c, b.
                    Emit(baseIndices, overlayIndices, materials, material, discarded, id, b, c, d);
                }
            }
            // A material whose every triangle was discarded produces no pass at all.
            if (baseIndices.Count + overlayIndices.Count == 0) continue;
            var baseTriangleCount = baseIndices.Count / 3;
            // This aliases baseIndices. Appending the overlay after it puts base faces first,
            // which is what BaseTriangleCount relies on to split the two.
            var all = baseIndices;
            all.AddRange(overlayIndices);
            var weights = new float[count];
            // The weight is 1 at this material's own corners and 0 elsewhere. It covers every
            // corner of the tile and is indexed like Positions, not only the corners this pass
            // uses.
            for (var i = 0; i < count; i++) weights[i] = material[i] == id ? 1f : 0f;
            passes.Add(new Igi2TerrainPass(id, task.TextureScale, task.DetailTextureScale,
                all.ToArray(), baseTriangleCount, weights, task.MappingStyle));
        }

        var ground = new List<int>();
        for (var y = 0; y + 1 < height; y++)
        {
            for (var x = 0; x + 1 < width; x++)
            {
                if (tile.IsSuperseded(x, y, size: 1)) continue;
                var a = y       * width + x;
                var b = y       * width + x + 1;
                var c = (y + 1) * width + x;
                var d = (y + 1) * width + x + 1;
                EmitGround(ground, discarded, a, c, b);
                EmitGround(ground, discarded, b, c, d);
            }
        }

        // This counts texels, not triangles, whose id has no task.
        var uncovered = 0;
        foreach (var matId in material)
            uncovered += materials.ContainsKey(matId) ? 0 : 1;
        return new Igi2TerrainMesh(positions, normals, lights, passes, ground.ToArray(), width, height)
        {
            UncoveredSampleCount = uncovered
        };
    }

    /// <summary>A corner's texture coordinates along two of its position's axes, one repeat per
    /// <c>4096 × scale</c> units along each.</summary>
    /// <param name="scale">The material's base texture scale.</param>
    /// <param name="position">A corner's position; <paramref name="mappingStyle"/> selects which two of its axes are used.</param>
    /// <param name="mappingStyle">
    /// Which pair of vertex coordinates the texture coordinate is derived from: <c>0</c> uses x and y (the tile's map
    /// plane), <c>1</c> uses x and z, <c>2</c> uses y and z.
    /// </param>
    public static (float U, float V) TextureCoordinate(float scale, Vector3d position, int mappingStyle = 0)
    {
        // At scale 1 the texture repeats every 4096 units, so a coordinate of 8192 maps to 2.
        var repeatPerUnit = 1d / (scale * 4096.0);
        return mappingStyle switch
        {
            1       => ((float)(position.X * repeatPerUnit), (float)(position.Z * repeatPerUnit)),
            2       => ((float)(position.Y * repeatPerUnit), (float)(position.Z * repeatPerUnit)),
            _       => ((float)(position.X * repeatPerUnit), (float)(position.Y * repeatPerUnit)),
        };
    }

    /// <summary>Describes the mesh for diagnostics and trace logs.</summary>
    public override string ToString() =>
        $"I.G.I. 2 terrain mesh {Width}x{Height}, {Passes.Count} pass(es), {TriangleCount} triangles";

    /// <summary>
    /// Appends one triangle to <paramref name="id"/>'s base or overlay faces, if any of its corners uses that material
    /// and not all of its corners are discarded.
    /// </summary>
    private static void Emit(List<int> baseIndices, List<int> overlayIndices, IReadOnlyDictionary<int, TerrainMaterialTask> materials, byte[] material, bool[] discarded, byte id, int a, int b, int c)
    {
        // A triangle is dropped only when all three corners are discarded. Partly covered
        // triangles stay, so the surface runs right up to a removed area's border without a gap.
        if (discarded[a] && discarded[b] && discarded[c]) return;
        if (material[a] != id && material[b] != id && material[c] != id) return;
        // The triangle's base owner is the lowest material id among its corners that has a task.
        // Every other pass that touches it takes it as overlay, so each drawn triangle is a base
        // face in exactly one pass. Build only calls this for ids in the dictionary, so lowest
        // ends at or below id.
        var lowest = int.MaxValue;
        foreach (var corner in (ReadOnlySpan<int>)[a, b, c])
        {
            if (materials.ContainsKey(material[corner])) lowest = Math.Min(lowest, material[corner]);
        }
        var indices = lowest == id ? baseIndices : overlayIndices;
        indices.Add(a);
        indices.Add(b);
        indices.Add(c);
    }

    /// <summary>Appends one collision triangle, unless all three of its corners are discarded.</summary>
    private static void EmitGround(List<int> ground, bool[] discarded, int a, int b, int c)
    {
        // As with drawn faces, a collision triangle is dropped only when all three corners are
        // discarded.
        if (discarded[a] && discarded[b] && discarded[c]) return;
        ground.Add(a);
        ground.Add(b);
        ground.Add(c);
    }
}
