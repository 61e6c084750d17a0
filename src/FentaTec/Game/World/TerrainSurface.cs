using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// The resolved surface instance of a level. It holds the world's ground plus what the bare terrain
/// data doesn't reach: the tile layers that <c>Texture Modifier</c> tasks stamp onto it, the
/// <c>Discard Terrain</c> regions, the height and light bindings, and the directional sun.
/// It is built once per scene.
/// </summary>
public sealed class TerrainSurface
{
    /// <summary>The logger category this class reports its graph resolution under.</summary>
    private const string LogCategory = "Terrain";

    /// <summary>The task type that stamps a tile's material and bitmap over a square region.</summary>
    public const string TextureModifierType = "TextureModifier";

    /// <summary>The task type that discards terrain over a square region.</summary>
    public const string DiscardTerrainType = "DiscardTerrain";

    /// <summary>The default terrain material - what a tile shows where nothing stamps one over it.</summary>
    public const int BaseMaterial = 0;

    /// <summary>The material lookup scans at most this many overlapping layers.</summary>
    public const int MaximumActiveLayers = 4;

    private TerrainSurface(
        TerrainData terrain,
        TerrainTileLayer[] layers,
        TerrainDiscardRegion[] discards,
        TerrainHeightBindings heights,
        TerrainLightBindings lights,
        Vector3f? sun = null)
    {
        SunDirection = sun;
        Terrain = terrain;
        Layers = layers;
        Discards = discards;
        Heights = heights;
        Lights = lights;
    }

    public TerrainData Terrain { get; }
    public TerrainTileLayer[] Layers { get; }
    public TerrainDiscardRegion[] Discards { get; }
    public TerrainHeightBindings Heights { get; }
    public TerrainLightBindings Lights { get; }
    public Vector3f? SunDirection { get; }

    /// <summary>
    /// Resolves the terrain's tasks from its level's root. Texture modifiers that can't be bound -
    /// no position, or values the layer rejects - are skipped and counted, never given a guess:
    /// a tile stamped at the wrong place is visibly wrong on the map.
    /// </summary>
    public static TerrainSurface Build(TerrainData terrain, GameTask levelRoot, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(terrain);
        ArgumentNullException.ThrowIfNull(levelRoot);
        // A null logger is replaced so the build reports unconditionally.
        IFentaTecLogger log = logger ?? NullLogger.Instance;

        List<TerrainTileLayer> layers = [];
        int skipped = 0;
        foreach (GameTask descendant in levelRoot.Descendants())
        {
            // Only declared tasks of the texture modifier type are read; other descendants are
            // passed over.
            if (descendant is not DeclaredTask task || descendant.Type.Name != TextureModifierType)
            {
                continue;
            }
            // A modifier without a position is skipped and counted.
            if (!WorldScene.TryGetPosition(task, out Vector3d position))
            {
                skipped++;
                continue;
            }
            // Task positions are scaled by 4096 into world units before the layer is placed.
            if (!TerrainTileLayer.TryCreate(
                    new Vector3d(position.X * 4096d, position.Y * 4096d, position.Z * 4096d),
                    DeclaredTaskValues.IntStrict(task, "Level", -1),
                    DeclaredTaskValues.IntStrict(task, "Material Index", -1),
                    DeclaredTaskValues.IntStrict(task, "Bitmap ID", -1),
                    terrain.Visibility,
                    out TerrainTileLayer? layer)
                || layer is null)
            {
                skipped++;
                continue;
            }
            layers.Add(layer);
        }
        // Draw order: highest level first.
        layers.Sort(delegate(TerrainTileLayer a, TerrainTileLayer b) { return b.Level.CompareTo(a.Level); });

        // The Discard Terrain regions.
        TerrainDiscardBinding discards = TerrainDiscardBinding.Bind(terrain, levelRoot);
        // The regions are copied to an array so the surface holds a fixed set.
        TerrainDiscardRegion[] discardRegions = discards.Regions.ToArray();

        // Elevation and lightmap bindings; unresolved tasks are counted and reported below,
        // never given a guessed map.
        TerrainHeightBindings heights = TerrainHeightBindings.Bind(terrain, levelRoot);
        TerrainLightBindings lights = TerrainLightBindings.Bind(terrain, levelRoot);

        log.Information(LogCategory,
            $"Surface: {layers.Count} tile layer(s){(skipped > 0 ? $", {skipped} modifier(s) unresolved" : string.Empty)}, {discardRegions.Length} terrain discard(s){(discards.Skipped > 0 ? $", {discards.Skipped} discard(s) unresolved" : string.Empty)}, {heights.Entries.Count} heightmap binding(s){(heights.Skipped > 0 ? $", {heights.Skipped} heightmap(s) unresolved" : string.Empty)}, {lights.Entries.Count} lightmap binding(s){(lights.Skipped > 0 ? $", {lights.Skipped} lightmap(s) unresolved" : string.Empty)}, {terrain.Materials.Count} material(s), {terrain.TileMaps.Count} tile map(s).");
        // A level without directional light settings leaves the sun direction null.
        Vector3f? sun = DirectionalLightSettings.TryRead(levelRoot, out DirectionalLightSettings settings)
            ? settings.Direction
            : null;
        return new TerrainSurface(terrain, layers.ToArray(), discardRegions, heights, lights, sun);
    }

