using System.Globalization;
using System.Runtime.CompilerServices;
using FentaTec.Core.Threading;
using FentaTec.Formats.World;
using FentaTec.Game.World;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Textures;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// The heightmap grids a mission carries, shared by every editor opened over the
/// same terrain surface, so a grid opened in two editors is one grid.
/// </summary>
public sealed partial class Igi1EditableTerrain : IEditableTerrain
{
    /// <summary>How far above the expected ground a corner's re-drop starts.</summary>
    private const double DropLeadMetres = 16.0;
    /// <summary>
    /// How far below the re-drop's start a baked corner's ground is looked for.
    /// </summary>
    private const double DropRangeMetres = 64.0;
    /// <summary>
    /// Keyed weakly on the surface, so the shared editor lives only as long as its terrain does.
    /// </summary>
    private static readonly ConditionalWeakTable<TerrainSurface, Igi1EditableTerrain> Opened = new();
    private static readonly KeyValuePair<string, string>[] HeightMapDeclaration =
    [
        new("Position", "ObjectPos"), new("Level", "Int32"), new("Size", "Int32"),
        new("isEdit", "bool8"), new("Bitmap ID", "Int32"), new("NORMALSMOOTH", "Int32"),
        new("BLURSMOOTH", "Int32"),
    ];

    private Igi1EditableTerrain(TerrainSurface surface)
    {
        _surface = surface;
        var map = surface.Terrain.Heightmap;
        // One grid per bitmap id: a bitmap bound by several entries is edited once, through its
        // first entry. Grids are held in id order, and lookups walk them from the end, so the
        // highest id answers where grids overlap.
        _grids = map is null ? [] : surface.Heights.Entries
            .GroupBy(e => e.BitmapId)
            .Select(g => g.First())
            .OrderBy(e => e.BitmapId)
            .Select(e => new Grid(this, map, e))
            .ToList();
        // Without a heightmap the saved revision is 0, matching what ChangedGround compares
        // against.
        _savedRevision = map?.Revision ?? 0;
    }

    /// <summary>
    /// How far a corner may move from its loaded level per corner of distance from
    /// its grid's edge, so the edges stay where the neighbouring ground is.
    /// </summary>
    private const double EdgeSlopeMetres = 1;

    /// <summary>How far an edit may lift or sink the ground from its original shape, in metres.</summary>
    public const double MostRaise = 3.9375;
    /// <summary>
    /// A corner level is stored in steps of 1/16 m around 64, so 3.9375 m is 63 steps up and -12 m
    /// is 192 steps down.
    /// </summary>
    public const double MostSink = -12;
    private const double MetresPerStep = 1.0 / 16.0;

    /// <summary>The level and size a new heightmap area is bound with.</summary>
    private const int AreaLevel = 11;
    private const int AreaSize = 128;
    /// <summary>The entry names the terrain files are saved under in a mission.</summary>
    public const string HeightmapMissionPath = "terrain/terrain.hmp";
    public const string OctreeMissionPath = "terrain/terrain.ctr";
    public const string LightmapMissionPath = "terrain/terrain.lmp";
    public const string GeometryMissionPath = "terrain/terrain.cmd";
    private readonly TerrainSurface _surface;
    private readonly List<Grid> _grids;
    private int _savedRevision;
    private IReadOnlyList<ITerrainHeightGrid>? _allGrids;

    public event Action<double, double, double, double>? Changed;

    /// <summary>
    /// Cached until a heightmap or mountain is added or removed; each of those resets it to null.
    /// </summary>
    public IReadOnlyList<ITerrainHeightGrid> Grids => _allGrids ??=
        [.. _grids, .. _mountains];

    /// <summary>Only some of the grid is covered: outside it there are no levels to take.</summary>
    public bool IsPartial => true;

    public string LimitDescription => string.Create(CultureInfo.InvariantCulture,
        $"Project I.G.I.'s heightmap can lift the ground at most {MostRaise:0.#} m "
        + $"above its original shape and sink it {-MostSink:0} m below.");

    /// <summary>The number of edits held to the limits since the last call, heightmap and
    /// mountain alike, for the message the user sees.</summary>
    public int TakeClampCount()
    {
        // Reading the counts clears them, so each clamp is reported once.
        var n = 0;
        foreach (var grid in _grids)
            n += grid.TakeClamps();
        n += _mountainClamps;
        _mountainClamps = 0;
        return n;
    }

