using FentaTec.Core.Graphics;
using FentaTec.Formats.World;
using FentaTec.Game.World.Sectors;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// Portal culling: walks the sector graph from the camera, clipping each beyond
/// sector's screen window against every portal through which it was entered. Everything the
/// walk does not enter stays off the screen.
/// </summary>
public sealed class Igi2PortalCulling
{
    public const float NearPlaneZ = 0.04096f;

    /// <summary>Recess of a back-facing portal's corners.</summary>
    public const float BackFaceRelief = 409.6f;

    public const int VertexScratchCapacity = 100;

    /// <summary>A safety net against a malformed adjacency list, not a tuning knob.</summary>
    public const int DefaultTraversalBudget = 4096;

    public const int MaxClipWindows = 4;

    private readonly Igi2SectorGraph _graph;

    public Igi2PortalCulling(Igi2SectorGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);
        _graph = graph;
    }

    public Igi2SectorGraph Graph => _graph;

    /// <summary>Draw queue, camera first.</summary>
    public IReadOnlyList<Igi2VisibleSector> Visit(
        Camera3D camera, SectorScreenProjection projection, int startSector,
        Func<int, int, bool>? isPortalOpen = null, int traversalBudget = DefaultTraversalBudget)
        => Visit(camera, projection, startSector, [projection.DisplayArea], isPortalOpen, traversalBudget);

    public IReadOnlyList<Igi2VisibleSector> Visit(
        Camera3D camera, SectorScreenProjection projection, int startSector,
        IReadOnlyList<SectorScreenRect> startWindows, Func<int, int, bool>? isPortalOpen = null,
        int traversalBudget = DefaultTraversalBudget)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(startSector);
        // These range checks must come before the Walk is built, since its initializer indexes
        // Sectors with startSector.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(startSector, _graph.Sectors.Count);
        ArgumentNullException.ThrowIfNull(startWindows);

        // Only sectors of the start sector's building are searched in Admit, so the walk never
        // leaves that building.
        var walk = new Walk(_graph, camera, projection, isPortalOpen, traversalBudget)
        {
            Building = _graph.Objects[_graph.Sectors[startSector].ObjectIndex],
        };

        foreach (var window in startWindows)
            walk.Request(startSector, window);

        // This runs only after the whole walk, because windows keep arriving until the last
        // traversal returns.
        foreach (var request in walk.Requests)
            request.Collapse();

        return walk.Requests;
    }

    /// <summary>
    /// The screen bounds of <paramref name="portal"/> on <paramref name="sector"/>, clipped
    /// to <paramref name="through"/>. False when the portal cannot be seen through it.
    /// </summary>
    public static bool TryGetPortalBounds(
        Camera3D camera, SectorScreenProjection projection, Igi2Sector sector,
        MefPortal portal, SectorScreenRect through, out SectorScreenRect bounds)
    {
        ArgumentNullException.ThrowIfNull(sector);
        return SectorPortalProjection.TryGetPortalBounds(
            camera, projection, sector.Position, sector.Orientation, sector.Portals,
            portal, through, out bounds);
    }

    private sealed class Walk(
        Igi2SectorGraph graph, Camera3D camera, SectorScreenProjection projection,
        Func<int, int, bool>? isPortalOpen, int budget)
    {
        private readonly Dictionary<int, Igi2VisibleSector> _byIndex = [];
        private readonly List<Igi2VisibleSector> _requests = [];
        private readonly List<int> _discarded = [];
        private int _traversals;

        public required Igi2SectorObject Building { get; init; }

        public IReadOnlyList<Igi2VisibleSector> Requests => _requests;

        public void Request(int index, SectorScreenRect window)
        {
            // A sector reached by several routes keeps one entry, which gathers every window it
            // was reached through. Each route still traverses it again with its own window,
            // because a different window can expose different portals.
            if (_byIndex.TryGetValue(index, out var request))
                request.Add(window);
            else
            {
                request = new Igi2VisibleSector(index, graph.Sectors[index], window);
                _byIndex.Add(index, request);
                _requests.Add(request);
            }

            Traverse(index, window);
        }

        private void Traverse(int index, SectorScreenRect window)
        {
            // The budget counts every traversal in the whole walk, not the depth of one path. Once
            // it is spent, sectors are still recorded by Request but are no longer expanded.
            if (++_traversals > budget)
                return;

            // _discarded works as a stack of the sectors on the current path. The entry is popped
            // at the end of this method, so a sector reached later by another route can still be
            // entered.
            _discarded.Add(index);

            var sector = graph.Sectors[index];
            foreach (var portal in sector.Portals.PortalSpan)
            {
                // A null callback treats every portal as open.
                if (isPortalOpen is not null && !isPortalOpen(index, portal.Slot))
                    continue;

                if (!TryGetPortalBounds(camera, projection, sector, portal, window, out var beyond))
                    continue;

                // The intersection is what is passed to the next traversal — it is
                // never larger than a window that was already on screen.
                var through = beyond.Intersect(window);
                Admit(portal.Slot, through);
            }

            _discarded.RemoveAt(_discarded.Count - 1);
        }

        // Every sector of the building that holds a portal with the same slot lies beyond it.
        private void Admit(int slot, SectorScreenRect beyond)
        {
            foreach (var sector in Building.Sectors)
            {
                // Sectors on the current path are skipped, so the walk never re-enters a sector it
                // is still inside, including the one it just came through. Without this, paired
                // portals would bounce back and forth until the budget ran out.
                if (_discarded.Contains(sector.Index))
                    continue;

                foreach (var portal in sector.Portals.PortalSpan)
                {
                    if (portal.Slot == slot)
                        Request(sector.Index, beyond);
                }
            }
        }
    }
}
