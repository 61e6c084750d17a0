using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// Lookup state for the declared heightmap cubes of one terrain. Entries stay ordered by descending
/// level, so the first cube that contains a point is the most detailed one.
/// </summary>
public sealed class TerrainHeightBindings
{
    public const string HeightMapType = "HeightMap";

    /// <summary>
    /// Weak keys let a terrain's bindings be collected together with the terrain. A terrain that
    /// was never bound gets the shared empty set.
    /// </summary>
    private static readonly ConditionalWeakTable<TerrainData, TerrainHeightBindings> Bindings = new();
    private static readonly TerrainHeightBindings Empty = new([], 0);

    private Entry[] _entries;
    private const double GroundSearchUnits = 8388608d;
    private const int ChildLattice = 16;

    private TerrainHeightBindings(Entry[] entries, int skipped)
    {
        _entries = entries;
        Skipped = skipped;
    }

    /// <summary>
    /// The declared bindings, most detailed first. Each carries its cube's centre,
    /// level and footprint, and the grid it resolves to.
    /// </summary>
    public IReadOnlyList<Entry> Entries => _entries;

    /// <summary>
    /// Declared heightmap cubes whose position or grid could not be resolved.
    /// </summary>
    public int Skipped { get; }

    public bool IsEmpty => _entries.Length == 0;

    /// <summary>
    /// Walks the whole level once, pairs every declared heightmap task with its grid,
    /// and publishes the result for the level's terrain.
    /// </summary>
    public static TerrainHeightBindings Bind(TerrainData terrain, GameTask levelRoot)
    {
        ArgumentNullException.ThrowIfNull(terrain);
        ArgumentNullException.ThrowIfNull(levelRoot);

        TerrainHeightBindings bindings = Build(terrain, levelRoot);
        // Rebinding the same terrain replaces the earlier set rather than merging it,
        // so entries are never duplicated.
        Bindings.Remove(terrain);
        Bindings.Add(terrain, bindings);
        return bindings;
    }

    /// <summary>
    /// The declared cubes on this level, most detailed first. "Declared" means a
    /// heightmap task that carries a position and a recognised grid.
    /// </summary>
    public static TerrainHeightBindings Build(TerrainData terrain, GameTask levelRoot)
    {
        ArgumentNullException.ThrowIfNull(terrain);
        ArgumentNullException.ThrowIfNull(levelRoot);

        var list = new List<Entry>();
        int skipped = 0;
        if (terrain.Heightmap is not null)
        {
            foreach (GameTask task in levelRoot.Descendants())
            {
                if (task is not DeclaredTask { Type.Name: HeightMapType } declared)
                {
                    continue;
                }

                if (!WorldScene.TryGetPosition(declared, out Vector3d position))
                {
                    skipped++;
                    continue;
                }

                // Convert to disk units.
                Vector3d origin = new(position.X * 4096.0, position.Y * 4096.0, position.Z * 4096.0);
                // A missing Level, Size or Bitmap ID reads as -1, and TryCreate rejects -1, so the
                // cube is counted as skipped.
                if (TryBind(terrain, origin, DeclaredTaskValues.IntStrict(declared, "Level", -1), DeclaredTaskValues.IntStrict(declared, "Size", -1), DeclaredTaskValues.IntStrict(declared, "Bitmap ID", -1), out Entry? entry))
                {
                    list.Add(entry);
                }
                else
                {
                    skipped++;
                }
            }
        }

        // OrderByDescending is stable, so cubes of equal level keep their walk order. Resolve then
        // returns the earliest of them.
        list = list.OrderByDescending(e => e.Level).ToList();

        return new TerrainHeightBindings(list.ToArray(), skipped);
    }