    /// <summary>The one editable heightmap of a terrain; every map opened over it is this object.</summary>
    public static Igi1EditableTerrain For(TerrainSurface surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        return Opened.GetValue(surface, static s => new Igi1EditableTerrain(s));
    }

    public bool TryGetHeight(double xMetres, double yMetres, out double zMetres)
    {
        // Mountains answer before heightmaps, since a heightmap under a mountain was flattened
        // into it.
        foreach (var mountain in _mountains)
            if (TerrainHeightGrids.TrySample(mountain, xMetres, yMetres, out zMetres))
                return true;
        for (var i = _grids.Count - 1; i >= 0; i--)
            if (TerrainHeightGrids.TrySample(_grids[i], xMetres, yMetres, out zMetres))
                return true;

        // Off the heightmap the ground is whatever the octree offers, measured
        // in geometry units.
        const double unitsPerMetre = 1 << 12;
        // Drops from 2^30 units over 2^31, so the drop spans the whole height range either side of
        // zero; 4096 units make a metre.
        if (TryGround(xMetres * unitsPerMetre, yMetres * unitsPerMetre, 1 << 30, 2L << 30,
                out zMetres))
        {
            zMetres /= unitsPerMetre;
            return true;
        }

        zMetres = 0;
        return false;
    }

    /// <summary>
    /// Where a ray meets the ground: the octree's own trace up to the first
    /// shaped grid the ray meets, else the grid's answer.
    /// </summary>
    public bool Raycast(
        Core.Numerics.Vector3d origin, Core.Numerics.Vector3d direction, double maximumMetres,
        out Core.Numerics.Vector3d hit)
    {
        hit = default;
        // A zero direction has no ray to follow.
        var unit = direction.Length;
        if (unit <= 0)
            return false;
        var step = direction / unit;

        var shaped = TerrainHeightGrids.March(TryShapedHeight, origin, step, maximumMetres,
            out var grid);
        // The octree is only traced as far as the shaped ground, so the nearer of the two wins.
        var reach = shaped ? (grid - origin).Length : maximumMetres;
        if (TryTraceOctree(origin, step, reach, out var built))
        {
            hit = built;
            return true;
        }

        hit = grid;
        return shaped;
    }

    private bool TryShapedHeight(double xMetres, double yMetres, out double zMetres)
    {
        foreach (var mountain in _mountains)
            if (TerrainHeightGrids.TrySample(mountain, xMetres, yMetres, out zMetres))
                return true;
        for (var i = _grids.Count - 1; i >= 0; i--)
            if (TerrainHeightGrids.TrySample(_grids[i], xMetres, yMetres, out zMetres))
                return true;
        zMetres = 0;
        return false;
    }

    private bool TryTraceOctree(
        Core.Numerics.Vector3d origin, Core.Numerics.Vector3d step, double reachMetres,
        out Core.Numerics.Vector3d hit)
    {
        hit = default;
        if (!_surface.Terrain.IsUsable)
            return false;

        // Traced in geometry units; a hit under a shaped grid is passed by and
        // the trace goes on from just beyond it.
        const double unitsPerMetre = 1 << 12;
        var from = 0.0;
        // At most 16 passes, so a ray crossing many shaped grids gives up rather than looping.
        for (var pass = 0; pass < 16 && from < reachMetres; pass++)
        {
            var start = origin + step * from;
            var end = origin + step * reachMetres;
            var request = new WorldTraceRequest(
                start * unitsPerMetre, end * unitsPerMetre,
                WorldTraceMask.Terrain, null, null, false, false, null, false);
            if (!TerrainRayTrace.TryTrace(_surface.Terrain, ref request, out var found))
                return false;

            var position = found.Position / unitsPerMetre;
            if (!TryShapedHeight(position.X, position.Y, out _))
            {
                hit = position;
                return true;
            }

            // Restarts 5 cm past the hit so the same hit is not found again.
            from = (position - origin).Length + 0.05;
        }
        return false;
    }

