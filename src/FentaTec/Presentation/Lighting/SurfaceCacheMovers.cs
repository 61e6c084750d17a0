using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Lighting;

/// <summary>The part of the bounce behind a moving placement -- its pages, its movers in the lookup, and the sphere around each moved object. Split out of <see cref="SurfaceCacheLighting"/>.</summary>
internal sealed class SurfaceCacheMovers(
    IGraphicsDevice device, StorageBufferHandle pages, Vector3d origin, float[] pageRecords, MeshCard[] cards,
    SurfaceCacheInstances instances)
{
    private readonly Dictionary<WorldPlacement, int> instanceOf = IndexPlacements(instances);
    private readonly HashSet<int> movingInstances = [];
    private readonly List<int> movingPages = [];
    private readonly List<SurfaceCacheLookup.MoverObject> movers = [];
    private bool moversMoved;

    /// <summary>Set when a mover joins the set, so the lookup needs its page lists again.</summary>
    private bool moversChanged;
    private int dirtyLow = int.MaxValue;
    private int dirtyHigh = -1;

    private static Dictionary<WorldPlacement, int> IndexPlacements(SurfaceCacheInstances instances)
    {
        // Placements are keyed by reference, so two equal placements stay distinct instances.
        var byPlacement = new Dictionary<WorldPlacement, int>(ReferenceEqualityComparer.Instance);
        for (var index = 0; index < instances.Instances.Length; index++)
            if (instances.Instances[index].Placement is { } placement) byPlacement[placement] = index;
        return byPlacement;
    }

    /// <summary>A replaced lookup holds no movers: the moving pages are handed to it again on the next commit.</summary>
    internal void LookupReplaced() => moversChanged = movingPages.Count > 0;

    /// <summary>Records where a scene placement now stands, so the next pass answers light with its cards there rather than where they were laid. Only the pages it touches are marked for upload.</summary>
    internal void MovePlacement(WorldPlacement placement, Vector3d position, Matrix3f orientation)
    {
        // A placement the instancing did not pool has no instance to move.
        if (!instanceOf.TryGetValue(placement, out var instance)) return;
        var placed = instances.Instances[instance];
        var onList = movingInstances.Contains(instance);
        // An instance not yet moving and standing where it was laid is left alone, so it never
        // joins the movers.
        if (!onList && position == placed.Position && orientation == placed.Orientation) return;
        if (!onList)
        {
            movingInstances.Add(instance);
            moversChanged = true;
        }

        var first = movingPages.Count;
        for (var offset = 0; offset < placed.PageCount; offset++)
        {
            var page = placed.FirstPage + offset;
            if (!instances.Layout.Pages[page].IsAllocated) continue;
            // Each page record is 40 floats.
            var at = page * 40;
            var card = cards[instances.CardForPage[page]];
            SurfaceCachePageRecords.WritePlacement(pageRecords, at, card, position, orientation, origin);
            // Word 23 of the record is set to 1 for every page rewritten here.
            pageRecords[at + 23] = 1f;
            // An instance's pages join the moving list only once; later moves rewrite records in
            // place.
            if (!onList) movingPages.Add(page);
            dirtyLow = Math.Min(dirtyLow, page);
            dirtyHigh = Math.Max(dirtyHigh, page);
        }
        // An instance whose pages are all unallocated adds no mover, though it stays on the moving
        // set.
        if (!onList && movingPages.Count > first)
            movers.Add(new SurfaceCacheLookup.MoverObject(first, movingPages.Count - first, default, 0f));
        moversMoved = true;
    }

    /// <summary>Bounds the movers, hands them to the lookup and uploads the page records <see cref="MovePlacement"/> rewrote.</summary>
    internal void CommitMoves(SurfaceCacheLookup? lookup)
    {
        // Spheres are refit before either lookup call so neither uploads a stale or empty sphere.
        if (moversMoved || moversChanged) BoundMovers();
        if (moversChanged)
        {
            // The lookup takes the movers' pages as passed, in the order given. Headers stay
            // after the buckets: every consumer indexes the mover headers from the start of
            // the whole buffer.
            lookup?.SetMovers(movingPages, movers);
            moversChanged = false;
        }
        else if (moversMoved) lookup?.UpdateMoverBounds(movers);
        moversMoved = false;
        // No page was rewritten since the last commit.
        if (dirtyHigh < dirtyLow) return;

        var first = dirtyLow * 40;
        // Uploads one span from the lowest to the highest rewritten page; pages between them are
        // sent unchanged. Example: pages 3 and 5 send floats 120 to 239.
        var count = (dirtyHigh - dirtyLow + 1) * 40;
        device.UpdateStorageBuffer<float>(pages, first, pageRecords.AsSpan(first, count));
        dirtyLow = int.MaxValue;
        dirtyHigh = -1;
    }

    /// <summary>Fits a sphere around each mover's pages as they now stand, for the lookup's headers.</summary>
    private void BoundMovers()
    {
        for (var index = 0; index < movers.Count; index++)
        {
            var mover = movers[index];
            var low = new Vector3f(float.MaxValue, float.MaxValue, float.MaxValue);
            var high = new Vector3f(float.MinValue, float.MinValue, float.MinValue);
            for (var page = 0; page < mover.PageCount; page++)
            {
                // Words 36 to 39 of a page record are read as a centre and a reach.
                var at = movingPages[mover.FirstPage + page] * 40
                         + 36;
                var reach = pageRecords[at + 3];
                low = new Vector3f(MathF.Min(low.X, pageRecords[at + 0] - reach), MathF.Min(low.Y, pageRecords[at + 1] - reach),
                    MathF.Min(low.Z, pageRecords[at + 2] - reach));
                high = new Vector3f(MathF.Max(high.X, pageRecords[at + 0] + reach), MathF.Max(high.Y, pageRecords[at + 1] + reach),
                    MathF.Max(high.Z, pageRecords[at + 2] + reach));
            }

            // The centre is the middle of the box around every page's reach, not a minimal sphere.
            var centre = new Vector3f((low.X + high.X) * 0.5f, (low.Y + high.Y) * 0.5f, (low.Z + high.Z) * 0.5f);
            var radius = 0f;
            for (var page = 0; page < mover.PageCount; page++)
            {
                var at = movingPages[mover.FirstPage + page] * 40
                         + 36;
                var dx = pageRecords[at + 0] - centre.X;
                var dy = pageRecords[at + 1] - centre.Y;
                var dz = pageRecords[at + 2] - centre.Z;
                // Each page adds its own reach, so the sphere covers every page's extent around
                // that centre.
                radius = MathF.Max(radius, MathF.Sqrt(dx * dx + dy * dy + dz * dz) + pageRecords[at + 3]);
            }

            movers[index] = mover with { Centre = centre, Radius = radius };
        }
    }
}
