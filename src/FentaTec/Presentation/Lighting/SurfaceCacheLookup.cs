using System;
using System.Collections.Generic;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Lighting;

/// <summary>The surface cache's lookup: a buffer that answers, for a bounced ray's end, which card pages lie there. Split out of <see cref="SurfaceCacheLighting"/>.
/// <para>
/// Each page claims the eight-metre cells its box covers, the cells are hashed into buckets, and the claims are sorted by bucket, so what lies in a
/// cell is a slice of one list. A page whose box covers too many cells is left out rather than put into most of the buckets.
/// </para>
/// <para>Owns two storage buffers for its lifetime; <c>Build</c> constructs it. After the bucket lists it also holds the movers' headers and page lists.</para>
/// </summary>
public sealed class SurfaceCacheLookup : IDisposable
{
    private const string LogCategory = "SurfaceCache";

    /// <summary>How many hash buckets the cells are folded into; a power of two.</summary>
    public const int Buckets = 1 << 21;

    /// <summary>The edge of one cell, in metres.</summary>
    public const float CellMetres = 8f;

    /// <summary>A page whose box covers more cells than this is left out entirely, and counted in a warning when the build ends.</summary>
    private const long MaximumCellsPerPage = 1 << 16;

    /// <summary>How many mover pages the page buffer has room for.</summary>
    public const int MaximumMoverPages = 4096;

    /// <summary>How many mover headers the page buffer has room for.</summary>
    public const int MaximumMoverObjects = 512;

    /// <summary>Words a mover header takes: its sphere's centre and radius, then where its pages start and how many there are.</summary>
    public const int MoverHeaderInts = 6;

    private readonly IGraphicsDevice device;
    private readonly int[] ranges;
    private readonly int[] references;
    private int moverObjects;
    private bool disposed;
    private readonly int[] moverHeaders = new int[MoverHeaderInts * MaximumMoverObjects];

    private SurfaceCacheLookup(
        IGraphicsDevice device, StorageBufferHandle cells, StorageBufferHandle pages, Vector3f minimum,
        int[] ranges, int[] references)
    {
        this.device = device;
        this.ranges = ranges;
        this.references = references;
        Cells = cells;
        Pages = pages;
        Minimum = minimum;
        References = references.Length;
    }

    /// <summary>Per bucket, a start and a count; after the last bucket, where the mover headers start and how many movers there are.</summary>
    public StorageBufferHandle Cells { get; }

    /// <summary>The page lists, followed by the mover headers and their lists.</summary>
    public StorageBufferHandle Pages { get; }

    /// <summary>The cell grid's corner, which a lookup subtracts before finding a cell.</summary>
    public Vector3f Minimum { get; }

    /// <summary>How many the members array holds: what the dispatch is bounds-checked against.</summary>
    public int References { get; }