    /// <summary>
    /// Binds a new heightmap area over the ground at <paramref name="pointMetres"/>.
    /// Nothing is added where a heightmap already answers or the bitmap slot is taken.
    /// </summary>
    public TerrainArea? AddArea(Core.Numerics.Vector3d pointMetres, int? id = null)
    {
        var point = new Core.Numerics.Vector3d(
            pointMetres.X * (1 << 12), pointMetres.Y * (1 << 12), pointMetres.Z * (1 << 12));
        // An area is only bound where no heightmap already lifts the ground.
        if (!_surface.Terrain.IsUsable || _surface.Heights.Resolve(point) is { IsBound: true })
            return null;

        var map = _surface.Terrain.EnsureHeightmap();
        var bitmap = id ?? map.FirstFreeId();
        // Bitmap ids run 0 to 255; a slot with a nonzero size is already in use.
        if (bitmap is < 0 or >= 256 || map.Table.SizeOf(bitmap) != 0)
            return null;

        map.AddGrid(bitmap, AreaSize);
        _surface.Heights.Regrid(map);
        // When binding fails the grid just added is taken back out, so the map is left as it was.
        if (!TerrainHeightBindings.TryBind(_surface.Terrain, point, AreaLevel, AreaSize, bitmap,
                out var entry))
        {
            map.RemoveGrid(bitmap);
            _surface.Heights.Regrid(map);
            return null;
        }
        _surface.Heights.Add(entry);

        var grid = new Grid(this, map, entry);
        _grids.Add(grid);
        _allGrids = null;
        // Repaints the whole new grid at once.
        Refresh(grid, 0, 0, grid.Width - 1, grid.Height - 1);

        return new TerrainArea(
            bitmap, "HeightMap", pointMetres, HeightMapDeclaration, new KeyValuePair<string, int>[]
            {
                new("Level", AreaLevel), new("Size", AreaSize), new("Bitmap ID", bitmap),
                new("NORMALSMOOTH", 8), new("BLURSMOOTH", 7),
            }, grid.Name);
    }

    /// <summary>Takes the area's grid out of the heightmap and its bindings.</summary>
    public void RemoveArea(TerrainArea area)
    {
        ArgumentNullException.ThrowIfNull(area);
        var index = _grids.FindIndex(g => g.Id == area.Id);
        if (index < 0 || _surface.Terrain.Heightmap is not { } map)
            return;

        var grid = _grids[index];
        // Both corners one sample outside the grid, so the repaint covers the
        // whole area it used to fill.
        var (left, top) = grid.SampleUnits(-1, -1);
        var (right, bottom) = grid.SampleUnits(grid.Width, grid.Height);

        _grids.RemoveAt(index);
        _allGrids = null;
        _surface.Heights.Remove(area.Id);
        map.RemoveGrid(area.Id);
        _surface.Heights.Regrid(map);
        Changed?.Invoke(left, top, right, bottom);
    }

    /// <summary>
    /// Reports an edited span of a grid: a mountain's edit queues a rebuild, a
    /// heightmap's raises <see cref="Changed"/> over the span and one sample around it.
    /// </summary>
    public void Refresh(ITerrainHeightGrid grid, int left, int top, int right, int bottom)
    {
        if (grid is MountainGrid mountain)
        {
            if (_mountains.Contains(mountain))
                Reshaped();
            return;
        }
        if (grid is not Grid g || !ReferenceEquals(g.Owner, this))
            return;

        // One sample around the span, since ground between samples is interpolated from its
        // neighbours.
        var (lx, ty) = g.SampleUnits(left - 1, top - 1);
        var (rx, by) = g.SampleUnits(right + 1, bottom + 1);
        // Min and max, since a negative scale would swap the corners.
        Changed?.Invoke(Math.Min(lx, rx), Math.Min(ty, by), Math.Max(lx, rx), Math.Max(ty, by));
    }

    /// <summary>Marks everything edited so far as saved.</summary>
    public void MarkSaved()
    {
        _savedRevision = _surface.Terrain.Heightmap?.Revision ?? 0;
        MarkMasksSaved();
        MarkMountainsSaved();
        foreach (var mountain in _mountains)
            mountain.MarkSaved();
        foreach (var grid in _grids)
            grid.MarkSaved();
    }

