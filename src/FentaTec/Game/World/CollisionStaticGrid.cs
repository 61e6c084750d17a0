using System.Collections.Generic;
using FentaTec.Core.Collections;

namespace FentaTec.Game.World;

// Static collision entries are bucketed once at load into a fixed 2D grid of
// map cells, so a per-step box scan only covers the cells it touches. Entries
// whose bounds are too large for the grid are listed in Oversized instead.
internal sealed class CollisionStaticGrid
{
    // Cell edge length in map units.
    public static readonly double CellUnits = 131072.0;

    // An entry whose bounds span this many cells on either axis is parked in
    // Oversized instead of being rasterised into hundreds of cells.
    private const int OversizedCellSpan = 32;

    /// <summary>
    /// Per-entry stamp of the last query that visited it; reset cost per query is one increment
    /// instead of clearing the array.
    /// </summary>
    private readonly int[] _stamps;
    private int _stamp;

    private readonly Dictionary<long, int[]> _cells = new(PackedKeyComparer.Instance);

    public CollisionStaticGrid(ObjectCollisionEntry[] entries)
    {
        _stamps = new int[entries.Length];
        var cells = new Dictionary<long, List<int>>(PackedKeyComparer.Instance);
        var oversized = new List<int>();
        for (int i = 0; i < entries.Length; i++)
        {
            ObjectCollisionEntry entry = entries[i];
            int x0 = CellOf(entry.Centre.X - entry.Radius);
            int x1 = CellOf(entry.Centre.X + entry.Radius);
            int y0 = CellOf(entry.Centre.Y - entry.Radius);
            int y1 = CellOf(entry.Centre.Y + entry.Radius);
            // A span of 32 or more cells on either axis sends the entry to Oversized. For example,
            // a radius of 2,097,152 units covers 32 cells.
            if (x1 - x0 >= OversizedCellSpan || y1 - y0 >= OversizedCellSpan)
            {
                oversized.Add(i);
                continue;
            }
            for (int x = x0; x <= x1; x++)
            {
                for (int y = y0; y <= y1; y++)
                {
                    long key = Key(x, y);
                    if (!cells.TryGetValue(key, out List<int>? bucket)) cells.Add(key, bucket = []);
                    bucket.Add(i);
                }
            }
        }
        // Lists are frozen to arrays once construction finishes; the cell map is not modified
        // afterwards.
        foreach ((long key, List<int> bucket) in cells) _cells.Add(key, bucket.ToArray());
        Oversized = oversized.ToArray();
    }

    public int[] Oversized { get; }

    /// <summary>
    /// X sits in the high 32 bits; y is cast to uint so a negative y does not sign-extend over x.
    /// </summary>
    private static long Key(int x, int y) => ((long)x << 32) ^ (uint)y;

    /// <summary>
    /// Floor, not truncation, so negative coordinates map to cell -1 rather than 0. For example, -1
    /// / 131072 gives cell -1.
    /// </summary>
    public static int CellOf(double coordinate) => (int)System.Math.Floor(coordinate / CellUnits);

    /// <summary>Starts a query - entries in two buckets are tested once.</summary>
    public void BeginQuery()
    {
        // Any stamp left over from an earlier query no longer matches, so all entries become
        // unvisited.
        _stamp++;
    }

    public bool AlreadyVisited(int index)
    {
        // Returns false the first time an index is seen in the current query and true after that.
        // This requires BeginQuery to be called first.
        if (_stamps[index] == _stamp) return true;
        _stamps[index] = _stamp;
        return false;
    }

    public bool TryGetCell(int x, int y, out int[]? indices)
    {
        return _cells.TryGetValue(Key(x, y), out indices);
    }
}