    /// <summary>
    /// One declared cube, bound to its grid. <paramref name="position"/> is the task's
    /// position in disk units. False when the level has no heightmap, the bitmap is not
    /// in this world, or the level or size is out of range.
    /// </summary>
    public static bool TryBind(TerrainData terrain, Vector3d position, int level, int size, int bitmapId, [NotNullWhen(true)] out Entry? entry)
    {
        ArgumentNullException.ThrowIfNull(terrain);
        entry = null;
        if (terrain.Heightmap is null)
        {
            return false;
        }

        // Rest the position on the ground beneath it when the terrain can be queried.
        if (terrain.IsUsable && terrain.TryDrop(position.X, position.Y, position.Z, GroundSearchUnits, upward: false, out TerrainGround ground))
        {
            position = new Vector3d(position.X, position.Y, ground.Height);
        }

        if (!TryCreate(terrain.Heightmap, position, level, size, bitmapId, out Entry? binding) || binding is null)
        {
            return false;
        }

        entry = terrain.IsUsable ? WithChildren(terrain, binding) : binding;
        return true;
    }

    /// <summary>
    /// Adds <paramref name="entry"/> to the level's bindings, keeping them ordered most
    /// detailed first.
    /// </summary>
    public void Add(Entry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (ReferenceEquals(this, Empty))
        {
            throw new InvalidOperationException("The shared empty set of bindings cannot be added to; bind the level first.");
        }

        // The entry goes before the first less detailed one, after any of equal level. For
        // example, levels [5,3] plus 3 give [5,3,3].
        int where = Array.FindIndex(_entries, e => e.Level < entry.Level);
        var list = _entries.ToList();
        list.Insert(where < 0 ? list.Count : where, entry);
        _entries = list.ToArray();
    }

    /// <summary>
    /// Removes every binding to <paramref name="bitmapId"/>. A bitmap that was never
    /// bound is not an error; returns whether anything was removed.
    /// </summary>
    public bool Remove(int bitmapId)
    {
        int before = _entries.Length;
        // Every entry with this bitmap is removed, including duplicates from several declared
        // cubes.
        _entries = _entries.Where(e => e.BitmapId != bitmapId).ToArray();
        return _entries.Length != before;
    }

    /// <summary>
    /// Re-reads the bindings' grids from <paramref name="heightmap"/>; a binding whose
    /// bitmap the heightmap does not hold keeps its grid.
    /// </summary>
    public void Regrid(TerrainHeightmap heightmap)
    {
        ArgumentNullException.ThrowIfNull(heightmap);
        _entries = _entries.Select(e =>
        {
            TerrainHeightGrid grid = default;
            // On a miss the entry is returned unchanged, so a stale grid survives a heightmap that
            // dropped its bitmap.
            if (!heightmap.TryGetGrid(e.BitmapId, out grid))
            {
                return e;
            }

            TerrainHeightBinding binding = e.Binding with { Grid = grid };
            return e with { Binding = binding };
        }).ToArray();
    }

    /// <summary>
    /// The set bound to <paramref name="terrain"/>, or an empty set when the terrain
    /// was never bound.
    /// </summary>
    public static TerrainHeightBindings For(TerrainData terrain)
    {
        ArgumentNullException.ThrowIfNull(terrain);
        return Bindings.TryGetValue(terrain, out TerrainHeightBindings? bindings)
            ? bindings
            : Empty;
    }

    /// <summary>
    /// The cube holding <paramref name="point"/>, most detailed first; the zero value when
    /// no declared cube does (check <see cref="TerrainHeightBinding.Grid"/>).
    /// </summary>
    public TerrainHeightBinding Resolve(Vector3d point)
    {
        foreach (Entry e in _entries)
        {
            if (e.Contains(point))
            {
                return e.Binding;
            }
        }

        // The default binding has a zero Grid, and callers check Grid to detect that no cube
        // matched.
        return default;
    }

    public TerrainHeightBinding Resolve(in TerrainChunk chunk) => Resolve(chunk.Position);

    public TerrainHeightBinding Resolve(in TerrainLeaf leaf) =>
        Resolve(new Vector3d(leaf.Cursor.Centre.X, leaf.Cursor.Centre.Y, leaf.Cursor.Centre.Z));

