using FentaTec.Formats.World;
using FentaTec.Game.World;
using FentaTec.Core.Numerics;
using System.Runtime.InteropServices;

namespace FentaTec.Game.Igi1.World;

public sealed partial class Igi1EditableTerrain
{
    private int _savedMaskRevision;
    private IReadOnlyList<TerrainPaintLayer>? _layers;

    /// <summary>
    /// The sun's share under which an unchanged texel is too dark to tell the page's
    /// brightness by.
    /// </summary>
    private const double CalibrationFloor = 0.3;

    /// <summary>The mission file entries changed since the last save, each under its own path.</summary>
    public IReadOnlyList<(string Path, byte[] Data)> ChangedFiles(Func<string, ReadOnlyMemory<byte>?> read)
    {
        var files = ChangedGround().ToList();
        // When the heightmap bake already wrote the octree and geometry, these are not added a
        // second time.
        if (ChangedMountains() is (var ctr, var cmd)
            && !files.Any(f => f.Path == OctreeMissionPath))
        {
            files.Add((OctreeMissionPath, ctr));
            files.Add((GeometryMissionPath, cmd));
        }
        if (ChangedMasks() is { } mask)
            files.Add(mask);
        return files;
    }
    
    private List<(string Path, byte[] Data)> ChangedGround()
    {
        if (_surface.Terrain.Heightmap is not { } map || map.Revision == _savedRevision)
            return [];

        // Moved corners are baked into the octree and geometry, so the game's
        // own ground follows the heightmap.
        var moved = _grids.Where(g => g.HasMoved).ToList();
        // When the bake fails, only the heightmap itself is saved.
        if (moved.Count > 0 && Bake(moved) is { } built)
        {
            var (heightmap, ctr, cmd) = built;
            var entries = new List<(string Path, byte[] Data)>(3)
            {
                (HeightmapMissionPath, heightmap),
                (OctreeMissionPath, ctr),
                (GeometryMissionPath, cmd),
            };

            // And the lightmaps, relit over the moved ground. Optional: a mission
            // without lightmaps, or without a sun over the horizon, is saved without.
            if (_surface.Terrain.Lightmaps is { } sheet && Relight(moved) is { Count: > 0 } light)
                entries.Add((LightmapMissionPath, sheet.Write(light)));
            return entries;
        }

        return [(HeightmapMissionPath, map.Write())];
    }

    /// <summary>
    /// Rewrites the octree and geometry under the moved grids, then drops each moved
    /// corner on the rewritten ground and stores the heightmap offset that lands it
    /// where it was edited to.
    /// </summary>
    private (byte[] Heightmap, byte[] Ctr, byte[] Cmd)? Bake(List<Grid> moved)
    {
        var terrain = _surface.Terrain;
        var squares = moved.Select(g => g.Square).ToArray();

        var built = TerrainOctreeRewriter.Rewrite(
            terrain.Octree.Data, terrain.Commands.Data,
            // Only cubes that touch some moved grid's square.
            place => squares.Any(s =>
                place.CentreX + place.Extent >= s.Item1 && place.CentreX - place.Extent <= s.Item3 &&
                place.CentreY + place.Extent >= s.Item2 && place.CentreY - place.Extent <= s.Item4),
            (place, block) => Reshape(moved, place, block),
            null);
        if (built is not (var ctr, var cmd))
            return default;

        var bakedTerrain = new TerrainData(
            TerrainOctree.Read(ctr), TerrainCommands.Read(cmd), terrain.Visibility,
            null, null, null, terrain.Materials, terrain.TileMaps, []);
        // A copy, so the offsets baked for the game leave the live heightmap untouched.
        TerrainHeightmap heightmap = TerrainHeightmap.Read(terrain.Heightmap!.Write());
        var hit = default(TerrainGround);
        foreach (var grid in moved)
            for (var y = 0; y < grid.Height; y++)
                for (var x = 0; x < grid.Width; x++)
                {
                    var (column, row) = grid.SampleUnits(x, y);
                    if (!grid.TryMoved(column, row, out var moving) || moving == 0)
                        continue;

                    // The drop starts 16 m above where the corner was edited to, over 64 m.
                    var ground = (grid.BaseAt(x, y) + moving + DropLeadMetres) * (1 << 12);
                    if (!bakedTerrain.TryDrop(
                            column, row, ground, DropRangeMetres * (1 << 12), false, out hit))
                        continue;

                    // The baked ground's height above the base; the stored offset is the edit
                    // minus it, so the game's lift on top of the baked ground lands where it was
                    // edited to.
                    var ceiling = hit.Height / 4096.0 - grid.BaseAt(x, y);
                    var steps = (int)Math.Round((grid.OffsetAt(x, y) - ceiling) / MetresPerStep)
                        + 64;
                    heightmap.SetCorner(grid.Id, x, y, steps);
                }

        return (heightmap.Write(), ctr, cmd);
    }