    /// <summary>Sorts the pages into buckets and uploads the result. <c>null</c> when no page has usable bounds or the buffers could not be created.</summary>
    public static SurfaceCacheLookup? Build(
        IGraphicsDevice device, SurfaceCacheCapture.Result capture, SurfaceCacheInstances instances, Vector3d origin,
        IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(instances);
        var log = logger ?? NullLogger.Instance;
        // Page numbers below index this layout's pages, and CardForPage maps each back to its
        // card.
        var layout = instances.Layout;           // The page numbering the instances were flattened by: one from capture.Layout would point the lookup at another card's pages.
        var pages = layout.Pages.Length;
        if (pages == 0) return null;

        var lows = new Vector3f[pages];
        var highs = new Vector3f[pages];
        var has = new bool[pages];
        var low = new Vector3f(float.MaxValue);
        var high = new Vector3f(float.MinValue);
        foreach (var placed in instances.Instances)
            for (var offset = 0; offset < placed.PageCount; offset++)
            {
                var page = placed.FirstPage + offset;
                if (!layout.Pages[page].IsAllocated) continue;
                if (!TryBounds(
                        capture.Cards[instances.CardForPage[page]], placed,
                        origin, out var cardLow, out var cardHigh))
                    continue;
                lows[page] = cardLow;
                highs[page] = cardHigh;
                has[page] = true;
                low = Lower(low, cardLow);
                high = Upper(high, cardHigh);
            }

        // low only stays above high when no page gave bounds, since any one page sets both.
        if (low.X > high.X)
        {
            log.Information(LogCategory, "No card page has usable bounds; nothing was indexed.");
            return null;
        }

        // The grid corner is snapped down to a whole cell, so cell indices from it line up with
        // those the lookup computes.
        var origins = new Vector3f(
            MathF.Floor(low.X / CellMetres) * CellMetres,
            MathF.Floor(low.Y / CellMetres) * CellMetres,
            MathF.Floor(low.Z / CellMetres) * CellMetres);
        const int cells = Buckets;          // The shader's mask arithmetic needs a power of two.
        var count = new int[cells];
        var skipped = 0;
        for (var pass = 0; pass < 2; pass++)
        {
            int[]? offsets = null, fill = null;
            if (pass == 1)
            {
                offsets = new int[cells + 1];
                for (var bucket = 0; bucket < cells; bucket++) offsets[bucket + 1] = offsets[bucket] + count[bucket];
                // offsets[cells] is the total of all claims, so fill holds exactly the count the
                // first pass found.
                fill = new int[offsets[cells]];
                // count is reused as each bucket's write cursor in the second pass.
                Array.Clear(count);
            }

            for (var page = 0; page < pages; page++)
            {
                if (!has[page]) continue;
                // Cell indices are taken from the snapped corner, so they start at 0 for the
                // lowest box.
                CellRange(lows[page], highs[page], origins, out var x0, out var y0, out var z0, out var x1, out var y1, out var z1);
                var nx = (long)(x1 - x0 + 1);
                var ny = (long)(y1 - y0 + 1);
                var nz = (long)(z1 - z0 + 1);
                // A box this large would claim most of the buckets; it is left out entirely.
                // Both passes must make the same cut, or the second pass writes past the
                // offsets the first pass counted.
                if (nx * ny * nz > MaximumCellsPerPage) { if (pass == 0) skipped++; continue; }
                for (var z = z0; z <= z1; z++)
                    for (var y = y0; y <= y1; y++)
                        for (var x = x0; x <= x1; x++)
                        {
                            // A page spanning several cells is listed once per cell, and two cells
                            // hashing to one bucket share its list.
                            var bucket = Bucket(x, y, z);
                            if (pass == 0) count[bucket]++;
                            else fill![offsets![bucket] + count[bucket]++] = page;
                        }
            }

            if (pass == 1)
            {
                if (skipped > 0)
                    log.Warning(
                        LogCategory, $"{skipped} card page(s) claim a box too large to index and were left out; " +
                                     "a ray that hits one takes no bounce off it.");
                return Upload(device, log, offsets!, count, fill!, origins);
            }
        }

        // Never reached: the second pass always returns.
        return null;    // Unreachable: the loop returns on its second pass.
    }

