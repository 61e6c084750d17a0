using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.World;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// The completely loaded terrain of one level: every tile in its
/// <see cref="TerrainMapTask"/>, its landscape discards and its material set.
/// </summary>
/// <remarks>
/// <para>
/// Built once per level from the task graph rather than held by the loader:
/// the task graph is the mission's truth, and the world toy, every mode that
/// needs a ground, and the terrain view all want the same assembled surface
/// rather than each re-implementing the assembly.
/// </para>
/// <para>
/// A tile's <c>XPos</c>/<c>YPos</c>/<c>WorldSize</c> are the position and the
/// span of its <b>world</b> heightmap, while the map itself carries no
/// dimensions (recovery doc §4.2). The map's own width and height give the
/// <b>sample</b> grid its heights are laid across, which is finer whenever the
/// tile carries a <c>*_w.map/.res</c> world map (§4.3).
/// </para>
/// </remarks>
public sealed class Igi2TerrainSurface
{
    /// <summary>Where the heightmaps travel in the file tree.</summary>
    public const string ArchiveResourceName = "MISSION:heightmaps/heightmaps.res";

    /// <summary>The log category.</summary>
    public const string LogCategory = "igi2.terrain";

    private Igi2TerrainSurface(
        IReadOnlyList<Igi2TerrainTile> tiles,
        IReadOnlyDictionary<int, TerrainMaterialTask> materials,
        Igi2TerrainDiscard[] discards,
        Igi2DiscardBox[] discardBoxes,
        TerrainTask terrain)
    {
        Tiles = tiles;
        Materials = materials;
        Discards = discards;
        DiscardBoxes = discardBoxes;
        Terrain = terrain;
    }

    /// <summary>
    /// The level's authored discard brushes, as they travelled in the task
    /// graph. Read by the loose-object handlers, which author their scene
    /// placements in this order and must load the same brushes the terrain
    /// tessellation suppressed.
    /// </summary>
    public Igi2DiscardBox[] DiscardBoxes { get; }

    /// <summary>
    /// Created on first access and then kept, so every caller edits the same instance.
    /// </summary>
    private Igi2EditableTerrain? _editing;

    /// <summary>
    /// This level's ground, opened for repair.
    /// </summary>
    public Igi2EditableTerrain Editing => _editing ??= new Igi2EditableTerrain(this);

    /// <summary>The tiles, in mission order.</summary>
    public IReadOnlyList<Igi2TerrainTile> Tiles { get; }

    /// <summary>The materials, by <c>MaterialId</c>.</summary>
    public IReadOnlyDictionary<int, TerrainMaterialTask> Materials { get; }

    /// <summary>The discard brushes the patch walk tessellates around.</summary>
    public Igi2TerrainDiscard[] Discards { get; }

    /// <summary>
    /// The task the tiles hang under: the level's position of reference,
    /// whose own position the tiles add. Null when the level has none.
    /// </summary>
    public TerrainTask? Terrain { get; }

    /// <summary>
    /// The level's world origin, which carries the tiles when an extent
    /// asks where a tile's own position starts, so the two cannot disagree
    /// when the reference moves. A null reference contributes no origin.
    /// </summary>
    public Vector3d Origin => Terrain?.Position ?? default;

    /// <summary>
    /// True when the level carries no terrain at all, which is the case for an
    /// URBAN level and several city zones (recovery doc §4.7).
    /// </summary>
    public bool IsEmpty => Tiles.Count == 0;

    /// <summary>
    /// True when the point lies inside any discard brush.
    /// </summary>
    public bool IsDiscarded(double x, double y) =>
        Igi2TerrainDiscard.AnyContains(Discards, x, y);

    /// <summary>
    /// The height of the authored ground under a world point, from the level's
    /// own tiles and nothing else, or null when the level has no tiles. A point
    /// no later tile covers is read, clamped, from the first tile.
    /// </summary>
    /// <remarks>
    /// This is the surface the level drew before the sky was planted. The sea
    /// reads the same ground, so it must be asked here rather than of the
    /// handlers's own collision, or the water level would answer for the trees
    /// and huts the handler has grown up on the ground.
    /// </remarks>
    public double? WaterGroundAt(double x, double y)
    {
        // No tiles means no ground at all, which the caller must treat apart from a height of
        // zero.
        if (Tiles.Count == 0)
        {
            return null;
        }

        var last = Tiles.Count - 1;
        // Walk back from the last tile so a later tile wins where tiles overlap; the loop stops at
        // index 0 without testing it, so tile 0 answers any point nothing later covers.
        while (last > 0 && !Tiles[last].CoversPoint(x, y))
        {
            last--;
        }

        var tile = Tiles[last];
        // Clamping keeps a point outside the chosen tile on its edge samples instead of reading
        // past the grid.
        var cx = Math.Clamp(tile.ColumnAt(x), 0.0, tile.Width - 1);
        var ry = Math.Clamp(tile.RowAt(y), 0.0, tile.Height - 1);
        int col = (int)cx, row = (int)ry;
        // On the last row or column the neighbour index falls back onto the same sample, so the
        // cell collapses to a flat edge instead of reading out of range.
        var x1 = Math.Min(col + 1, tile.Width - 1);
        var y1 = Math.Min(row + 1, tile.Height - 1);
        var fx = cx - col;
        var fy = ry - row;

        // The very same two faces the terrain stands on.
        double topRight = tile.Heights.GetHeight(x1, row),
               bottomLeft = tile.Heights.GetHeight(col, y1);
        // Split the cell along its anti-diagonal: this branch is the lower-right triangle, so both
        // faces share the top-right and bottom-left corners read above.
        if (1.0 - fx < fy)
        {
            var bottomRight = tile.Heights.GetHeight(x1, y1);
            // E.g. fx = 0.75, fy = 0.5: 1 - fx = 0.25 < 0.5, so this face applies, weighting
            // bottom-right against its two shared neighbours.
            return bottomRight + (topRight - bottomRight) * (1.0 - fy)
                 + (bottomLeft - bottomRight) * (1.0 - fx) + tile.BaseHeight;
        }

        var topLeft = tile.Heights.GetHeight(col, row);
        return (bottomLeft - topLeft) * fy + (topRight - topLeft) * fx + tile.BaseHeight + topLeft;
    }

