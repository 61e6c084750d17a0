/*
 * Gathers the static collision objects of a level from its task graph: placed models, the objects
 * those models carry, and segments between spline waypoints. Each object goes into an append-only
 * list, and its index is filed in every 65536-unit XY grid cell its clear radius reaches. Cast
 * walks only the cells under each segment's top-down box, plus any vehicles passed in. Glass panes
 * hold a break flag that MarkLevelStart snapshots, ResetToLevelStart restores and ExchangeGlass
 * reads or writes in list order.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
namespace FentaTec.Game.World;

/// <summary>
/// The solid part of an authored level. The object graph provides its positions
/// and model names; the retained MEF gives its collision mesh and clear
/// radius.
/// </summary>
public sealed class RetailWorldObjects : ILevelReset
{
    /// <summary>
    /// Side of one square grid cell in world units; only X and Y are bucketed, so Z never affects
    /// which cells an object or segment touches.
    /// </summary>
    private const double Cell = 65536;

    /// <summary>
    /// Append-only store of placed objects; an object's position here is the id held in grid
    /// buckets, so removing or reordering entries would break the grid.
    /// </summary>
    private readonly List<object> _objects = [];
    /// <summary>
    /// Maps an (X, Y) cell coordinate from CellOf to the indices of every object whose radius box
    /// overlaps that cell; an object can appear in many buckets.
    /// </summary>
    private readonly Dictionary<(long X, long Y), List<int>> _grid = [];
    /// <summary>
    /// Scratch buffers reused by Cast for every segment and every call, cleared before each
    /// segment's gathering.
    /// </summary>
    private readonly List<object> _candidates = [];
    private readonly HashSet<int> _seen = [];
    /// <summary>
    /// Panes that were broken when MarkLevelStart last ran; empty until then.
    /// </summary>
    private readonly HashSet<RetailGlassPane> _brokenAtStart = [];

    public int Count => _objects.Count;

    public void MarkLevelStart()
    {
        // Only panes reachable as the owner of a RetailRayModel in the list are tracked, which
        // means glass attachments made by AddAttachments.
        _brokenAtStart.Clear();
        foreach (object candidate in _objects)
            if (candidate is RetailRayModel model && model.Owner is RetailGlassPane glass && glass.IsBroken)
                _brokenAtStart.Add(glass);
    }

    public void ResetToLevelStart(ObjectCollisionIndex solids)
    {
        // A pane is restored to broken exactly when it was in the snapshot, so without an earlier
        // MarkLevelStart every pane becomes unbroken.
        foreach (object candidate in _objects)
            if (candidate is RetailRayModel model && model.Owner is RetailGlassPane glass)
                glass.IsBroken = _brokenAtStart.Contains(glass);
    }

    public void ExchangeGlass(Saves.StateExchange exchange)
    {
        ArgumentNullException.ThrowIfNull(exchange);
        // Panes are gathered in list order, which follows build order.
        RetailGlassPane[] panes = [.. _objects.OfType<RetailRayModel>().Select(m => m.Owner).OfType<RetailGlassPane>()];
        // Values are matched to panes by position only, so reading relies on the level being built
        // in the same order as when it was written; extra values or extra panes beyond the shorter
        // length are left alone.
        bool[] values = exchange.Run<bool>([.. panes.Select(p => p.IsBroken)], (e, b) => e.Bool(b));
        if (exchange.IsReading)
            for (int i = 0; i < panes.Length && i < values.Length; i++)
                panes[i].IsBroken = values[i];
    }

    // Spline segments left out because their waypoint is marked Align.
    public int SkippedRigidSegments { get; private set; }

    /// <summary>
    /// Tasks of these type names are never placed here; matching is ordinal and case-sensitive.
    /// </summary>
    static readonly HashSet<string> MovingTypes = new(StringComparer.Ordinal) { "Car", "Heli", "Train", "Plane" };

    public static RetailWorldObjects Build(
        GameTask levelRoot,
        Func<string, MefModel?> models,
        Func<string, MagicObjectDefinition?>? magic = null,
        Func<MagicObjectDefinition, bool>? isGlass = null)
    {
        // Any DeclaredTask lacking a non-empty Model, a Vector3d Position or a Vector3f
        // Orientation is passed over, as are non-declared tasks.
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(models);
        RetailWorldObjects world = new();
        // Cache of collision meshes by model name, compared case-insensitively, shared with
        // AddAttachments; a null entry records a model with no usable mesh so it is not read
        // again.
        Dictionary<string, (RetailRayMesh Mesh, float Clear)?> meshes = new(StringComparer.OrdinalIgnoreCase);
        foreach (GameTask item in levelRoot.Descendants())
        {
            if (item is not DeclaredTask task)
                continue;
            // Spline containers are handled whole by AddSpline and their children are not treated
            // as placed models.
            if (string.Equals(task.Type.Name, "SplineObj", StringComparison.Ordinal))
            {
                world.AddSpline(task, models);
                continue;
            }
            if (MovingTypes.Contains(task.Type.Name))
                continue;
            if (Value(task, "Model") is not string name || name.Length == 0)
                continue;
            if (Value(task, "Position") is not Vector3d position)
                continue;
            if (Value(task, "Orientation") is not Vector3f orientation)
                continue;
            if (!meshes.TryGetValue(name, out (RetailRayMesh Mesh, float Clear)? mesh))
            {
                MefModel? model = models(name);
                // Only the first collision mesh of the model is used, and only when it has faces;
                // the model's NativeMarkerBound becomes both the object's clear radius and its
                // grid radius.
                mesh = model is not null && MefCollisionMesh.TryRead(model.Container, 0, out MefCollisionMesh? geometry)
                    && geometry is { Faces.Length: > 0 }
                    ? (new RetailRayMesh(geometry), model.NativeMarkerBound)
                    : null;
                meshes[name] = mesh;
            }
            if (!mesh.HasValue)
                continue;
            RetailRayModel candidate = new(task, mesh.Value.Mesh, mesh.Value.Clear);
            candidate.Position[0] = position.X;
            candidate.Position[1] = position.Y;
            candidate.Position[2] = position.Z;
            // The orientation angles become the row-major 3×3 matrix M that AddAttachments later
            // reads as rows m[0..2], m[3..5], m[6..8].
            RetailSplineSegment.AnglesToMatrix(orientation.X, orientation.Y, orientation.Z).CopyTo(candidate.M, 0);
            world.Add(candidate, position, mesh.Value.Clear * 1f);
            // A model may carry objects of its own; they are placed in the scene as well.
            if (magic is not null && models(name) is { } graph)
                world.AddAttachments(task, graph, candidate.Position, candidate.M, models, magic, meshes, 0, isGlass);
        }
        return world;
    }

    /// A static model may carry objects of its own (the shattering pane's left edge); they live in the scene, but in none
    /// of its savings.
    private void AddAttachments(
        DeclaredTask owner, MefModel model, double[] position, float[] m,
        Func<string, MefModel?> models, Func<string, MagicObjectDefinition?> magic,
        Dictionary<string, (RetailRayMesh Mesh, float Clear)?> meshes, int depth, Func<MagicObjectDefinition, bool>? isGlass = null)
    {
        // Depths 0 through 16 are processed, so at most seventeen nested levels of attachments are
        // placed.
        if (depth > 16)
            return;
        foreach (MefAttachment attachment in model.Attachments)
        {
            // Attachments without a definition, or whose definition names no model or an unknown
            // model, are skipped along with everything beneath them.
            MagicObjectDefinition? definition = magic(attachment.Name);
            if (definition is not { } def || def.Model.Length == 0)
                continue;
            MefModel? child = models(def.Model);
            if (child is null)
                continue;
            double ax = attachment.Position.X, ay = attachment.Position.Y, az = attachment.Position.Z;
            // World position is M times the attachment offset plus the owner's position; with M
            // the identity, offset (1, 2, 3) and position (10, 20, 30) the result is (11, 22, 33).
            double cx = X87.Add(((X87)m[1] * (X87)ay + (X87)m[2] * (X87)az + (X87)m[0] * (X87)ax).Value, position[0]);
            double cy = X87.Add(((X87)m[4] * (X87)ay + (X87)m[5] * (X87)az + (X87)m[3] * (X87)ax).Value, position[1]);
            double cz = X87.Add(((X87)m[7] * (X87)ay + (X87)m[8] * (X87)az + (X87)m[6] * (X87)ax).Value, position[2]);
            // Each entry of the child orientation is row i of M dotted with column j of this
            // basis, so the child's matrix is M × basis before Orthonormalise rebuilds it.
            float[] basis = RetailPlaneSpawn.AttachmentBasis(attachment.Orientation);
            // X87: the running product must round the same on every host.
            float[] childOrientation = Orthonormalise([
                ((X87)basis[3] * (X87)m[1] + (X87)basis[6] * (X87)m[2] + (X87)basis[0] * (X87)m[0]).F, ((X87)basis[4] * (X87)m[1] + (X87)basis[7] * (X87)m[2] + (X87)basis[1] * (X87)m[0]).F, ((X87)basis[5] * (X87)m[1] + (X87)basis[8] * (X87)m[2] + (X87)basis[2] * (X87)m[0]).F,
                ((X87)basis[3] * (X87)m[4] + (X87)basis[6] * (X87)m[5] + (X87)basis[0] * (X87)m[3]).F, ((X87)basis[4] * (X87)m[4] + (X87)basis[7] * (X87)m[5] + (X87)basis[1] * (X87)m[3]).F, ((X87)basis[5] * (X87)m[4] + (X87)basis[8] * (X87)m[5] + (X87)basis[2] * (X87)m[3]).F,
                ((X87)basis[3] * (X87)m[7] + (X87)basis[6] * (X87)m[8] + (X87)basis[0] * (X87)m[6]).F, ((X87)basis[4] * (X87)m[7] + (X87)basis[7] * (X87)m[8] + (X87)basis[1] * (X87)m[6]).F, ((X87)basis[5] * (X87)m[7] + (X87)basis[8] * (X87)m[8] + (X87)basis[2] * (X87)m[6]).F]);
            // The same cache as Build uses, so a model placed directly and as an attachment shares
            // one mesh.
            if (!meshes.TryGetValue(def.Model, out (RetailRayMesh Mesh, float Clear)? mesh))
            {
                mesh = MefCollisionMesh.TryRead(child.Container, 0, out MefCollisionMesh? geometry)
                    && geometry is { Faces.Length: > 0 }
                    ? (new RetailRayMesh(geometry), child.NativeMarkerBound)
                    : null;
                meshes[def.Model] = mesh;
            }
            double[] childPosition = [cx, cy, cz];
            if (mesh.HasValue)
            {
                // A glass model's instance is a RetailGlassPane carrying its own break state, not the owning task.
                object kind = isGlass is not null && isGlass(def) ? new RetailGlassPane(owner, new Vector3d(cx, cy, cz)) : owner;
                RetailRayModel candidate = new(kind, mesh.Value.Mesh, mesh.Value.Clear);
                candidate.Position[0] = cx;
                candidate.Position[1] = cy;
                candidate.Position[2] = cz;
                childOrientation.CopyTo(candidate.M, 0);
                Add(candidate, new Vector3d(cx, cy, cz), mesh.Value.Clear * 1f);
            }
            // Recursion uses the child's world position and orientation, and runs even when the
            // child has no mesh, so deeper attachments are still placed; isGlass is not passed on,
            // so below the first level no instance becomes a RetailGlassPane.
            AddAttachments(owner, child, childPosition, childOrientation, models, magic, meshes, depth + 1);
        }
    }

    // Rebuilds the rows as an orthonormal basis by cross products, leaving a zero row unnormalised.
    private static float[] Orthonormalise(float[] v)
    {
        float[] r = new float[9];
        r[0] = v[0];
        r[1] = v[1];
        r[2] = v[2];
        if (v[0] != 0 || v[1] != 0 || v[2] != 0)
        {
            // Row 0 is scaled to unit length; a zero row 0 is copied through as zeros.
            X87 d = (X87)1d / X87.Sqrt((X87)v[0] * (X87)v[0] + (X87)v[1] * (X87)v[1] + (X87)v[2] * (X87)v[2]);
            r[0] = ((X87)v[0] * d).F;
            r[1] = ((X87)r[1] * d).F;
            r[2] = ((X87)r[2] * d).F;
        }
        // Row 1 is rebuilt as row 2 × row 0 of the input (row 0 before scaling), so the input's
        // middle row is never read.
        float rx = ((X87)v[2] * (X87)v[7] - (X87)v[1] * (X87)v[8]).F, ry = (-((X87)v[6] * (X87)v[2] - (X87)v[0] * (X87)v[8])).F, rz = ((X87)v[6] * (X87)v[1] - (X87)v[0] * (X87)v[7]).F;
        // Row 2 is rebuilt as the unit row 0 × the new row 1, which makes the three rows mutually
        // perpendicular.
        float sx = ((X87)rz * (X87)r[1] - (X87)ry * (X87)r[2]).F, sy = (-((X87)rz * (X87)r[0] - (X87)rx * (X87)r[2])).F, sz = ((X87)ry * (X87)r[0] - (X87)rx * (X87)r[1]).F;
        r[3] = rx;
        r[4] = ry;
        r[5] = rz;
        r[6] = sx;
        r[7] = sy;
        r[8] = sz;
        // Each rebuilt row is scaled separately and left as is when zero, so a degenerate input
        // yields zero rows rather than division by zero.
        if (rx != 0 || ry != 0 || rz != 0)
        {
            X87 d = (X87)1d / X87.Sqrt((X87)rz * (X87)rz + (X87)ry * (X87)ry + (X87)rx * (X87)rx);
            r[3] = ((X87)rx * d).F;
            r[4] = ((X87)r[4] * d).F;
            r[5] = ((X87)r[5] * d).F;
        }
        if (sx != 0 || sy != 0 || sz != 0)
        {
            X87 d = (X87)1d / X87.Sqrt((X87)sx * (X87)sx + (X87)sy * (X87)sy + (X87)sz * (X87)sz);
            r[6] = ((X87)sx * d).F;
            r[7] = ((X87)r[7] * d).F;
            r[8] = ((X87)r[8] * d).F;
        }
        return r;
    }

    /// <summary>
    /// Floor keeps negative values in the cell below zero: -1 maps to cell -1, 65535 to 0 and 65536
    /// to 1.
    /// </summary>
    private static long CellOf(double value) => (long)Math.Floor(value / Cell);

    /// <summary>
    /// Casts each segment against the placed objects in the grid cells its top-down box touches, then
    /// against <paramref name="vehicles"/>, keeping each slot's nearest hit. An object owned by
    /// <paramref name="owner"/> (the caster itself) is passed over, as is one whose owner
    /// <paramref name="present"/> says is not there.
    /// </summary>
    public void Cast(ReadOnlySpan<Vector3d> starts, ReadOnlySpan<Vector3d> ends, Span<RetailRayResult> results,
        object? owner, IReadOnlyList<RetailRayModel>? vehicles, Func<object, bool>? present)
    {
        // Iteration follows results.Length, so starts and ends must hold at least as many entries.
        for (int i = 0; i < results.Length; i++)
        {
            Vector3d s = starts[i];
            Vector3d e = ends[i];
            _candidates.Clear();
            _seen.Clear();
            // The cells cover the segment's XY bounding box; a segment from X = -10 to X = 10 at Y
            // = 0 visits cells (-1, 0) and (0, 0).
            for (long cx = CellOf(Math.Min(s.X, e.X)); cx <= CellOf(Math.Max(s.X, e.X)); cx++)
                for (long cy = CellOf(Math.Min(s.Y, e.Y)); cy <= CellOf(Math.Max(s.Y, e.Y)); cy++)
                    if (_grid.TryGetValue((cx, cy), out List<int>? bucket))
                        foreach (int index in bucket)
                            // An object listed in several cells is cast once.
                            if (_seen.Add(index))
                                _candidates.Add(_objects[index]);
            // Vehicles are added for every segment regardless of cell and without the duplicate
            // check.
            if (vehicles is not null)
                foreach (RetailRayModel vehicle in vehicles)
                    _candidates.Add(vehicle);

            foreach (object candidate in _candidates)
            {
                // Candidates of other types are silently ignored, and each matching candidate
                // updates the same results slot by reference.
                switch (candidate)
                {
                    case RetailRayModel model when Present(model.Owner):
                        RetailModelRay.Cast(model, s, e, ref results[i]);
                        break;
                    case RetailSplineSegment segment when Present(segment.Owner):
                        segment.Cast(s, e, ref results[i]);
                        break;
                }
            }
        }

        // A null present callback counts every owner as present; the caster's own owner is
        // excluded by reference, not by equality.
        bool Present(object candidateOwner) =>
            !ReferenceEquals(candidateOwner, owner) && (present?.Invoke(candidateOwner) ?? true);
    }

    private void Add(object candidate, Vector3d centre, double radius)
    {
        // The index is taken before the append, so it equals the new object's list position.
        int index = _objects.Count;
        _objects.Add(candidate);
        // The object's square radius box is filed in every cell it overlaps; centre X = 100000
        // with radius 40000 spans X cells 0 through 2.
        for (long cx = CellOf(centre.X - radius); cx <= CellOf(centre.X + radius); cx++)
            for (long cy = CellOf(centre.Y - radius); cy <= CellOf(centre.Y + radius); cy++)
            {
                if (!_grid.TryGetValue((cx, cy), out List<int>? bucket))
                    _grid[(cx, cy)] = bucket = [];
                bucket.Add(index);
            }
    }

    void AddSpline(DeclaredTask spline, Func<string, MefModel?> models)
    {
        // Only direct children typed SplineObjWaypoint count, kept in child order.
        List<DeclaredTask> waypoints = [];
        foreach (GameTask child in spline.Children)
            if (child is DeclaredTask waypoint && string.Equals(waypoint.Type.Name, "SplineObjWaypoint", StringComparison.Ordinal))
                waypoints.Add(waypoint);
        // Each consecutive pair forms one segment, so n waypoints give at most n - 1 segments,
        // always built from mesh index 0.
        for (int i = 1; i < waypoints.Count; i++)
        {
            RetailSplineSegment? segment = BuildSegment(waypoints[i - 1], waypoints[i], models, 0, out bool rigid);
            if (segment is not null)
                Add(segment, new Vector3d(segment.Position[0], segment.Position[1], segment.Position[2]), segment.Radius);
            else if (rigid)
                SkippedRigidSegments++;
        }
    }

    /// <summary>
    /// The collision segment between two spline waypoints, built from the waypoint's segment model:
    /// null where the waypoints lack what it needs, and null with <paramref name="rigid"/> set where
    /// the waypoint is marked Align.
    /// </summary>
    public static RetailSplineSegment? BuildSegment(
        DeclaredTask previous, DeclaredTask waypoint, Func<string, MefModel?> models, int meshIndex, out bool rigid)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(waypoint);
        ArgumentNullException.ThrowIfNull(models);
        rigid = false;
        // The segment model and its first collision mesh are checked before anything else, so a
        // waypoint missing them returns null without setting rigid.
        if (Value(waypoint, "Segment Model") is not string modelName || modelName.Length == 0
            || models(modelName) is not { } model || !MefCollisionMesh.TryRead(model.Container, 0, out MefCollisionMesh? segmentMesh) || segmentMesh is null)
            return null;
        // The orientations are only checked for presence here; the matrices actually used come
        // from WaypointOrientation.
        if (Value(previous, "Position") is not Vector3d start
            || Value(waypoint, "Position") is not Vector3d end
            || Value(previous, "Orientation") is not Vector3f || Value(waypoint, "Orientation") is not Vector3f
            || Value(waypoint, "NumAreas") is not int areaCount || areaCount < 1)
            return null;
        // Align is checked last, so only otherwise-complete waypoints are counted as skipped rigid
        // segments.
        if (Value(waypoint, "Align") is true)
        {
            rigid = true;
            return null;
        }
        RetailRayMesh mesh0 = new(segmentMesh);
        RetailRayMesh? mesh1 = null;
        List<RetailRayMesh> meshes = [mesh0];
        // A second collision mesh is optional; any non-zero meshIndex selects it and yields null
        // when it is absent.
        if (MefCollisionMesh.TryRead(model.Container, 1, out MefCollisionMesh? second) && second is not null)
        {
            mesh1 = new RetailRayMesh(second);
            meshes.Add(mesh1);
        }
        RetailRayMesh? mesh = meshIndex == 0 ? mesh0 : mesh1;
        if (mesh is null)
            return null;
        // The extent starts at zero, so it always includes X = 0 whatever the vertices are.
        float minX = 0, maxX = 0;
        // Models named like the segment model with its last character replaced by 1 through 9 are
        // read in turn, stopping at the first one missing, to find the X extent of their vertices.
        for (int n = 1; n <= 9; n++)
        {
            if (models($"{modelName[..^1]}{n}") is not { } child)
                break;
            foreach (MefVertex vertex in child.Vertices)
            {
                minX = vertex.Position.X < minX ? vertex.Position.X : minX;
                maxX = vertex.Position.X > maxX ? vertex.Position.X : maxX;
            }
        }
        // Also rejects an extent of zero width, including the case where no numbered model was
        // found.
        if (!(maxX > minX))
            return null;
        return RetailSplineSegment.Build(waypoint, mesh, meshes, start, end,
            WaypointOrientation(previous), WaypointOrientation(waypoint), areaCount, minX, maxX, Value(waypoint, "Flip") is true);
    }

    /// <summary>
    /// The waypoint's rotation matrix: from its own Orientation angles, or, where it is automatically
    /// oriented, aimed along the direction through its neighbouring waypoints.
    /// </summary>
    public static float[] WaypointOrientation(DeclaredTask waypoint)
    {
        ArgumentNullException.ThrowIfNull(waypoint);
        // A missing or differently typed Orientation becomes the zero vector.
        Vector3f given = Value(waypoint, "Orientation") as Vector3f? ?? default;
        // Waypoints that are not automatically oriented, have no declared container or lack a
        // Position use their own angles.
        if (!IsAutomaticallyOriented(waypoint) || waypoint.Parent is not DeclaredTask container
            || Value(waypoint, "Position") is not Vector3d position)
            return RetailSplineSegment.AnglesToMatrix(given.X, given.Y, given.Z);
        DeclaredTask? previous = null, next = null;
        bool afterMe = false;
        // Previous is the last same-type sibling before this waypoint and next is the first one
        // after it.
        foreach (GameTask sibling in container.Children)
        {
            if (sibling is not DeclaredTask s || !string.Equals(s.Type.Name, waypoint.Type.Name, StringComparison.Ordinal))
                continue;
            if (ReferenceEquals(s, waypoint))
                afterMe = true;
            else if (!afterMe)
                previous = s;
            else
            {
                next = s;
                break;
            }
        }
        Vector3d? before = previous is not null && Value(previous, "Position") is Vector3d p ? p : null;
        Vector3d? after = next is not null && Value(next, "Position") is Vector3d n ? n : null;
        if (before is null && after is null)
            return RetailSplineSegment.AnglesToMatrix(given.X, given.Y, given.Z);
        // The sum of the incoming and outgoing steps equals after minus before when both exist:
        // before (0, 0, 0), position (10, 0, 0) and after (30, 0, 0) give (30, 0, 0).
        float dx = 0, dy = 0, dz = 0;
        if (before.HasValue)
        {
            dx = (float)(position.X - before.Value.X);
            dy = (float)(position.Y - before.Value.Y);
            dz = (float)(position.Z - before.Value.Z);
        }
        if (after.HasValue)
        {
            dx = (float)(after.Value.X - position.X + dx);
            dy = (float)(after.Value.Y - position.Y + dy);
            dz = (float)(after.Value.Z - position.Z + dz);
        }
        float ux = dx, uy = dy, uz = dz;
        // Neighbours that coincide with the waypoint give a zero direction, which falls back to
        // +X.
        if (ux == 0 && uy == 0 && uz == 0)
            ux = 1;
        // The direction and two axes at right angles to it.
        float wx, wy;
        // For a vertical direction the horizontal perpendicular is undefined, so +Y is used
        // instead.
        if (ux == 0 && uy == 0)
        {
            wx = 0;
            wy = 1;
        }
        else
        {
            wx = uy;
            wy = -ux;
            if (wx != 0 || wy != 0)
            {
                double k = 1 / Math.Sqrt((double)wx * wx + (double)wy * wy);
                wx = (float)(wx * k);
                wy = (float)(wy * k);
            }
        }
        // v is w × u; p is then v × u and q is the unit direction × p, giving three perpendicular
        // axes.
        float vx = (float)((double)wy * uz), vy = (float)-((double)wx * uz), vz = (float)((double)wx * uy - (double)wy * ux);
        (float ax, float ay, float az) = Normalise(ux, uy, uz);
        float px = (float)((double)uz * vy - (double)vz * uy);
        float py = (float)-((double)uz * vx - (double)vz * ux);
        float pz = (float)((double)uy * vx - (double)ux * vy);
        float qx = (float)((double)pz * ay - (double)py * az);
        float qy = (float)-((double)pz * ax - (double)px * az);
        float qz = (float)((double)py * ax - (double)px * ay);
        (px, py, pz) = Normalise(px, py, pz);
        (qx, qy, qz) = Normalise(qx, qy, qz);
        // The direction, p and q fill the matrix's columns; direction (1, 0, 0) gives w = (0, -1),
        // v = (0, 0, 1), p = (0, 1, 0), q = (0, 0, 1), which is the identity.
        return [ax, px, qx, ay, py, qy, az, pz, qz];
    }

    /// The unit vector, each component times 1 / sqrt(x² + y² + z²) in double; a zero vector comes back unchanged.
    internal static (float X, float Y, float Z) Normalise(float x, float y, float z)
    {
        if (x == 0 && y == 0 && z == 0)
            return (x, y, z);
        double m = 1 / Math.Sqrt((double)x * x + (double)y * y + (double)z * z);
        return ((float)(x * m), (float)(y * m), (float)(z * m));
    }

    /// Whether the waypoint is oriented from its neighbours: a container flag reaches every
    /// waypoint under it, otherwise the waypoint's own; never under a container with Snap Length.
    public static bool IsAutomaticallyOriented(DeclaredTask waypoint)
    {
        ArgumentNullException.ThrowIfNull(waypoint);
        // A waypoint without a declared container is never automatically oriented.
        if (waypoint.Parent is DeclaredTask container && Value(container, "Snap Length") is not true)
            return Value(container, "Automatic Orientation") is true
                || Value(waypoint, "Automatic Orientation") is true;
        return false;
    }

    /// <summary>
    /// A missing value comes back as null, so the type patterns elsewhere treat missing and wrongly
    /// typed values alike.
    /// </summary>
    private static object? Value(DeclaredTask task, string name) => task.TryGetValue(name, out object? value) ? value : null;
}