    /// <summary>Appends the movers' page lists after their headers, which follow the bucket lists, and records in <see cref="Cells"/> where the headers start and how many movers there are.</summary>
    public void SetMovers(IReadOnlyList<int> pages, IReadOnlyList<MoverObject> objects)
    {
        ArgumentNullException.ThrowIfNull(pages);
        ArgumentNullException.ThrowIfNull(objects);
        ObjectDisposedException.ThrowIf(disposed, this);

        // Mover data starts right after the bucket lists; this offset is also what is written to
        // the end of Cells.
        var offsets = references.Length;
        // Headers sit between the bucket lists and the mover lists.
        var headers = offsets + moverHeaders.Length;
        // The buffer was sized for the full header block plus MaximumMoverPages, so the list
        // always fills that whole size.
        var list = new int[headers + MaximumMoverPages];
        references.CopyTo(list, 0);
        var used = 0;
        moverObjects = 0;
        foreach (var mover in objects)
        {
            // Movers past either cap are dropped along with every one after them, not just
            // skipped.
            if (moverObjects == MaximumMoverObjects) break;
            if (used + mover.PageCount > MaximumMoverPages) break;
            for (var page = 0; page < mover.PageCount; page++)
                list[headers + used + page] = pages[mover.FirstPage + page];
            var at = moverObjects * MoverHeaderInts;
            // Stored as an index into the whole Pages buffer, not relative to the mover lists.
            moverHeaders[at + 4] = headers + used;
            moverHeaders[at + 5] = mover.PageCount;
            WriteSphere(at, mover);
            used += mover.PageCount;
            moverObjects++;
        }
        moverHeaders.CopyTo(list, offsets);

        // The two words after the last bucket pair tell the shader where headers begin and how
        // many are valid.
        ranges[Buckets * 2] = offsets;
        ranges[Buckets * 2 + 1] = moverObjects;
        device.UpdateStorageBuffer<int>(Pages, list);
        device.UpdateStorageBuffer<int>(Cells, ranges);
    }

    /// <summary>Rewrites the spheres of the movers the lookup already holds, in the order <see cref="SetMovers"/> was given them.</summary>
    public void UpdateMoverBounds(IReadOnlyList<MoverObject> objects)
    {
        ArgumentNullException.ThrowIfNull(objects);
        ObjectDisposedException.ThrowIf(disposed, this);

        // Only rewrites spheres for movers already held; a longer list is cut to what SetMovers
        // accepted.
        var count = Math.Min(moverObjects, objects.Count);
        if (count == 0) return;
        for (var index = 0; index < count; index++) WriteSphere(index * MoverHeaderInts, objects[index]);
        // Writes only the header block, leaving the bucket lists and mover page lists untouched.
        device.UpdateStorageBuffer<int>(
            Pages, references.Length, moverHeaders.AsSpan(0, count * MoverHeaderInts));
    }

    private void WriteSphere(int at, MoverObject mover)
    {
        // Floats are stored as their bit patterns so the sphere shares one int buffer with the
        // indices.
        moverHeaders[at] = BitConverter.SingleToInt32Bits(mover.Centre.X);
        moverHeaders[at + 1] = BitConverter.SingleToInt32Bits(mover.Centre.Y);
        moverHeaders[at + 2] = BitConverter.SingleToInt32Bits(mover.Centre.Z);
        moverHeaders[at + 3] = BitConverter.SingleToInt32Bits(mover.Radius);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        device.DestroyStorageBuffer(Cells);
        device.DestroyStorageBuffer(Pages);
    }

    private static SurfaceCacheLookup? Upload(
        IGraphicsDevice device, IFentaTecLogger log, int[] offsets, int[] counts, int[] references, Vector3f minimum)
    {
        var count = counts.Length;
        // Two words a bucket, plus a final pair for the mover offset and count that SetMovers
        // fills.
        var cells = new int[(count + 1) * 2];
        // Until SetMovers runs, this pair holds the reference count and a mover count of zero.
        cells[count * 2] = references.Length;
        var occupied = 0;
        var busiest = 0;
        for (var bucket = 0; bucket < count; bucket++)
        {
            cells[bucket * 2] = offsets[bucket];
            cells[bucket * 2 + 1] = counts[bucket];
            if (counts[bucket] > 0)
            {
                occupied++;
                busiest = Math.Max(busiest, counts[bucket]);
            }
        }

        try
        {
            var buckets = device.CreateStorageBuffer(cells.Length * sizeof(int), "cards.lookup.cells");
            device.UpdateStorageBuffer<int>(buckets, cells);
            var layout = device.CreateStorageBuffer(
                (references.Length + (MoverHeaderInts * MaximumMoverObjects) + MaximumMoverPages) * sizeof(int), "cards.lookup.pages");
            if (references.Length > 0) device.UpdateStorageBuffer<int>(layout, references);
            log.Information(
                LogCategory, $"Card lookup: {references.Length} reference(s) over {occupied} occupied bucket(s) of {count}, " +
                             $"busiest {busiest}, cell {CellMetres:0.##} m.");
            return new SurfaceCacheLookup(device, buckets, layout, minimum, cells, references);
        }
        catch (GraphicsDeviceException error)
        {
            log.Error(LogCategory, $"The card lookup could not be built: {error.Message}");
            return null;
        }
    }