    /// <summary>
    /// Drops down through the terrain at <paramref name="x"/>, <paramref name="y"/>
    /// from <paramref name="top"/> over <paramref name="depth"/>, all in game units,
    /// and gives the height of the ground met.
    /// </summary>
    private bool TryGround(double x, double y, double top, double depth, out double z)
    {
        z = 0;
        var hit = default(TerrainGround);
        if (!_surface.Terrain.IsUsable ||
            !_surface.Terrain.TryDrop(x, y, top, depth, false, out hit))
            return false;

        z = hit.Height;
        return true;
    }

    /// <summary>One heightmap bitmap, edited as offsets over the ground it was loaded on.</summary>
    private sealed class Grid : ITerrainHeightGrid
    {
        private readonly TerrainHeightmap _map;
        private readonly TerrainHeightBindings.Entry _entry;
        private readonly double[] _offsets;
        private readonly double[] _loaded;
        private readonly double[] _bases;
        private int _changes;
        private int _savedChanges;
        private int _clamps;

        public Grid(Igi1EditableTerrain owner, TerrainHeightmap map, TerrainHeightBindings.Entry entry)
        {
            Owner = owner;
            _map = map;
            _entry = entry;
            var grid = entry.Binding.Grid;
            Width = grid.Stride;
            Height = grid.Stride;
            _offsets = new double[Width * Height];
            _bases = new double[Width * Height];
            // NaN marks a base not yet dropped for; Base fills it on first use.
            Array.Fill(_bases, double.NaN);
            for (var y = 0; y < Height; y++)
                for (var x = 0; x < Width; x++)
                    _offsets[y * Width + x] = (grid.Corner(x, y) - 64) * MetresPerStep;
            _loaded = (double[])_offsets.Clone();
        }

        public bool HasMoved => !_offsets.AsSpan().SequenceEqual(_loaded);

        public (double Left, double Top, double Right, double Bottom) Square
        {
            get
            {
                var (left, top) = SampleUnits(0, 0);
                var (right, bottom) = SampleUnits(Width - 1, Height - 1);
                return (left, top, right, bottom);
            }
        }

        public double SpacingMetres => 1.0 / _entry.Binding.Scale / (1 << 12);

        /// <summary>The ground at a fractional corner, as edited now or as loaded.</summary>
        public double HeightAt(double column, double row, bool now)
        {
            double At(int x, int y) => Base(x, y) + (now ? _offsets[y * Width + x] : _loaded[y * Width + x]);

            column = Math.Clamp(column, 0, Width - 1);
            row = Math.Clamp(row, 0, Height - 1);
            // The cell's left corner stops one short of the edge, so the last column and row
            // interpolate with a fraction of 1 rather than reading past the grid.
            var x0 = Math.Min((int)column, Width - 2);
            var y0 = Math.Min((int)row, Height - 2);
            var fx = column - x0;
            var fy = row - y0;
            var near = At(x0, y0) + (At(x0 + 1, y0) - At(x0, y0)) * fx;
            var far = At(x0, y0 + 1) + (At(x0 + 1, y0 + 1) - At(x0, y0 + 1)) * fx;
            return near + (far - near) * fy;
        }

        public (double Column, double Row) GridOf(double xUnits, double yUnits) =>
            ((xUnits - _entry.Binding.OriginX) * _entry.Binding.Scale,
                (yUnits - _entry.Binding.OriginY) * _entry.Binding.Scale);

        public double OffsetAt(int x, int y) => _offsets[y * Width + x];

        public double BaseAt(int x, int y) => Base(x, y);

        /// <summary>How far the ground under a point has moved since loading, in metres.</summary>
        public bool TryMoved(double xUnits, double yUnits, out double metres)
        {
            double Moved(int x, int y) => _offsets[y * Width + x] - _loaded[y * Width + x];

            metres = 0;
            var column = (xUnits - _entry.Binding.OriginX) * _entry.Binding.Scale;
            var row = (yUnits - _entry.Binding.OriginY) * _entry.Binding.Scale;
            // Outside the grid there is no movement to report.
            if (column < 0 || row < 0 || column > Width - 1 || row > Height - 1)
                return false;

            var x0 = Math.Min((int)column, Width - 2);
            var y0 = Math.Min((int)row, Height - 2);
            var fx = column - x0;
            var fy = row - y0;
            var near = Moved(x0, y0) + (Moved(x0 + 1, y0) - Moved(x0, y0)) * fx;
            var far = Moved(x0, y0 + 1) + (Moved(x0 + 1, y0 + 1) - Moved(x0, y0 + 1)) * fx;
            metres = near + (far - near) * fy;
            return true;
        }

