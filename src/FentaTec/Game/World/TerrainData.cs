using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Textures;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// The render-ready terrain of a level: its octree, its commands, its atlas tiles
/// and the materials and tile maps bound to them.
/// </summary>
public sealed class TerrainData : IGroundHeightField
{
    /// <summary>
    /// Heightmap, lightmaps and tiles may be null; only the other arguments are checked.
    /// </summary>
    public TerrainData(
        TerrainOctree octree,
        TerrainCommands commands,
        TerrainVisibility visibility,
        TerrainHeightmap heightmap,
        TerrainLightmaps lightmaps,
        TexAtlasFile tiles,
        IReadOnlyDictionary<int, TerrainMaterial> materials,
        IReadOnlyDictionary<int, TerrainTileMap> tileMaps,
        IReadOnlyList<string> defects)
    {
        ArgumentNullException.ThrowIfNull(octree);
        ArgumentNullException.ThrowIfNull(commands);
        ArgumentNullException.ThrowIfNull(visibility);
        ArgumentNullException.ThrowIfNull(materials);
        ArgumentNullException.ThrowIfNull(tileMaps);
        ArgumentNullException.ThrowIfNull(defects);

        Octree = octree;
        Commands = commands;
        Visibility = visibility;
        Heightmap = heightmap;
        Lightmaps = lightmaps;
        Tiles = tiles;
        Materials = materials;
        TileMaps = tileMaps;
        Defects = defects;
    }

    public TerrainOctree Octree { get; private set; }
    public TerrainCommands Commands { get; private set; }

    /// <summary>
    /// Incremented each time the geometry is replaced, so consumers can tell
    /// a replacement apart from an unchanged terrain.
    /// </summary>
    public int GeometryRevision { get; private set; }

    /// <summary>
    /// Replaces the octree and command geometry in place.
    /// </summary>
    public void ReplaceGeometry(TerrainOctree octree, TerrainCommands commands)
    {
        // Both are checked before either is assigned, so a failed call leaves the old octree and
        // commands paired.
        ArgumentNullException.ThrowIfNull(octree);
        ArgumentNullException.ThrowIfNull(commands);
        Octree = octree;
        Commands = commands;
        // The revision rises only after both fields change, so a consumer that sees a new revision
        // sees both new parts.
        GeometryRevision++;
    }
    public TerrainVisibility Visibility { get; }
    public TerrainHeightmap Heightmap { get; private set; }

    /// <summary>
    /// The resident heightmap, or a freshly created one when none was loaded.
    /// </summary>
    public TerrainHeightmap EnsureHeightmap() =>
        Heightmap ?? (Heightmap = TerrainHeightmap.Create());

    /// <summary>
    /// Visibility, lightmaps and tiles stay as constructed even after a geometry replacement.
    /// </summary>
    public TerrainLightmaps Lightmaps { get; }
    public TexAtlasFile Tiles { get; }
    public IReadOnlyDictionary<int, TerrainMaterial> Materials { get; }

    /// <summary>Tile-remap blocks by block id. See <see cref="TerrainTileMap"/>.</summary>
    public IReadOnlyDictionary<int, TerrainTileMap> TileMaps { get; }

    /// <summary>Problems in the authored files.</summary>
    public IReadOnlyList<string> Defects { get; }

    /// <summary>
    /// Usability rests only on the defect list; a terrain with defects still carries whatever data
    /// was loaded.
    /// </summary>
    public bool IsUsable => Defects.Count == 0;

    /// <summary>
    /// The block is found by the chunk's command offset in the current commands, so after
    /// ReplaceGeometry an older chunk's offset looks up the new commands.
    /// </summary>
    public bool TryGetBlock(in TerrainChunk chunk, out TerrainCommandBlock block) =>
        Commands.TryGetBlock(chunk.CommandOffset, out block);

    /// <summary>The ground surface under a world point. See <see cref="TerrainHeightQuery"/>.</summary>
    public bool TryGetGround(double x, double y, double z, double aboveUnits, out TerrainGround ground) =>
        TerrainHeightQuery.TryGetGround(this, x, y, z, aboveUnits, out ground);

    /// <summary>
    /// The write-side counterpart of <see cref="TryGetGround"/>. See
    /// <see cref="TerrainHeightQuery.TryDrop"/>.
    /// </summary>
    public bool TryDrop(double x, double y, double z, double range, bool upward, out TerrainGround ground) =>
        TerrainHeightQuery.TryDrop(this, x, y, z, range, upward, out ground);

    /// <summary>
    /// The ground struck by a terrain-only ray traced from <paramref name="from"/>
    /// towards <paramref name="target"/>.
    /// </summary>
    public bool TryTraceDescent(Vector3d from, Vector3d target, out TerrainGround ground)
    {
        ground = default;
        // Only terrain is traced; the nulls and false flags leave every other trace option at its
        // off setting.
        var request = new WorldTraceRequest(
            from, target, WorldTraceMask.Terrain, null, null, false, false, null, false);
        if (!TerrainRayTrace.TryTrace(this, request, out var hit))
            return false;
        // Only the hit height is kept; the hit's X and Y are dropped, so the caller keeps its own
        // horizontal position.
        ground = new TerrainGround(hit.Position.Z, hit.Normal.X, hit.Normal.Y, hit.Normal.Z);
        return true;
    }

    public override string ToString() =>
        IsUsable
            ? $"terrain: {Octree.Count} nodes, {Materials.Count} material(s), {TileMaps.Count} tile map(s)"
            : "terrain unusable: " + string.Join("; ", Defects);
}