    private static bool TryBounds(
        MeshCard card, SurfaceCacheInstances.Placed placed, Vector3d origin, out Vector3f low, out Vector3f high)
    {
        low = new Vector3f(float.MaxValue);
        high = new Vector3f(float.MinValue);
        // A card with non-finite size gives no bounds, and its page is left out of the lookup.
        if (!float.IsFinite(card.HalfWidth) || !float.IsFinite(card.HalfHeight) || !float.IsFinite(card.Depth))
            return false;
        for (var corner = 0; corner < 8; corner++)
        {
            var across = (corner & 1) == 0 ? -card.HalfWidth : card.HalfWidth;
            var upward = (corner & 2) == 0 ? -card.HalfHeight : card.HalfHeight;
            // The box runs from the card's face back along its direction by Depth, not both ways.
            var backward = (corner & 4) == 0 ? 0 : -card.Depth;
            var world = new Vector3f(
                card.Centre.X + card.Right.X * across + card.Up.X * upward + card.Direction.X * backward,
                card.Centre.Y + card.Right.Y * across + card.Up.Y * upward + card.Direction.Y * backward,
                card.Centre.Z + card.Right.Z * across + card.Up.Z * upward + card.Direction.Z * backward);
            var orientation = placed.Orientation;
            // Position is made relative to origin in doubles before narrowing, so large world
            // positions keep float precision near origin.
            var here = new Vector3f(
                (float)(placed.Position.X - origin.X) + orientation.M11 * world.X + orientation.M21 * world.Y +
                orientation.M31 * world.Z,
                (float)(placed.Position.Y - origin.Y) + orientation.M12 * world.X + orientation.M22 * world.Y +
                orientation.M32 * world.Z,
                (float)(placed.Position.Z - origin.Z) + orientation.M13 * world.X + orientation.M23 * world.Y +
                orientation.M33 * world.Z);
            low = Lower(low, here);
            high = Upper(high, here);
        }

        // Checking X of both ends catches a NaN or infinity that reached the corners through the
        // placement.
        return float.IsFinite(low.X) && float.IsFinite(high.X);
    }

    private static void CellRange(
        Vector3f low, Vector3f high, Vector3f minimum,
        out int x0, out int y0, out int z0, out int x1, out int y1, out int z1)
    {
        x0 = CellAt(low.X - minimum.X);
        y0 = CellAt(low.Y - minimum.Y);
        z0 = CellAt(low.Z - minimum.Z);
        x1 = CellAt(high.X - minimum.X);
        y1 = CellAt(high.Y - minimum.Y);
        z1 = CellAt(high.Z - minimum.Z);
    }

    // Must agree with the shader. The cast is floor: rounding toward zero would sort a
    // negative coordinate into the neighbouring cell.
    private static int CellAt(float value) => (int)MathF.Floor(value / CellMetres);

    /// <summary>Hashes a cell's indices into one of the <see cref="Buckets"/>.</summary>
    /// <param name="x">The cell's index along x.</param>
    /// <param name="y">The cell's index along y.</param>
    /// <param name="z">The cell's index along z.</param>
    private static int Bucket(int x, int y, int z) => unchecked((x * -1918454973) ^ (y * -669632447) ^ (z * -887442657)) & (Buckets - 1);

    private static Vector3f Lower(Vector3f a, Vector3f b) =>
        new(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Min(a.Z, b.Z));

    private static Vector3f Upper(Vector3f a, Vector3f b) =>
        new(MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y), MathF.Max(a.Z, b.Z));

    public readonly record struct MoverObject(int FirstPage, int PageCount, Vector3f Centre, float Radius);
}