    /// <summary>
    /// What one cube's block becomes once every moved corner has answered into it,
    /// or null where nothing in it moves.
    /// </summary>
    private static byte[]? Reshape(List<Grid> moved, TerrainNodePlace place, TerrainCommandBlock block)
    {
        if (block.IsEmpty)
            return null;
        // Unit is the size of one height step in this cube, in game units.
        var unit = place.Unit;

        var heights = new int[block.VertexCount];
        var changed = false;
        for (var i = 0; i < heights.Length; i++)
        {
            var vertex = block.Vertex(i);
            heights[i] = vertex.Z;
            var (dx, dy) = TerrainOrientation.Transform(place.Orientation, vertex.X, vertex.Y);
            var x = place.CentreX + dx * unit;
            var y = place.CentreY + dy * unit;

            foreach (var grid in moved)
            {
                if (!grid.TryMoved(x, y, out var metres))
                    continue;
                // Metres to game units, then to the cube's own height steps.
                var steps = (int)Math.Round(metres * (1 << 12) / unit);
                // Cube heights are held to -24..24 steps; the first grid covering the vertex
                // decides it.
                var level = Math.Clamp(vertex.Z + steps, -24, 24);
                if (level == vertex.Z)
                    break;
                heights[i] = level;
                changed = true;
                break;
            }
        }

        return changed ? block.WithHeights(heights, 24) : null;
    }

    /// <summary>The lightmap pages under the moved grids, relit where the sun now falls differently.</summary>
    private Dictionary<int, byte[]> Relight(List<Grid> moved)
    {
        var pages = new Dictionary<int, byte[]>();
        if (_surface.Terrain.Lightmaps is not { } sheet || _surface.SunDirection is not { } sun || sun.Z <= 0)
            return pages;

        var towards = new Vector3d(sun.X, sun.Y, sun.Z).Normalized();
        foreach (var entry in _surface.Lights.Entries)
        {
            var page = entry.Page < sheet.Pages.Count ? sheet.Pages[entry.Page] : default;
            if (page.IsEmpty)
                continue;

            foreach (var grid in moved)
            {
                var (left, top, right, bottom) = grid.Square;
                double span = entry.Span;
                if (entry.Binding.MinX > right || entry.Binding.MinX + span < left
                    || entry.Binding.MinY > bottom || entry.Binding.MinY + span < top)
                    continue;

                // Later grids edit a page already relit by earlier ones, not a fresh copy.
                var texels = pages.TryGetValue(entry.Page, out var edited) ? edited : page.Texels.ToArray();
                if (RelightPage(grid, entry, page.Size, texels, towards))
                    pages[entry.Page] = texels;
            }
        }
        return pages;
    }

    /// <summary>
    /// Shifts each texel by the change in the sun's share, scaled by the page's own
    /// brightness as told by the texels the edit left alone.
    /// </summary>
    private static bool RelightPage(
        Grid grid, TerrainLightBindings.Entry entry, int size, byte[] texels, Vector3d towards)
    {
        var texel = (double)entry.Span / size;
        var changed = new List<(int Index, double Before, double After)>();
        var ratios = new List<double>();
        for (var row = 0; row < size; row++)
            for (var column = 0; column < size; column++)
            {
                var index = row * size + column;
                var (gx, gy) = grid.GridOf(entry.Binding.MinX + column * texel, entry.Binding.MinY + row * texel);
                // Corners within one of the edge are skipped, as the slope samples one corner
                // either side; black texels are left black.
                if (gx < 1 || gy < 1 || gx > grid.Width - 2 || gy > grid.Height - 2 || texels[index] == 0)
                    continue;

                var before = SunShare(grid, gx, gy, towards, false);
                var after = SunShare(grid, gx, gy, towards, true);
                // Only a change worth at least half a byte is relit.
                if (Math.Abs(after - before) * 255 >= 0.5)
                    changed.Add((index, before, after));
                else if (before > CalibrationFloor)
                    ratios.Add(texels[index] / (255 * before));
            }

        if (changed.Count == 0)
            return false;

        ratios.Sort();
        // The median ratio of unchanged texels to their sun share, taken only with 16 or more;
        // otherwise brightness is assumed to match the sun share.
        var scale = ratios.Count >= 16 ? ratios[ratios.Count / 2] : 1.0;
        foreach (var (index, before, after) in changed)
            texels[index] = (byte)Math.Clamp(
                (int)Math.Round(texels[index] + 255 * scale * (after - before)), 1, 255);
        return true;
    }

    /// <summary>How much sun a corner takes: its slope towards the sun, or none where the ground shades it.</summary>
    private static double SunShare(Grid grid, double column, double row, Vector3d towards, bool now)
    {
        var spacing = grid.SpacingMetres;
        var dx = (grid.HeightAt(column + 1, row, now) - grid.HeightAt(column - 1, row, now)) / (2 * spacing);
        var dy = (grid.HeightAt(column, row + 1, now) - grid.HeightAt(column, row - 1, now)) / (2 * spacing);
        var lit = Vector3d.Dot(new Vector3d(-dx, -dy, 1).Normalized(), towards);
        if (lit <= 0)
            return 0;

        var flat = Math.Sqrt(towards.X * towards.X + towards.Y * towards.Y);
        if (flat > 1e-6)
        {
            // The sun ray's rise per corner stepped horizontally towards the sun.
            var rise = towards.Z / flat * spacing;
            var stepX = towards.X / flat;
            var stepY = towards.Y / flat;
            // Starts 5 cm above the ground so the corner does not shade itself.
            var start = grid.HeightAt(column, row, now) + 0.05;
            for (var i = 1; i < grid.Width; i++)
            {
                var x = column + stepX * i;
                var y = row + stepY * i;
                if (x < 0 || y < 0 || x > grid.Width - 1 || y > grid.Height - 1)
                    break;
                if (grid.HeightAt(x, y, now) > start + rise * i)
                    return 0;
            }
        }
        return lit;
    }
}