    /// <summary>
    /// Assembles a level's resource maps from the archive and the handler
    /// graph, once per level load (the result is stashed against the level
    /// task's per-level extension bag rather than held by a singleton, which
    /// would pin one level's heightmaps for ever - recovery doc §4.2/§5.2).
    /// </summary>
    public static Igi2TerrainSurface Build(
        GameTask levelRoot,
        ResourceRegistry resources,
        IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(resources);

        // The surface is built at most once per root object; later calls return the cached one
        // even when handed another registry or logger.
        return PerLevel.GetValue(levelRoot, root =>
        {
            ReadOnlyMemory<byte> bytes = default;
            // A missing archive is not an error: the build goes ahead with no entries, and every
            // tile then logs that it has no height map.
            var archive = resources.TryLoad(ArchiveResourceName, out bytes)
                ? IresArchive.Read(bytes) : null;
            return Build(root, archive, logger);
        });
    }

    /// <summary>
    /// Assembles a level's resource maps from an already-loaded archive.
    /// </summary>
    public static Igi2TerrainSurface Build(
        GameTask levelRoot,
        IresArchive? heightmaps,
        IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        var log = logger ?? NullLogger.Instance;

        var tiles = new List<Igi2TerrainTile>();
        var materials = new Dictionary<int, TerrainMaterialTask>();
        var discards = new List<Igi2TerrainDiscard>();
        var discardBrushes = new List<DiscardTask>();
        TerrainTask? terrain = null;
        var byName = new Dictionary<string, IresEntry>(StringComparer.OrdinalIgnoreCase);
        // Entries are keyed by bare name, ignoring case; a later entry with the same bare name
        // replaces an earlier one.
        foreach (var entry in heightmaps?.Entries ?? [])
        {
            byName[BareName(entry.Name)] = entry;
        }

        foreach (var node in levelRoot.Descendants())
        {
            switch (node)
            {
                // Only the first terrain task met in the walk becomes the level's reference; later
                // ones are ignored here.
                case TerrainTask t when terrain is null:
                    terrain = t;
                    break;
                case TerrainMaterialTask m:
                    // The first material with a given id wins; duplicates are dropped without a
                    // warning.
                    materials.TryAdd(m.MaterialId, m);
                    break;
                // A map task that fails to load falls through the switch and adds nothing, so tile
                // order is mission order minus the failures.
                case TerrainMapTask map when TryLoad(map, byName, log, out Igi2TerrainTile tile):
                    tiles.Add(tile);
                    break;
                case DiscardTask d:
                    discards.Add(d.Region);
                    discardBrushes.Add(d);
                    break;
            }
        }

        // Runs after every tile is gathered, since each tile's links depend on the tiles before
        // and after it.
        BindSubmaps(tiles);

        log.Information(LogCategory, $"Terrain: {tiles.Count} tile(s), {materials.Count} material(s), {discards.Count} discard(s).");
        // The discard boxes are placed against the same origin the surface later reports through
        // Origin.
        var origin = terrain?.Position ?? default;
        return new Igi2TerrainSurface(
            tiles, materials, discards.ToArray(),
            discardBrushes.Select(d => Igi2DiscardBox.From(d, origin)).ToArray(), terrain);
    }