    /// <summary>
    /// The bare surface - no staged tiles, no light settings - for terrain built without a level task
    /// root.
    /// </summary>
    public static TerrainSurface Bare(TerrainData terrain)
    {
        ArgumentNullException.ThrowIfNull(terrain);
        // The bare surface has no tile layers, so every point resolves to the base material.
        return new TerrainSurface(terrain, [], [.. TerrainDiscardBinding.For(terrain).Regions], TerrainHeightBindings.For(terrain), TerrainLightBindings.For(terrain));
    }

    /// <summary>
    /// The material under a world point: the first of the layers covering it, in draw order, capped at
    /// <see cref="MaximumActiveLayers"/> overlapping layers. A point no layer covers is the base
    /// material.
    /// </summary>
    public int MaterialAt(double worldX, double worldY)
    {
        // Only layers whose square holds the point count toward the cap; layers elsewhere cost
        // nothing.
        int active = 0;
        foreach (TerrainTileLayer layer in Layers)
        {
            if (!Overlaps(layer, worldX, worldY))
            {
                continue;
            }
            if (layer.Covers(worldX, worldY))
            {
                return layer.MaterialId;
            }
            // An overlapping layer that doesn't cover the point still counts as one of the four scanned.
            active++;
            // After four overlapping layers that don't cover the point, the base material is
            // returned even if a later layer would cover it.
            if (active == MaximumActiveLayers)
            {
                break;
            }
        }
        return BaseMaterial;
    }

    /// <summary>The resolved material behind an id; an unknown id falls back to the base material.</summary>
    public bool TryGetMaterial(int materialId, out TerrainMaterial material)
        => Terrain.Materials.TryGetValue(materialId, out material) || Terrain.Materials.TryGetValue(BaseMaterial, out material);

    public override string ToString()
        => $"terrain surface, {Layers.Length} layer(s), {Discards.Length} discard(s)";

    private static bool Overlaps(TerrainTileLayer layer, double worldX, double worldY)
    {
        // A layer's square runs from its origin for twice its extent, lower edges included and
        // upper edges excluded.
        double span = 2d * layer.Extent;
        return worldX >= layer.OriginX && worldY >= layer.OriginY
            && worldX < layer.OriginX + span && worldY < layer.OriginY + span;
    }
}

/// <summary>
/// What a vertical ground ray found at its XY position: the contacted triangle's height and normal.
/// </summary>
/// <remarks>
/// The index names the triangle in the leaf's command-block order.
/// </remarks>
public readonly record struct TerrainSurfaceHit(double Height, double NormalX, double NormalY, double NormalZ, int Triangle);