    /// <summary>
    /// Widens <paramref name="entry"/>'s vertical range by whole cubes, below and above,
    /// so that it covers the ground sampled on a lattice across its footprint.
    /// </summary>
    private static Entry WithChildren(TerrainData terrain, Entry entry)
    {
        double extent = entry.Extent;
        double covered = entry.Centre.Z;
        double highest = entry.Centre.Z;
        // Probes start at most 4 extents above the centre and reach 8 extents down, so they cover
        // the band from +4 to -4 extents. Ground outside that band leaves the range unwidened.
        double searchAbove = Math.Min(GroundSearchUnits, 4 * extent);
        double probeZ = entry.Centre.Z + searchAbove; // start up to 4 extents above the cube's centre
        // A 17x17 lattice, with edges included on both sides, samples the footprint from
        // centre-extent to centre+extent.
        for (int i = 0; i <= ChildLattice; i++)
        {
            for (int j = 0; j <= ChildLattice; j++)
            {
                double x = entry.Centre.X - extent + 2 * extent * j / ChildLattice;
                double y = entry.Centre.Y - extent + 2 * extent * i / ChildLattice;
                if (terrain.TryDrop(x, y, probeZ, Math.Min(GroundSearchUnits, 8 * extent), upward: false, out TerrainGround probe))
                {
                    covered = Math.Min(covered, probe.Height);
                    highest = Math.Max(highest, probe.Height);
                }
            }
        }

        int cubesBelow = 0;
        // One extra cube is added per 2*extent of ground below the bottom face. For example,
        // extent 1024 with the lowest ground 3000 below the centre gives bottom -1024, then -3072,
        // so 1 cube.
        for (double needed = entry.Centre.Z - extent; covered < needed; needed -= 2 * extent)
        {
            cubesBelow++;
        }

        int cubesAbove = 0;
        for (double needed = entry.Centre.Z + extent; highest > needed; needed += 2 * extent)
        {
            cubesAbove++;
        }

        return entry with { CubesBelow = cubesBelow, CubesAbove = cubesAbove };
    }

    private static bool TryCreate(TerrainHeightmap heightmap, Vector3d position, int level, int size, int bitmapId, out Entry? entry)
    {
        entry = null;
        // The level is capped at 30 because the extent is 1<<(30-level). The size must be a power
        // of two so that Log2 is exact.
        if (level is < 0 or > 30 || size <= 0 || !int.IsPow2(size))
        {
            return false;
        }

        TerrainHeightGrid grid = default;
        // The grid's own size must match the declared size, so a mismatched bitmap is skipped
        // instead of stretched.
        if (size is < 8 or > 256 || bitmapId < 0 || !heightmap.TryGetGrid(bitmapId, out grid) || grid.Size != size)
        {
            return false;
        }

        // Grid cells per unit, as a power of two.
        int size0 = 31 - level - int.Log2(size);
        if (size0 is < 0 or > 62)
        {
            return false;
        }

        long extent = 1L << (30 - level);
        long area = 2 * extent;

        // Align the origin to the cube's own size; the centre lies one extent inside it.
        long originX = (long)position.X & -area;
        long originY = (long)position.Y & -area;
        long originZ = (long)position.Z & -area;
        entry = new Entry(
            level,
            bitmapId,
            new Vector3d(originX + extent, originY + extent, originZ + extent),
            new TerrainHeightBinding(grid, originX, originY, 1.0 / (1L << size0)));
        return true;
    }

    /// <summary>
    /// A declared cube's centre, level and the grid it resolves to
    /// (<see cref="TerrainHeightBinding.Grid"/>).
    /// </summary>
    public sealed record Entry(int Level, int BitmapId, Vector3d Centre, TerrainHeightBinding Binding)
    {
        /// <summary>
        /// This must equal 1L&lt;&lt;(30-level) in TryCreate, so Contains uses the same cube that
        /// the origin was aligned to.
        /// </summary>
        public long Extent => (1 << 30) >> Level;

        /// <summary>
        /// Whole cubes by which the vertical range extends below / above the cube itself.
        /// </summary>
        public int CubesBelow { get; init; }
        public int CubesAbove { get; init; }

        public bool Contains(Vector3d point)
        {
            long half = Extent;

            // The lower faces are inclusive and the upper faces exclusive, so adjacent cubes of
            // one level never both claim a point.
            return point.X >= Centre.X - half && point.X < Centre.X + half
                && point.Y >= Centre.Y - half && point.Y < Centre.Y + half
                && point.Z >= Centre.Z - half - 2 * half * CubesBelow
                && point.Z < Centre.Z + half + 2 * half * CubesAbove;
        }
    }
}
