/*
 * Wraps loaded terrain tiles as editable height grids and per-cell material maps, and answers
 * height queries over them. It raises events when heights or paint change, and packs edited tiles
 * back into the heightmap archive. Each tile becomes a private Grid that converts between metres
 * and the tile's integer units (4096 per metre). Each Grid also remembers the height and material
 * revisions seen at load or at the last MarkSaved, which is how ChangedFiles picks the tiles to
 * write. Paint records every cell it alters, and SetPaint writes such records back in either
 * direction.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.World;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// The live, editable terrain — a backend service that knows nothing of how it is drawn. Each
/// height tile is an independent grid with its own millimetre resolution, all sharing the same
/// metre grid, so two tiles meet exactly. The real value is <c>Base + sample</c>
/// (<c>C igiFile::GetWorldHeight</c>).
/// </summary>
public sealed class Igi2EditableTerrain : IEditableTerrain
{
    /// <summary>
    /// Arguments are the grid's index in Grids, then the left, top, right and bottom cell bounds
    /// passed to Refresh.
    /// </summary>
    public event Action<int, int, int, int, int>? Changed;

    private readonly Grid[] _grids;
    private readonly IReadOnlyDictionary<int, TerrainMaterialTask> _materials;

    internal Igi2EditableTerrain(Igi2TerrainSurface surface)
    {
        // The position in this array becomes the grid's Index, which events and paint cells use to
        // name a tile.
        _grids = surface.Tiles.Select((tile, index) => new Grid(tile, index)).ToArray();
        _materials = surface.Materials;
    }

    public IReadOnlyList<ITerrainHeightGrid> Grids => _grids;

    public bool TryGetHeight(double xMetres, double yMetres, out double zMetres)
    {
        // Walks from the last grid to the first, so where tiles overlap the later tile answers.
        for (var i = _grids.Length - 1; i >= 0; i--)
            if (TerrainHeightGrids.TrySample(_grids[i], xMetres, yMetres, out zMetres))
                return true;

        zMetres = 0;
        return false;
    }

    public void Refresh(ITerrainHeightGrid grid, int left, int top, int right, int bottom)
    {
        // The ReferenceEquals check drops a Grid that belongs to another terrain but happens to
        // carry a valid index here.
        if (grid is Grid tile && tile.Index < _grids.Length && ReferenceEquals(_grids[tile.Index], tile))
            Changed?.Invoke(tile.Index, left, top, right, bottom);
    }

    public IReadOnlyList<(string Path, byte[] Data)> ChangedFiles(
        Func<string, ReadOnlyMemory<byte>?> read)
    {
        ArgumentNullException.ThrowIfNull(read);
        // Keyed by entry name, ignoring case; if two tiles name the same entry, the later tile's
        // bytes replace the earlier.
        var changed = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var grid in _grids)
        {
            if (grid.IsChanged && grid.Tile.HeightEntry is { } name)
                changed[name] = grid.Tile.Heights.Write();
            if (grid.IsPainted && grid.Tile.MaterialEntry is { } material && grid.Tile.Materials is { } map)
                changed[material] = map.Write();
        }

        var container = ArchiveMissionPath;
        // Returns nothing when no tile is dirty or the caller cannot supply the archive bytes.
        if (changed.Count == 0 || read(container) is not { } bytes)
            return [];

        // Matches each archive entry to a changed body by the file-name part of its path only;
        // entries with no match get null.
        var archive = IresArchive.Read(bytes).WithBodies(entry =>
            changed.TryGetValue(Path.GetFileName(entry.Name), out var body) ? body : default(ReadOnlyMemory<byte>?));
        var entries = new List<IresWriter.Entry>(
            archive.Entries.Select(entry => new IresWriter.Entry(entry.Name, entry.Kind, entry.Data)));
        var written = IresWriter.Write(entries, 4);
        // The whole rebuilt archive comes back as a single file under the container path.
        return [(container, written)];
    }

    public void MarkSaved()
    {
        foreach (var grid in _grids)
            grid.MarkSaved();
    }

    /// <summary>the <c>dat</c> ILFF archive that holds the authored <c>*.map</c> files (Package.cpp)</summary>
    private static string ArchiveMissionPath
    {
        get
        {
            const string uri = "MISSION:heightmaps/heightmaps.res";
            // Drops everything up to and including the colon, giving "heightmaps/heightmaps.res".
            return uri[(uri.IndexOf(':') + 1)..];
        }
    }

    // ===== terrain painting (C igiExEditor: a terrain material painted per cell) =======

    public event Action<int, int, int, int, int>? Painted;

    private IReadOnlyList<TerrainPaintLayer>? _paintLayers;
    /// <summary>
    /// Built on first access and cached for the life of this object.
    /// </summary>
    public IReadOnlyList<TerrainPaintLayer> PaintLayers => _paintLayers ??= Layers();

    /// <summary>Paints in a disc. With <paramref name="lay"/> set it lays the layer's material over the whole disc; otherwise it restores the loaded material where the cell holds the layer's material.</summary>
    public void Paint(int layer, double xMetres, double yMetres, double radiusMetres, bool lay,
        System.Collections.Generic.ICollection<TerrainPaintCell> changed)
    {
        ArgumentNullException.ThrowIfNull(changed);
        // The unsigned comparison rejects a negative or too-large layer index in one test.
        if ((uint)layer >= (uint)PaintLayers.Count) return;
        // Narrowed to a byte, matching the byte that SetMaterial stores per cell.
        var material = (byte)PaintLayers[layer].MaterialId;
        foreach (var grid in _grids)
        {
            if (grid.Tile.Materials is not { } map)
                continue;
            // Maps the corners of the disc's bounding square into fractional cell coordinates of
            // this grid.
            var (x0, y0) = grid.ToGrid(xMetres - radiusMetres, yMetres - radiusMetres);
            var (x1, y1) = grid.ToGrid(xMetres + radiusMetres, yMetres + radiusMetres);
            // Min/Max keep the bounds ordered even if the conversion flips an axis, Floor/Ceiling
            // widen to whole cells, and clamping keeps them inside the grid. For example, centre
            // 10 m, radius 1 m, SampleX(0) = 0 and TexelWidth 4096 give columns 9 to 11. A disc
            // outside the grid leaves left above right, so the loops do nothing.
            var left = Math.Max(0, (int)Math.Floor(Math.Min(x0, x1)));
            var right = Math.Min(grid.Width - 1, (int)Math.Ceiling(Math.Max(x0, x1)));
            var top = Math.Max(0, (int)Math.Floor(Math.Min(y0, y1)));
            var bottom = Math.Min(grid.Height - 1, (int)Math.Ceiling(Math.Max(y0, y1)));
            var before = changed.Count;
            for (var y = top; y <= bottom; y++)
                for (var x = left; x <= right; x++)
                {
                    var (wx, wy) = grid.SampleMetres(x, y);
                    // Squared distances skip the square root; a cell counts only if its sample
                    // point lies within the radius.
                    if ((wx - xMetres) * (wx - xMetres) + (wy - yMetres) * (wy - yMetres) > radiusMetres * radiusMetres)
                        continue;
                    var current = map.GetMaterial(x, y);
                    // Erasing reads the snapshot taken at load, which is stored row by row with
                    // the map's width as the stride.
                    var after = lay ? material : Loaded(grid)[y * map.Width + x];
                    // Skips cells that would not change, and when erasing leaves alone any cell
                    // not currently holding this layer's material.
                    if (after == current || (!lay && current != material))
                        continue;
                    map.SetMaterial(x, y, after);
                    changed.Add(new TerrainPaintCell(grid.Index, x, y, current, after));
                }
            // Fires once per touched grid, with the clamped bounding box of the whole disc rather
            // than of the changed cells.
            if (changed.Count > before)
                Painted?.Invoke(grid.Index, left, top, right, bottom);
        }
    }

    /// <summary>Writes a recorded run of cells (both before and after, for undo and for replay).</summary>
    public void SetPaint(System.Collections.Generic.IEnumerable<TerrainPaintCell> cells, bool after)
    {
        ArgumentNullException.ThrowIfNull(cells);
        // Per grid, a running box (left, top, right, bottom) of the cells written.
        var changed = new Dictionary<int, (int, int, int, int)>();
        foreach (var cell in cells)
        {
            if ((uint)cell.Grid >= (uint)_grids.Length) continue;
            var map = _grids[cell.Grid].Tile.Materials;
            if (map is null) continue;
            // Cells are written in the order given, so a cell listed twice ends with its last
            // record's value.
            map.SetMaterial(cell.X, cell.Y, (byte)(after ? cell.After : cell.Before));
            changed[cell.Grid] = changed.TryGetValue(cell.Grid, out var box)
                ? (Math.Min(box.Item1, cell.X), Math.Min(box.Item2, cell.Y), Math.Max(box.Item3, cell.X), Math.Max(box.Item4, cell.Y))
                : (cell.X, cell.Y, cell.X, cell.Y);
        }
        // Events come only after every cell has been written, one per grid.
        foreach (var (index, (left, top, right, bottom)) in changed)
            Painted?.Invoke(index, left, top, right, bottom);
    }

    private static byte[] Loaded(Grid grid) => grid.LoadedMaterials;

    /// <summary>One layer per terrain material, ordered by material id, each spanning the grids that carry a material map.</summary>
    private TerrainPaintLayer[] Layers()
    {
        var grids = _grids.Where(g => g.Tile.Materials is not null).ToArray();
        if (grids.Length == 0) return [];
        const double Unit = 4096; // the game stores the terrain in 4096 units per metre (igiGameDataEditor.cpp)
        // The extent, in metres, covering every grid that has a material map. For example,
        // SampleX(0) = 40960 gives 10 m.
        var minX = grids.Min(g => g.Tile.SampleX(0)) / Unit;
        var minY = grids.Min(g => g.Tile.SampleY(0)) / Unit;
        var maxX = grids.Max(g => g.Tile.SampleX(g.Width - 1)) / Unit;
        var maxY = grids.Max(g => g.Tile.SampleY(g.Height - 1)) / Unit;
        // The finest texel width among those grids becomes the cell size.
        var cell = grids.Min(g => g.Tile.TexelWidth) / Unit;
        // A layer's index is its position in material-id order, not the id itself; Paint uses the
        // index to look up MaterialId.
        return _materials.Values
            .OrderBy(m => m.MaterialId)
            .Select((material, index) => new TerrainPaintLayer(
                index,
                string.Create(CultureInfo.InvariantCulture,
                    $"Material {material.MaterialId}  •  {(material.Texture.Length == 0 ? "untextured" : Path.GetFileNameWithoutExtension(material.Texture))}"),
                material.MaterialId,
                minX, minY, maxX, maxY, cell))
            .ToArray();
    }

    private sealed class Grid : ITerrainHeightGrid
    {
        public Grid(Igi2TerrainTile tile, int index)
        {
            // Baselines for IsChanged and IsPainted. A tile without a material map gets revision 0
            // and an empty snapshot.
            _savedRevision = tile.Heights.Revision;
            _savedMaterials = tile.Materials?.Revision ?? 0;
            // A copy of the samples, so later painting leaves the erase baseline untouched.
            _loadedMaterials = tile.Materials?.Samples.ToArray() ?? [];
            Tile = tile;
            Index = index;
        }

        public Igi2TerrainTile Tile { get; }
        public int Index { get; }
        public string Name => Tile.HeightEntry ?? $"tile {Tile.Id}";
        public int Width => Tile.Width;
        public int Height => Tile.Height;

        public bool IsChanged => Tile.Heights.Revision != _savedRevision;
        public bool IsPainted => (Tile.Materials?.Revision ?? 0) != _savedMaterials;

        /// <summary>the materials this session loaded (baseline for Shift-paint)</summary>
        public byte[] LoadedMaterials => _loadedMaterials;

        /// <summary>
        /// Converts a sample position from units to metres, for example 8192 units to 2 m.
        /// </summary>
        public (double, double) SampleMetres(int x, int y) =>
            (Tile.SampleX(x) / 4096.0, Tile.SampleY(y) / 4096.0);

        /// <summary>
        /// The inverse of SampleMetres, giving fractional cells. For example, 3 m with SampleX(0) =
        /// 4096 and TexelWidth 2048 gives (12288 − 4096) / 2048 = 4.
        /// </summary>
        public (double, double) ToGrid(double xMetres, double yMetres) =>
            ((xMetres * 4096 - Tile.SampleX(0)) / Tile.TexelWidth, (yMetres * 4096 - Tile.SampleY(0)) / Tile.TexelHeight);

        public double GetHeight(int x, int y) => Tile.HeightAt(x, y) / 4096.0;

        /// <summary>
        /// Stores the height relative to BaseHeight. For example, 1 m with a base of 1024 stores
        /// 3072.
        /// </summary>
        public void SetHeight(int x, int y, double zMetres) =>
            Tile.Heights.SetHeight(x, y, (float)(zMetres * 4096.0 - Tile.BaseHeight));

        public void MarkSaved()
        {
            // Takes the current revisions as the new clean state, so ChangedFiles skips this tile
            // until it is edited again.
            _savedRevision = Tile.Heights.Revision;
            _savedMaterials = Tile.Materials?.Revision ?? 0;
        }

        private int _savedRevision;
        private int _savedMaterials;

        /// <summary>the material map as loaded from the archive</summary>
        private readonly byte[] _loadedMaterials;
    }
}