        public Igi1EditableTerrain Owner { get; }

        public int Id => _entry.BitmapId;

        public string Name => $"heightmap {_entry.BitmapId}";

        public int Width { get; }

        public int Height { get; }

        public bool IsChanged => _changes != _savedChanges;

        public (double X, double Y) SampleUnits(int x, int y) =>
            (_entry.Binding.OriginX + x / _entry.Binding.Scale, _entry.Binding.OriginY + y / _entry.Binding.Scale);

        public (double X, double Y) SampleMetres(int x, int y)
        {
            var (xUnits, yUnits) = SampleUnits(x, y);
            return (xUnits / 4096.0, yUnits / 4096.0);
        }

        public (double X, double Y) ToGrid(double xMetres, double yMetres) =>
            ((xMetres * 4096.0 - _entry.Binding.OriginX) * _entry.Binding.Scale,
                (yMetres * 4096.0 - _entry.Binding.OriginY) * _entry.Binding.Scale);

        public double GetHeight(int x, int y) => Base(x, y) + _offsets[y * Width + x];

        public void SetHeight(int x, int y, double zMetres)
        {
            var (xUnits, yUnits) = SampleUnits(x, y);
            // Ground inside a mountain belongs to the mountain, so the heightmap corner is left
            // alone.
            if (Owner.InMountain(xUnits, yUnits))
                return;

            var i = y * Width + x;
            var wanted = zMetres - Base(x, y);
            var offset = Math.Clamp(wanted, MostSink, MostRaise);
            // Distance in corners to the nearest edge: an edge corner gets 0 and cannot move, one
            // corner in gets 1 m, and so on.
            var edge = Math.Min(Math.Min(x, y), Math.Min(Width - 1 - x, Height - 1 - y)) * EdgeSlopeMetres;
            offset = Math.Clamp(offset, _loaded[i] - edge, _loaded[i] + edge);
            // Counted whenever either limit bit, even when the stored offset is unchanged.
            if (offset != wanted)
                _clamps++;
            if (offset == _offsets[i])
                return;

            _offsets[i] = offset;
            // Metres back to steps around 64: 1.5 m gives round(24) + 64 = 88.
            _map.SetCorner(_entry.BitmapId, x, y, (int)Math.Round(offset / MetresPerStep) + 64);
            _changes++;
        }

        public int TakeClamps()
        {
            var n = _clamps;
            _clamps = 0;
            return n;
        }

        public void MarkSaved() => _savedChanges = _changes;

        /// <summary>Flattens the grid back to its zero level, for a mountain that takes its place.</summary>
        public void Absorb()
        {
            for (var y = 0; y < Height; y++)
                for (var x = 0; x < Width; x++)
                    _map.SetCorner(_entry.BitmapId, x, y, 64);
            Array.Clear(_offsets);
            // The loaded shape is cleared too, so the flattened grid no longer counts as moved.
            Array.Clear(_loaded);
            // The bases are dropped again, since the ground under the grid has changed.
            Array.Fill(_bases, double.NaN);
            _changes++;
        }

        /// <summary>The ground under a corner without the heightmap's own lift, in metres.</summary>
        private double Base(int x, int y)
        {
            var i = y * Width + x;
            var cached = _bases[i];
            if (!double.IsNaN(cached))
                return cached;

            var (xUnits, yUnits) = SampleUnits(x, y);
            double extent = _entry.Extent;
            // Starts above the entry's cube and the cubes stacked over it, and spans all of them
            // down to the lowest cube below.
            var top = _entry.Centre.Z + extent + 2.0 * extent * _entry.CubesAbove;
            var depth = 2.0 * extent * (1 + _entry.CubesAbove + _entry.CubesBelow);
            var ground = 0.0;
            if (Owner.TryGround(xUnits, yUnits, top, depth, out var z))
            {
                // The heightmap's own lift at the hit is taken off, so the base is the ground
                // without it and edits are kept as offsets from it.
                var lift = Owner._surface.Heights.Resolve(new Core.Numerics.Vector3d(xUnits, yUnits, z))
                    .Sample(xUnits, yUnits);
                ground = (z - lift) / 4096.0;
            }
            _bases[i] = ground;
            return ground;
        }
    }
}