    /// <summary>
    /// Records below every tile its mesh overlaps at a resolution no finer than its
    /// own, so the patch walk can stand the overlapped cells down and surface the
    /// superseded tile under the fine one wherever the fine one does not cover.
    /// </summary>
    private static void BindSubmaps(List<Igi2TerrainTile> tiles)
    {
        for (var index = 0; index < tiles.Count; index++)
        {
            var below = new List<Igi2TerrainExtent>();
            for (var other = index + 1; other < tiles.Count; other++)
            {
                // Only later tiles whose texel is no wider than this one, that is at least as
                // fine, are recorded below it; no overlap test is made here.
                if (tiles[other].TexelWidth <= tiles[index].TexelWidth)
                {
                    below.Add(tiles[other].Extent);
                }
            }

            // Tile records are replaced with copies, so the list must be written back at the index
            // rather than the earlier value kept.
            tiles[index] = tiles[index] with { Submaps = below };
        }

        // And the earlier tiles each one touches and may stand down for, in mission order.
        for (var index = 0; index < tiles.Count; index++)
        {
            List<Igi2TerrainTile>? above = null;
            for (var other = 0; other < index; other++)
            {
                var extent = tiles[index].Extent;
                // Unlike the pass above, a host must both be no finer than this tile and touch its
                // extent.
                if (tiles[index].TexelWidth <= tiles[other].TexelWidth
                    && tiles[other].Extent.Touches(extent.Left, extent.Top, extent.Right, extent.Bottom))
                {
                    (above ??= []).Add(tiles[other]);
                }
            }

            // Tiles with no host keep whatever Hosts they were built with instead of an empty
            // list.
            if (above is not null)
            {
                tiles[index] = tiles[index] with { Hosts = above };
            }
        }
    }

    private static bool TryLoad(
        TerrainMapTask map,
        IReadOnlyDictionary<string, IresEntry> byName,
        IFentaTecLogger log,
        out Igi2TerrainTile tile)
    {
        tile = default!;
        // A tile without heights is dropped entirely, since its sample grid defines every other
        // size.
        if (!TryRead(byName, map.HeightMapResource, out Igi2TerrainMap? heights))
        {
            log.Warning(LogCategory, $"Terrain tile {map.MapId} has no height map; it is not drawn.");
            return false;
        }

        // WorldSize is 4096 heightmap units to the cell on every tile.
        double stepX = map.WorldWidth * 4096.0 / heights.Width;
        double stepY = map.WorldHeight * 4096.0 / heights.Height;

        // Material and light maps are optional; a missing one leaves the out value null, which
        // Matching then rejects.
        TryRead(byName, map.MaterialMapResource, out Igi2TerrainMap? material);
        TryRead(byName, map.LightMapResource, out Igi2TerrainMap? lights);

        tile = new Igi2TerrainTile(
            map.MapId, map.Position, stepX, stepY, heights.Width, heights.Height,
            heights,
            BaseHeightOf(map),
            Matching(material, heights) ? material : null,
            Matching(lights, heights) ? lights : null,
            Array.Empty<Igi2TerrainExtent>())
        {
            WorldWidth = map.WorldWidth,
            WorldHeight = map.WorldHeight,
            HeightEntry = BareName(map.HeightMapResource),
            MaterialEntry = Matching(material, heights) ? BareName(map.MaterialMapResource) : null,
            TerrainOrigin = TerrainOf(map)?.Position ?? default,
        };
        return true;
    }

    /// <summary>
    /// The height the tile is stood on: the <c>MapPosZ</c> of the position of
    /// reference the tile hangs under, or zero where the mission named none
    /// (recovery doc §6.2).
    /// </summary>
    private static double BaseHeightOf(TerrainMapTask map) => TerrainOf(map)?.Position.Z ?? 0.0;

    /// <summary>The terrain task a tile hangs under, or null.</summary>
    private static TerrainTask? TerrainOf(TerrainMapTask map)
    {
        // The search starts at the parent, so the nearest enclosing terrain task wins.
        for (GameTask? node = map.Parent; node is not null; node = node.Parent)
        {
            if (node is TerrainTask t)
            {
                return t;
            }
        }

        return null;
    }

    /// <summary>
    /// An auxiliary map only replaces the synthesised default where it matches
    /// the height map's own size.
    /// </summary>
    private static bool Matching(Igi2TerrainMap? map, Igi2TerrainMap heights) =>
        map is not null && map.Width == heights.Width && map.Height == heights.Height;

    private static bool TryRead(
        IReadOnlyDictionary<string, IresEntry> byName, string resource, [NotNullWhen(true)] out Igi2TerrainMap? map)
    {
        map = null;
        if (!byName.TryGetValue(BareName(resource), out IresEntry? entry))
        {
            return false;
        }

        // The entry was found, so the result is reported as true even though the map is parsed
        // from whatever bytes it holds.
        map = Igi2TerrainMap.Read(entry.Data);
        return true;
    }

    /// <summary>A resource path reduced to its bare entry name.</summary>
    private static string BareName(string name)
    {
        // Both slash kinds are handled, since resource paths may use either separator.
        int slash = name.LastIndexOfAny(['/', '\\']);
        return slash < 0 ? name : name[(slash + 1)..];
    }

    public override string ToString() =>
        $"I.G.I. 2 terrain, {Tiles.Count} tile(s), {Materials.Count} material(s), {Discards.Length} discard(s)";

    // The cache key is the task the surface hangs under (the level root), not
    // the registry: the level's tasks and resources are created together and
    // dropped together, so a per-level table fits both, and a level's resource
    // maps are not pinned for the rest of the process.
    private static readonly ConditionalWeakTable<GameTask, Igi2TerrainSurface> PerLevel = new();
}
