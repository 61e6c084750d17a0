/*
 * Holds the level's object colliders in two sets, a default set and a player set, each with its
 * own static grid, plus lookups by owning task and by placement so callers can move colliders
 * after construction. Moving a collider through any UpdateTransform overload or a descendant
 * translation flags it and appends it once to the dynamic list for its set. The indexed walks test
 * that list first, then the grid's oversized entries, then grid cells, skipping dynamic entries in
 * the last two so each is tested only through its list. Queries filter entries through shared
 * state: the passable set, the retirement rule built on PlacementDestroyed, the PickupTaken
 * predicate and task activity, but each query applies its own subset of these. Build is the only
 * public way to construct an index, and the two predicate properties are assigned afterwards;
 * until then nothing counts as taken or destroyed.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// The level's object collision, assembled once at world entry: the default and the player's
/// collider sets, each spatially indexed, answering ray casts, traces, identification and
/// walker triangle collection.
/// </summary>
public sealed class ObjectCollisionIndex
{
    /// <summary>
    /// The default collider set; the default grid stores indexes into this array, and Count,
    /// TriangleCount, Bounds and LargestIndex cover only this set.
    /// </summary>
    private readonly ObjectCollisionEntry[] _entries;
    /// <summary>
    /// The player's collider set, which the player casts and player identify walk instead of the
    /// default set.
    /// </summary>
    private readonly ObjectCollisionEntry[] _playerEntries;
    /// <summary>
    /// Spans both sets and is keyed by reference; filled once in the constructor and never changed
    /// after.
    /// </summary>
    private readonly Dictionary<GameTask, ObjectCollisionEntry[]> _entriesByOwner;
    /// <summary>
    /// Same as the owner lookup but keyed by placement, so one placement maps to every entry it
    /// produced in either set.
    /// </summary>
    private readonly Dictionary<WorldPlacement, ObjectCollisionEntry[]> _entriesByPlacement;
    /// <summary>
    /// Both grids are built once from their arrays and hold indexes into them, so neither array may
    /// be reordered or replaced.
    /// </summary>
    private readonly CollisionStaticGrid _defaultGrid;
    private readonly CollisionStaticGrid _playerGrid;

    /// <summary>
    /// With both sets empty, every owner and placement lookup misses and the update calls return
    /// false or zero.
    /// </summary>
    internal static ObjectCollisionIndex EmptyForTesting() => new([], []);

    /// <summary>
    /// Entries of the default set moved at least once; the list only grows, since nothing in this
    /// class removes from it.
    /// </summary>
    private readonly List<ObjectCollisionEntry> _dynamicDefault = new();
    private readonly List<ObjectCollisionEntry> _dynamicPlayer = new();
    /// <summary>
    /// Replaced as a whole by SetHumanBodies; an empty array makes the body cast return at once.
    /// </summary>
    private HumanBody[] _humanBodies = [];
    /// <summary>
    /// Owners whose colliders the passability-honouring queries skip.
    /// </summary>
    private readonly HashSet<GameTask> _passable = new();
    /// <summary>
    /// Keyed by reference; each value is an axis-aligned box in world units, already widened by the
    /// slack.
    /// </summary>
    private readonly Dictionary<GameTask, (Vector3d Min, Vector3d Max)> _sightOpenings = new(ReferenceEqualityComparer.Instance);

    private ObjectCollisionIndex(ObjectCollisionEntry[] entries, ObjectCollisionEntry[] playerEntries)
    {
        _entries = entries;
        _playerEntries = playerEntries;
        // The grids are built first; the loops below only fill the lookup maps.
        _defaultGrid = new(entries);
        _playerGrid = new(playerEntries);
        // Many geometry parts can share one owning task and many sample rows can share one placement.
        // Dictionary gives diagnostics O(parts) lookups instead of scanning the entire level index on each call.
        _entriesByOwner = new(ReferenceEqualityComparer.Instance);
        _entriesByPlacement = new(ReferenceEqualityComparer.Instance);
        // Temporary list-valued maps, frozen into arrays once every entry has been added.
        var byOwner = new Dictionary<GameTask, List<ObjectCollisionEntry>>(ReferenceEqualityComparer.Instance);
        var byPlacement = new Dictionary<WorldPlacement, List<ObjectCollisionEntry>>(ReferenceEqualityComparer.Instance);
        // Default entries are added before player entries, so in any owner's or placement's array
        // the default-set entries come first; TryGetPose relies on that order when it takes the
        // first entry.
        foreach (var entry in entries) AddEntry(entry, byOwner, byPlacement);
        foreach (var entry in playerEntries) AddEntry(entry, byOwner, byPlacement);
        // Converting to arrays fixes each group's order and size for the life of the index.
        foreach (var pair in byOwner) _entriesByOwner.Add(pair.Key, pair.Value.ToArray());
        foreach (var pair in byPlacement) _entriesByPlacement.Add(pair.Key, pair.Value.ToArray());
    }

    private static void AddEntry(
        ObjectCollisionEntry entry,
        Dictionary<GameTask, List<ObjectCollisionEntry>> byOwner,
        Dictionary<WorldPlacement, List<ObjectCollisionEntry>> byPlacement)
    {
        // The entry joins its owner's list and its placement's list, each created on first sight.
        if (!byOwner.TryGetValue(entry.Owner, out var owned))
        {
            owned = new();
            byOwner.Add(entry.Owner, owned);
        }

        owned.Add(entry);
        if (!byPlacement.TryGetValue(entry.Placement, out var placed))
        {
            placed = new();
            byPlacement.Add(entry.Placement, placed);
        }

        placed.Add(entry);
    }

    private void MarkDynamic(ObjectCollisionEntry entry)
    {
        // The flag makes repeated moves of one entry cheap and keeps it from being listed twice.
        if (entry.InDynamicList)
            return;
        entry.InDynamicList = true;
        (entry.IsPlayerSet ? _dynamicPlayer : _dynamicDefault).Add(entry);
    }

    /// <summary>
    /// Marks a task whose geometry may be passed through (an unlocked door, destroyed glass,
    /// a broken cabinet). A passable task contributes nothing to the casts, traces and
    /// triangle collection that honour passability.
    /// </summary>
    public void SetPassable(GameTask owner, bool passable)
    {
        // Removing an owner that was never marked leaves the set unchanged.
        if (passable)
            _passable.Add(owner);
        else
            _passable.Remove(owner);
    }

    /// <summary>
    /// Registers the world region a task's close opens: the union bound of the task's own
    /// closed-state collision meshes, shifted by the displacement and slackened by 3072 units
    /// on every side.
    /// </summary>
    public void SetSightOpening(GameTask owner, bool open, Vector3d displacementMetres = default)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // Closing removes the opening whether or not one was registered.
        if (!open)
        {
            _sightOpenings.Remove(owner);
            return;
        }
        // An owner with no colliders registers nothing, so its opening never matches any point.
        if (!_entriesByOwner.TryGetValue(owner, out var entries) || entries.Length == 0)
            return;
        // Infinite seeds let the first entry's bounds replace them outright.
        var min = new Vector3d(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
        var max = new Vector3d(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);
        // Metres become world units at 4096 per metre; a 0.5 m displacement adds 2048 units to
        // both corners of every entry bound.
        var deltaUnits = displacementMetres * 4096d;
        foreach (var entry in entries)
        {
            // The closed-state bounds are used rather than the entry's current pose, so the
            // opening does not follow later moves unless re-registered.
            var (entryMin, entryMax) = entry.ClosedBounds;
            entryMin += deltaUnits; entryMax += deltaUnits;
            min = new(Math.Min(min.X, entryMin.X), Math.Min(min.Y, entryMin.Y), Math.Min(min.Z, entryMin.Z));
            max = new(Math.Max(max.X, entryMax.X), Math.Max(max.Y, entryMax.Y), Math.Max(max.Z, entryMax.Z));
        }
        // Example: entries spanning X from 1000 to 5000 units with no displacement give an opening
        // from -2072 to 8072 on X, since 3072 units, three quarters of a metre at this scale, is
        // added on each side.
        _sightOpenings[owner] = (new(min.X - 3072, min.Y - 3072, min.Z - 3072),
            new(max.X + 3072, max.Y + 3072, max.Z + 3072));
    }

    /// <summary>Whether <paramref name="point"/> lies inside any registered sight opening.</summary>
    internal bool PortalIsSightOpening(Vector3d point)
    {
        // A linear scan over every opening, with inclusive bounds on all six faces; the first
        // containing box ends the search.
        foreach (var (min, max) in _sightOpenings.Values)
        {
            if (point.X >= min.X && point.X <= max.X
                && point.Y >= min.Y && point.Y <= max.Y
                && point.Z >= min.Z && point.Z <= max.Z)
                return true;
        }
        return false;
    }

    /// <summary>Moves every collider the owning task contributes.</summary>
    public bool UpdateTransform(GameTask owner, Vector3d positionMetres, Matrix3f orientation)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // An unknown owner returns false and changes nothing.
        if (!_entriesByOwner.TryGetValue(owner, out var entries))
            return false;
        foreach (var entry in entries)
        {
            entry.UpdateTransform(positionMetres, orientation);
            // Each moved entry joins its set's dynamic list so the indexed walks stop relying on
            // its grid cells.
            MarkDynamic(entry);
        }
        return true;
    }

    /// <summary>
    /// Applies one Move delta to every collider whose owner descends from <paramref name="parent"/>,
    /// on both the default and the player's layer. Returns how many colliders moved.
    /// </summary>
    public int UpdateDescendantTranslation(GameTask parent, Vector3d displacementMetres)
        => UpdateDescendantTranslation(parent, displacementMetres, null);

    /// <summary>Descendant translation that leaves out owners the skip predicate names.</summary>
    public int UpdateDescendantTranslation(GameTask parent, Vector3d displacementMetres, Func<GameTask, bool>? skip)
    {
        ArgumentNullException.ThrowIfNull(parent);
        // The same 4096 units per metre scale as SetSightOpening.
        var unitsDelta = displacementMetres * 4096d;
        int updated = 0;
        // Both sets are scanned in full; there is no lookup from parent to descendants, so the
        // cost grows with the whole level.
        ReadOnlySpan<ObjectCollisionEntry[]> layers = [_entries, _playerEntries];
        foreach (var layer in layers)
        foreach (var entry in layer)
        {
            // The skip predicate runs before the ancestry walk, so skipped owners cost nothing
            // further.
            if (skip is not null && skip(entry.Owner)) continue;
            // The walk starts at the owner's parent, so colliders owned by the parent task itself
            // do not move; only those of its children, grandchildren and further descendants do.
            for (var owner = entry.Owner.Parent; owner is not null; owner = owner.Parent)
            {
                if (!ReferenceEquals(owner, parent)) continue;
                entry.Translate(unitsDelta);
                MarkDynamic(entry);
                updated++;
                // Stops the walk once the parent is found so the entry is translated exactly once.
                break;
            }
        }
        // Counts colliders moved, not owners; an owner with three parts adds three.
        return updated;
    }

    /// <summary>
    /// Whether a point is inside active collision authored under an ancestor task, tested
    /// against each collider's bounding sphere.
    /// </summary>
    public bool IsPointInTaskVolume(Vector3d position, GameTask ancestor)
    {
        ArgumentNullException.ThrowIfNull(ancestor);
        // Unlike UpdateDescendantTranslation, the ancestor's own colliders count here as well as
        // those of its descendants.
        foreach (var layer in (ReadOnlySpan<ObjectCollisionEntry[]>) [_entries, _playerEntries])
        foreach (var entry in layer)
        {
            // Retired, passable and inactive owners are left out, as are entries without a
            // positive radius; the pickup predicate is not consulted.
            if (!entry.Owner.IsSelfOrDescendantOf(ancestor) || IsRetired(entry)
                || _passable.Contains(entry.Owner) || !ConditionalContainerGate.IsTaskActive(entry.Owner)
                || entry.Radius <= 0d) continue;
            var dx = position.X - entry.Centre.X;
            var dy = position.Y - entry.Centre.Y;
            var dz = position.Z - entry.Centre.Z;
            // Compares squared lengths to avoid a square root; a point exactly on the sphere
            // counts as inside.
            if (dx * dx + dy * dy + dz * dz <= entry.Radius * entry.Radius) return true;
        }
        return false;
    }


    /// <summary>
    /// Moves only the owner's parts whose instance name matches, ignoring case; it returns false
    /// both for an unknown owner and when no part matches.
    /// </summary>
    public bool UpdateTransform(GameTask owner, string instanceName, Vector3d positionMetres, Matrix3f orientation)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // A null or empty name throws before any lookup.
        ArgumentException.ThrowIfNullOrEmpty(instanceName);
        if (!_entriesByOwner.TryGetValue(owner, out var entries))
            return false;

        var updated = false;
        foreach (var entry in entries)
        {
            if (!string.Equals(entry.InstanceName, instanceName, StringComparison.OrdinalIgnoreCase))
                continue;
            entry.UpdateTransform(positionMetres, orientation);
            MarkDynamic(entry);
            updated = true;
        }

        return updated;
    }

    /// <summary>Updates the collider emitted for one exact WGP placement row.</summary>
    public bool UpdateTransform(WorldPlacement placement, Vector3d positionMetres, Matrix3f orientation)
    {
        ArgumentNullException.ThrowIfNull(placement);
        // An unknown placement returns false; every collider that placement produced, in either
        // set, gets the same pose.
        if (!_entriesByPlacement.TryGetValue(placement, out var entries))
            return false;
        foreach (var entry in entries)
        {
            entry.UpdateTransform(positionMetres, orientation);
            MarkDynamic(entry);
        }
        return true;
    }

    /// <summary>Returns the pose of a placement's first collider, its origin in metres.</summary>
    public bool TryGetPose(WorldPlacement placement, out Vector3d positionMetres, out Matrix3f orientation)
    {
        ArgumentNullException.ThrowIfNull(placement);
        // A miss leaves a zero position and an identity orientation so callers never read unset
        // values.
        if (!_entriesByPlacement.TryGetValue(placement, out var entries) || entries.Length == 0)
        {
            positionMetres = default;
            orientation = Matrix3f.Identity;
            return false;
        }
        // The first entry comes from the default set whenever the placement has one there, because
        // of the order the constructor adds entries in.
        var preferred = entries[0];
        // Stored origins are in world units; 8192 units becomes 2 metres.
        positionMetres = preferred.PoseOrigin * (1d / 4096d);
        orientation = preferred.PoseOrientation;
        return true;
    }
    /// <summary>
    /// Counts only the default set.
    /// </summary>
    public int Count => _entries.Length;

    /// <summary>
    /// The dynamic owner whose bounding sphere contains <paramref name="position"/>; where several
    /// do, the one in which the point lies deepest relative to its radius. Inactive owners take
    /// part only when <paramref name="includeInactiveOwners"/> is set.
    /// </summary>
    public bool TryFindContainingDynamicOwner(Vector3d position, bool includeInactiveOwners, out GameTask? owner)
    {
        owner = null;
        // Lower is better, so the largest double seeds the search.
        var bestArea = double.MaxValue;
        foreach (var entry in _entries)
        {
            // Only the default set is searched, and only entries whose own IsDynamic flag is set.
            if (!entry.IsDynamic || IsRetired(entry) || _passable.Contains(entry.Owner)) continue;
            if (!includeInactiveOwners && !ConditionalContainerGate.IsTaskActive(entry.Owner)) continue;
            if (entry.Radius <= 0d) continue;
            var d = position - entry.Centre;
            var distanceSquared = d.X * d.X + d.Y * d.Y + d.Z * d.Z;
            var radiusSquared = entry.Radius * entry.Radius;
            if (distanceSquared > radiusSquared) continue;
            // The squared distance over the squared radius; a point 3 units from the centre of a
            // sphere of radius 6 scores 9 / 36 = 0.25, and a point at the centre scores 0.
            var area = distanceSquared / radiusSquared;
            // An equal score does not skip, so on a tie the later entry wins.
            if (area > bestArea) continue;
            bestArea = area;
            owner = entry.Owner;
        }
        return owner is not null;
    }

    public int TriangleCount
    {
        get
        {
            int total = 0;
            // Recomputed on every read by summing faces across the default set.
            foreach (var entry in _entries) total += entry.Mesh.Faces.Length;
            return total;
        }
    }

    /// <summary>
    /// Build from every level task's placements. <paramref name="models"/> resolves a
    /// model name to its GENE model (the mission's task-type model table, owned by the
    /// caller); names that do not resolve to an object model contribute nothing.
    /// </summary>
    public static ObjectCollisionIndex Build(IEnumerable<WorldPlacement> placements,
        CollisionLayout? collision = null,
        Func<string, MefModel?>? models = null)
    {
        ArgumentNullException.ThrowIfNull(placements);
        // Construction work lives in the builder; this class only takes the two finished arrays.
        var (entries, playerEntries) = ObjectCollisionIndexBuilder.Build(placements, collision, models);
        return new ObjectCollisionIndex(entries, playerEntries);
    }
    /// <summary>
    /// Forwards unchanged to the builder.
    /// </summary>
    internal static bool TryBendSegment(WorldPlacement placement, Func<string,MefModel?> models, CollisionLayout? collision, out MefCollisionMesh level0, out Vector3d origin0, out MefCollisionMesh level1, out Vector3d origin1) =>
        ObjectCollisionIndexBuilder.TryBendSegment(placement, models, collision, out level0, out origin0, out level1, out origin1);

    internal bool IsPassable(GameTask owner) => _passable.Contains(owner);

    /// <summary>
    /// Scene-owned back-reference predicate: the collision entry no longer exists once its pickup
    /// is taken. Supplied after construction (the scene level owns the pickup-flag condition).
    /// </summary>
    public Func<GameTask, bool>? PickupTaken { get; set; }

    /// <summary>
    /// Whether a placement is destroyed: its intact colliders retire and its destroyed-model
    /// colliders take their place.
    /// </summary>
    public Func<WorldPlacement, bool>? PlacementDestroyed { get; set; }

    /// <summary>
    /// Retired when the destroyed state and the entry's model kind disagree: an intact model
    /// retires once its placement is destroyed, and a destroyed model stays retired until then.
    /// With no predicate, every destroyed-model entry counts as retired.
    /// </summary>
    internal bool IsRetired(ObjectCollisionEntry entry)
        => (PlacementDestroyed?.Invoke(entry.Placement) ?? false) != entry.IsDestroyedModel;

    public bool TryCast(Vector3d origin, Vector3d end, out WorldRayHit hit)
    {
        // Indexed walk over the default set, its grid and its dynamic list.
        return CastIndexed(_entries, _defaultGrid, _dynamicDefault, origin, end, out hit);
    }

    public bool TryCastPlacements(
        Vector3d origin,
        Vector3d end,
        IReadOnlyList<WorldPlacement> placements,
        out int struck,
        out WorldRayHit hit)
    {
        ArgumentNullException.ThrowIfNull(placements);
        // Outputs are set before the zero-length return so a miss always reads struck as -1.
        struck = -1;
        hit = default;

        var direction = new Vector3d(end.X - origin.X, end.Y - origin.Y, end.Z - origin.Z);
        if (direction.LengthSquared <= 0d)
            return false;

        var best = default(LocateHit);
        // Placements are tried in list order, and the same best record is passed to every entry,
        // so each result is weighed against all earlier ones; struck keeps the index of the
        // placement whose entry last reported a hit.
        for (var i = 0; i < placements.Count; i++)
        {
            if (!_entriesByPlacement.TryGetValue(placements[i], out var entries))
                continue;
            foreach (var entry in entries)
            {
                // Player-set entries are skipped, and no passable, retired, pickup or activity
                // filter applies here.
                if (!entry.IsPlayerSet
                    && MeetsSphere(origin, direction, entry.Centre, entry.Radius)
                    && entry.TryLocateCast(origin, direction, ref best))
                {
                    hit = best.Hit;
                    struck = i;
                }
            }
        }
        return struck >= 0;
    }

    public void CollectTriangles(Vector3d min, Vector3d max, List<CollisionTriangle> into)
    {
        ArgumentNullException.ThrowIfNull(into);

        // Dynamic entries are tested whatever cells the query box covers.
        foreach (var entry in _dynamicDefault)
            CollectEntry(entry, min, max, into);

        foreach (var index in _defaultGrid.Oversized)
        {
            var entry = _entries[index];
            // Dynamic entries in the oversized list were already collected above.
            if (!entry.IsDynamic)
                CollectEntry(entry, min, max, into);
        }

        // Resets the visited stamps so an entry listed in several cells is collected once.
        _defaultGrid.BeginQuery();
        // Cells are keyed by X and Y only; height is filtered by the sphere and box test in
        // CollectEntry.
        var iStart = CollisionStaticGrid.CellOf(min.X);
        var iEnd = CollisionStaticGrid.CellOf(max.X);
        var jStart = CollisionStaticGrid.CellOf(min.Y);
        var jEnd = CollisionStaticGrid.CellOf(max.Y);
        for (var i = iStart; i <= iEnd; i++)
        for (var j = jStart; j <= jEnd; j++)
        {
            if (!_defaultGrid.TryGetCell(i, j, out var cellEntries)) continue;
            foreach (var index in cellEntries)
            {
                var entry = _entries[index];
                if (!_defaultGrid.AlreadyVisited(index) && !entry.IsDynamic)
                    CollectEntry(entry, min, max, into);
            }
        }
    }

    private void CollectEntry(ObjectCollisionEntry entry, Vector3d min, Vector3d max, List<CollisionTriangle> into)
    {
        // Taken pickups, retired entries, passable owners and inactive owners contribute no
        // triangles.
        if ((PickupTaken?.Invoke(entry.Owner) ?? false)
            || IsRetired(entry)
            || _passable.Contains(entry.Owner)
            || !ConditionalContainerGate.IsTaskActive(entry.Owner)) return;
        // Distance from the bounding sphere's centre to the query box.
        double dx = Math.Max(min.X - entry.Centre.X, Math.Max(0d, entry.Centre.X - max.X));
        // Per axis this is zero when the centre lies within the box's range, else the gap to the
        // nearer face; with the box from 0 to 10, a centre at 14 gives 4 and a centre at -3 gives
        // 3.
        double dy = Math.Max(min.Y - entry.Centre.Y, Math.Max(0d, entry.Centre.Y - max.Y));
        double dz = Math.Max(min.Z - entry.Centre.Z, Math.Max(0d, entry.Centre.Z - max.Z));
        // The sphere must reach the box, touching included, before the entry's own triangle test
        // runs.
        if (dx * dx + dy * dy + dz * dz > entry.Radius * entry.Radius) return;
        entry.CollectTriangles(min, max, into);
    }

    public bool TryCastIgnoring(GameTask ignoredOwner, Vector3d origin, Vector3d end, out WorldRayHit hit)
        => TryCastIgnoring(ignoredOwner, origin, end, out hit, out _, out _);

    public bool TryCastIgnoring(GameTask ignoredOwner, Vector3d origin, Vector3d end, out WorldRayHit hit, out GameTask? hitOwner)
        => TryCastIgnoring(ignoredOwner, origin, end, out hit, out hitOwner, out _);

    /// <summary>
    /// igCast with the acting object's own collision excepted. <paramref name="hitLabel"/> is the
    /// mesh-part instance name of the entry struck, which the exception predicates (exe condition 4)
    /// are reasoned against alongside the owner task.
    /// </summary>
    public bool TryCastIgnoring(GameTask ignoredOwner, Vector3d origin, Vector3d end, out WorldRayHit hit, out GameTask? hitOwner, out string hitLabel)
    {
        // The trace mask and ignored owner travel in the request, so the exclusion is handled by
        // the trace test rather than here.
        var request = new WorldTraceRequest(origin, end, WorldTraceMask.World, ignoredOwner);
        if (TryTrace(in request, out var traceHit))
        {
            hit = traceHit.RayHit;
            hitOwner = traceHit.Owner;
            hitLabel = traceHit.Label;
            return true;
        }
        hit = default;
        hitOwner = null;
        // A miss reports an empty label rather than null.
        hitLabel = string.Empty;
        return false;
    }

    /// <summary>
    /// Installs the human body capsules that player casts test alongside the player's collider set.
    /// </summary>
    public void SetHumanBodies(IReadOnlyList<HumanBody> bodies)
    {
        ArgumentNullException.ThrowIfNull(bodies);
        // Zero bodies store an empty array, which makes the body cast return at once.
        if (bodies.Count == 0)
        {
            _humanBodies = [];
            return;
        }

        // Copied so later changes to the caller's list do not reach the index.
        var copy = new HumanBody[bodies.Count];
        for (var i = 0; i < bodies.Count; i++) copy[i] = bodies[i];
        _humanBodies = copy;
    }

    /// <summary>
    /// Whether the player's collider set holds an entry with this instance name.
    /// </summary>
    public bool ContainsPlayerEntry(string instanceName) =>
        _playerEntries.Any(entry =>
            string.Equals(entry.InstanceName, instanceName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Protagonist-cast sibling of <see cref="TryIdentifyForPlayer"/>.</summary>
    public bool TryCastForPlayer(Vector3d origin, Vector3d end, out WorldRayHit hit)
    {
        // The player set is walked with the retail arithmetic flag set, then the body capsules are
        // tested separately.
        bool struck = CastIndexed(_playerEntries, _playerGrid, _dynamicPlayer, origin, end, out hit, retailArithmetic: true);
        if (CastHumanBodies(origin, end, out var bodyHit))
        {
            // A body replaces a collider hit only when strictly nearer; on equal distances the
            // collider hit stands.
            if (!struck || bodyHit.Distance < hit.Distance)
            {
                hit = bodyHit;
                struck = true;
            }
        }
        return struck;
    }

    private bool CastHumanBodies(Vector3d origin, Vector3d end, out WorldRayHit hit)
    {
        hit = default;
        if (_humanBodies.Length == 0) return false;
        // Direction spans the whole segment, so a capsule scale of 1 lands on the end point.
        var direction = new Vector3d(end.X - origin.X, end.Y - origin.Y, end.Z - origin.Z);
        double length = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y + direction.Z * direction.Z);
        if (length <= 0d) return false;

        double best = double.MaxValue;
        var bestPoint = default(Vector3d);
        var bestNormal = default(Vector3f);
        foreach (var body in _humanBodies)
        {
            if (!RayCapsule.Intersect(origin, direction, body.AxisA, body.AxisB, body.Radius, out double scale, out var normal))
                continue;
            // Only a strictly smaller scale replaces the best, so the first of equally near
            // capsules is kept.
            if (scale >= best) continue;
            best = scale;
            bestPoint = new(origin.X + direction.X * scale, origin.Y + direction.Y * scale, origin.Z + direction.Z * scale);
            bestNormal = new((float)normal.X, (float)normal.Y, (float)normal.Z);
        }
        // The seed surviving means no capsule was struck.
        if (best >= double.MaxValue) return false;
        // Scale times segment length gives distance in world units; a scale of 0.25 on an 800-unit
        // segment gives 200.
        hit = new(bestPoint, bestNormal, best * length, 0, false, false);
        return true;
    }

    public bool TryTrace(in WorldTraceRequest request, out WorldTraceHit hit)
    {
        // The trace walks only the default set, its grid and its dynamic list.
        var test = new ObjectCollisionTraceTest(this, request);
        bool struck = WalkIndexed(_entries, _defaultGrid, _dynamicDefault, request.Origin, request.End, ref test);
        hit = test.Hit;
        return struck;
    }

    /// <summary>
    /// A plain linear scan that skips the passable and activity checks and screens each entry
    /// against its closed-state centre.
    /// </summary>
    public bool TryCastWithDoorsShut(Vector3d origin, Vector3d end, out WorldRayHit hit)
        => Cast(_entries, origin, end, false, out hit);

    private bool CastIndexed(
        ObjectCollisionEntry[] set,
        CollisionStaticGrid grid,
        List<ObjectCollisionEntry> dynamics,
        Vector3d origin,
        Vector3d end,
        out WorldRayHit hit,
        bool retailArithmetic = false)
    {
        // The test struct carries the end point alongside the flag and is passed by reference, so
        // its hit is read back afterwards.
        var test = new ObjectCollisionRayTest(this) { RetailArithmetic = retailArithmetic, End = end };
        bool struck = WalkIndexed(set, grid, dynamics, origin, end, ref test);
        hit = test.Hit;
        return struck;
    }

    /// <summary>
    /// Walks a collision set spatially: dynamic entries and the oversized backstop first, then
    /// the static entries of each grid cell the segment crosses, cell by cell along the ray.
    /// The visited stamp makes sure no entry is tested twice.
    /// </summary>
    internal static bool WalkIndexed<TTest>(
        ObjectCollisionEntry[] set,
        CollisionStaticGrid grid,
        List<ObjectCollisionEntry> dynamics,
        Vector3d origin,
        Vector3d end,
        ref TTest test)
        where TTest : struct, IObjectCollisionEntryTest
    {
        // A zero-length segment tests nothing and reports no hit.
        var direction = new Vector3d(end.X - origin.X, end.Y - origin.Y, end.Z - origin.Z);
        if (Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y
            + direction.Z * direction.Z) <= 0d)
            return false;

        // Shared by every test in this walk, so each compares against the nearest found so far.
        double nearest = double.MaxValue;
        bool struck = false;

        foreach (var entry in dynamics)
            struck |= test.Test(entry, origin, direction, ref nearest);
        foreach (var index in grid.Oversized)
        {
            var entry = set[index];
            // Dynamic entries were tested in the loop above.
            if (entry.IsDynamic) continue;
            struck |= test.Test(entry, origin, direction, ref nearest);
        }

        // Resets the visited stamps for this walk's cell loop.
        grid.BeginQuery();
        // The march runs in X and Y only, from the origin's cell towards the end's cell.
        var i = CollisionStaticGrid.CellOf(origin.X);
        var j = CollisionStaticGrid.CellOf(origin.Y);
        var iEnd = CollisionStaticGrid.CellOf(end.X);
        var jEnd = CollisionStaticGrid.CellOf(end.Y);
        // A zero component gives a step of zero and infinite crossing values, so that axis never
        // advances.
        int iStep = direction.X > 0d ? 1 : direction.X < 0d ? -1 : 0;
        int jStep = direction.Y > 0d ? 1 : direction.Y < 0d ? -1 : 0;
        double cell = CollisionStaticGrid.CellUnits;
        // Segment parameter, 0 at the origin and 1 at the end, where the ray next crosses a cell
        // boundary on X. With cell size C, origin.X at 0.25C and direction.X of 2C, the first
        // crossing is at (C - 0.25C) / 2C = 0.375.
        var xNext = iStep == 0 ? double.MaxValue : ((i + (iStep > 0 ? 1 : 0)) * cell - origin.X) / direction.X;
        var yNext = jStep == 0 ? double.MaxValue : ((j + (jStep > 0 ? 1 : 0)) * cell - origin.Y) / direction.Y;
        // Parameter span of one whole cell on this axis; in the example above, C / 2C = 0.5.
        var xDelta = iStep == 0 ? double.MaxValue : cell / Math.Abs(direction.X);
        var yDelta = jStep == 0 ? double.MaxValue : cell / Math.Abs(direction.Y);

        // A backstop only: the march ends on reaching the end cell or passing the segment's end.
        for (int steps = 0; steps < 16384; steps++)
        {
            if (grid.TryGetCell(i, j, out var cellEntries))
            {
                foreach (var index in cellEntries)
                {
                    if (grid.AlreadyVisited(index)) continue;
                    var entry = set[index];
                    if (entry.IsDynamic) continue;
                    struck |= test.Test(entry, origin, direction, ref nearest);
                }
            }

            // Reaching the end cell stops the march after testing it.
            if (i == iEnd && j == jEnd) break;

            var t = Math.Min(xNext, yNext);
            // Stops when the next crossing lies beyond the segment's end, or when a hit's nearest
            // value is no greater than the next crossing parameter.
            if (t >= 1d || (struck && nearest <= t)) break;
            // Only one axis advances per step, Y on a tie, so a ray through a cell corner still
            // visits a neighbouring cell rather than skipping diagonally.
            if (xNext < yNext) { i += iStep; xNext += xDelta; }
            else { j += jStep; yNext += yDelta; }
        }
        return struck;
    }

    internal bool TestEntry(ObjectCollisionEntry entry, Vector3d origin, Vector3d direction,
        ref double nearest, ref WorldRayHit hit, Vector3d? retailEnd = null)
    {
        // The sphere screen runs first, before any predicate is invoked.
        if (!MeetsSphere(origin, direction, entry.Centre, entry.Radius)) return false;
        if ((PickupTaken?.Invoke(entry.Owner) ?? false)
            || IsRetired(entry)
            || _passable.Contains(entry.Owner)
            || !ConditionalContainerGate.IsTaskActive(entry.Owner)) return false;
        // Entries that support it take the retail ray against the segment's end.
        WorldRayHit candidate;
        // The retail path applies only when an end point is supplied and the entry supports it;
        // otherwise the general cast runs.
        if (retailEnd is { } end && entry.SupportsRetailRay)
        {
            if (!entry.TryCastRetail(origin, end, ref nearest, out candidate)) return false;
        }
        else if (!entry.TryCast(origin, direction, ref nearest, false, false, null, out candidate))
        {
            return false;
        }
        // Hit is written only on success, so the caller's earlier best survives a miss.
        hit = candidate;
        return true;
    }

    private bool Cast(
        ObjectCollisionEntry[] entries,
        Vector3d origin,
        Vector3d end,
        bool honourPassable,
        out WorldRayHit hit)
    {
        // Hit starts cleared so a miss or a zero-length segment returns a default value.
        hit = default;
        var direction = new Vector3d(end.X - origin.X, end.Y - origin.Y, end.Z - origin.Z);
        if (Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y
            + direction.Z * direction.Z) <= 0d)
        {
            return false;
        }

        double nearest = double.MaxValue;
        bool struck = false;
        // A linear scan over the whole array, with no grid and no dynamic list.
        foreach (var entry in entries)
        {
            if (PickupTaken?.Invoke(entry.Owner) ?? false)
            {
                continue;
            }

            if (IsRetired(entry))
            {
                continue;
            }

            // Without passability, passable and inactive owners are still struck; taken pickups
            // and retired entries are always skipped.
            if (honourPassable)
            {
                if (_passable.Contains(entry.Owner)
                    || !ConditionalContainerGate.IsTaskActive(entry.Owner))
                    continue;
            }

            // The shut-door cast screens against the entry's closed-state centre, matching the
            // flag passed to the entry's cast.
            var sphereCentre = honourPassable ? entry.Centre : entry.ClosedCentre;
            if (!MeetsSphere(origin, direction, sphereCentre, entry.Radius)) continue;
            if (entry.TryCast(origin, direction, ref nearest, !honourPassable, false, null, out var candidate))
            {
                hit = candidate;
                struck = true;
            }
        }

        return struck;
    }

    /// <summary>The bounding sphere of the entry at <paramref name="index"/>.</summary>
    public (Vector3d Centre, double Radius) Bounds(int index)
    {
        // Bounds come from the default set only, so a valid index runs from zero to Count minus
        // one.
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, _entries.Length);
        var entry = _entries[index];
        return (entry.Centre, entry.Radius);
    }

    public int LargestIndex()
    {
        // Of equal largest radii, the first entry is kept.
        var index = -1;
        var radius = -1d;
        // Strictly greater only, so an empty set returns -1 and entries with negative radii are
        // never chosen.
        for (var i = 0; i < _entries.Length; i++)
        {
            if (_entries[i].Radius <= radius) continue;
            radius = _entries[i].Radius;
            index = i;
        }
        return index;
    }

    public WorldRayCast Caster() => TryCast;
    public WorldRayCast PlayerCaster() => TryCastForPlayer;
    /// <summary>
    /// A linear scan over the player set that ignores passability and activity, unlike the indexed
    /// PlayerCaster.
    /// </summary>
    public WorldRayCast PlayerRegistrationCaster() => TryCastForPlayerAtRegistration;
    private bool TryCastForPlayerAtRegistration(Vector3d origin, Vector3d end, out WorldRayHit hit)
    {
        return Cast(_playerEntries, origin, end, false, out hit);
    }

    public WorldTraceCast Tracer() => TryTrace;

    /// <summary>
    /// Packages the shut-door cast as a delegate.
    /// </summary>
    public WorldRayCast CasterWithDoorsShut() => TryCastWithDoorsShut;

    /// <summary>
    /// Of the entries the ray crosses, the nearest object's label.
    /// </summary>
    public bool TryIdentify(Vector3d origin, Vector3d end, out string label, out WorldRayHit hit)
        => TryIdentify(origin, end, out label, out _, out hit);

    /// <summary>Identify with the consumed entry's placement.</summary>
    public bool TryIdentify(Vector3d origin, Vector3d end, out string label, out WorldPlacement? placement, out WorldRayHit hit)
    {
        hit = default;
        label = string.Empty;
        placement = null;
        var direction = new Vector3d(end.X - origin.X, end.Y - origin.Y, end.Z - origin.Z);
        if (Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y
            + direction.Z * direction.Z) <= 0d)
            return false;

        double nearest = double.MaxValue;
        bool struck = false;
        // A linear scan of the default set that skips neither taken pickups nor passable owners.
        foreach (var entry in _entries)
        {
            if (IsRetired(entry))
                continue;
            if (!ConditionalContainerGate.IsTaskActive(entry.Owner))
                continue;
            if (!MeetsSphere(origin, direction, entry.Centre, entry.Radius)) continue;
            // Nearest is carried across entries, so the outputs end up describing the last entry
            // whose cast succeeded against it.
            if (!entry.TryCast(origin, direction, ref nearest, false, false, null, out var candidate)) continue;
            hit = candidate;
            label = entry.Label;
            placement = entry.Placement;
            struck = true;
        }
        return struck;
    }

    /// <summary>Player-ray identify over the player's parser entry set.</summary>
    public bool TryIdentifyForPlayer(Vector3d origin, Vector3d end, out string label,
        out GameTask? owner, out WorldRayHit hit)
    {
        hit = default;
        label = string.Empty;
        owner = null;
        var direction = new Vector3d(end.X - origin.X, end.Y - origin.Y, end.Z - origin.Z);
        if (Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y
            + direction.Z * direction.Z) <= 0d) return false;
        double nearest = double.MaxValue;
        bool struck = false;
        // Player-set identify skips passable owners but still ignores the pickup predicate.
        foreach (var entry in _playerEntries)
        {
            if (IsRetired(entry)) continue;
            if (_passable.Contains(entry.Owner)) continue;
            if (!ConditionalContainerGate.IsTaskActive(entry.Owner)) continue;
            if (!MeetsSphere(origin, direction, entry.Centre, entry.Radius)) continue;
            if (!entry.TryCast(origin, direction, ref nearest, false, false, null, out var candidate)) continue;
            hit = candidate;
            label = entry.Label;
            owner = entry.Owner;
            struck = true;
        }
        return struck;
    }

    /// <summary>
    /// The bounding-sphere screen run before an entry's own test: whether the segment
    /// from <paramref name="origin"/> along <paramref name="direction"/> (parameter 0 to 1)
    /// starts inside or crosses the sphere.
    /// </summary>
    internal static bool MeetsSphere(Vector3d origin, Vector3d direction,
        Vector3d centre, double radius)
    {
        // Solves |o + t d - c|^2 = r^2 as a t^2 + b t + c = 0, with o the origin relative to the
        // centre.
        double ox = origin.X - centre.X, oy = origin.Y - centre.Y, oz = origin.Z - centre.Z;
        double a = direction.X * direction.X + direction.Y * direction.Y + direction.Z * direction.Z;
        double b = 2d * (ox * direction.X + oy * direction.Y + oz * direction.Z);
        double c = ox * ox + oy * oy + oz * oz - radius * radius;
        // A non-positive c means the origin lies inside or on the sphere.
        if (c <= 0d) return true;
        double discriminant = b * b - 4d * a * c;
        // No real roots: the infinite line misses the sphere.
        if (discriminant < 0d) return false;
        double root = Math.Sqrt(discriminant);
        // Every caller shown rejects a zero-length direction first, so a is positive and the
        // division is defined.
        double tNear = (-b - root) / (2d * a), tFar = (-b + root) / (2d * a);
        // True when entry or exit falls within the segment, or when the sphere contains the whole
        // segment. Example: origin (0,0,0), direction (10,0,0), centre (5,0,0), radius 1 gives a =
        // 100, b = -100, c = 24, roots 0.4 and 0.6, so it meets.
        return (tNear >= 0d && tNear <= 1d)
            || (tFar >= 0d && tFar <= 1d)
            || (tNear < 0d && tFar > 1d);
    }
}
