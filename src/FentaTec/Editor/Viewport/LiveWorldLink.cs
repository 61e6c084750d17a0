using static FentaTec.Editor.Viewport.BoxGizmo;
using FentaTec.Core.Numerics;
using FentaTec.Editor.Core.Missions;
using FentaTec.Game.World;
using FentaTec.Formats.World;
using FentaTec.Host.Editor;

namespace FentaTec.Editor.Viewport;
/// <summary>
/// Synchronises a <see cref="MissionWorkspace"/> document with the placement world it
/// was assembled from, and is the one place that knows about the pair.
///
/// Each task is matched to a placement by its level id or, failing that, by its type and
/// label and the nearest position. A task whose position has moved *is* that placement; a
/// task whose model has changed is not, and spawns one in its place, with everything else
/// left alone. Orientation follows its task relative to the frame it was loaded with.
/// Tasks with no world identity are left in the file and not linked.
/// </summary>
internal sealed class LiveWorldLink
{
    private readonly IEditorHost _host;
    private readonly MissionWorkspace _workspace;

    private const double MatchToleranceMetres = 0.05;

    private readonly Dictionary<MissionTask, (Vector3d position, Matrix3f frame, PlacementKey key)> _links =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<PlacementKey, MissionTask> _tasksByKey = new();
    private readonly Dictionary<PlacementKey, EditorPose> _poses = new();
    private readonly HashSet<MissionTask> _hidden = new(ReferenceEqualityComparer.Instance);
    private HashSet<MissionTask>? _isolated;

    private readonly Dictionary<MefModel, (Vector3d centre, Vector3d halfSize)> _bounds =
        new(ReferenceEqualityComparer.Instance);
    private MissionDocument? _bound;
    /// <summary>The bound world's placements, for everything that asks what a task <i>is</i> and not
    /// just where its position is — the outline needs their rotation and suppression.</summary>
    private IReadOnlyList<WorldPlacement>? _boundPlacements;

    public LiveWorldLink(IEditorHost host, MissionWorkspace workspace)
    {
        _host = host;
        _workspace = workspace;
    }

    /// <summary>Number of tasks the live world could be matched to.</summary>
    public int LinkedCount => _links.Count;

    /// <summary>
    /// The reach of what <paramref name="task"/> draws about its origin: the furthest of its
    /// placements, out to its render sphere — a radius a mesh is built to stay inside.
    /// <c>null</c> when the task is not linked or nothing was measured, and the camera keeps
    /// whatever scale it had.
    /// </summary>
    public double? RadiusMetres(MissionTask task)
    {
        if (!_links.TryGetValue(task, out var link) || _boundPlacements is not { } placements)
        {
            return null;
        }
        double radius = 0;
        foreach (var placement in placements)
        {
            if (PlacementKey.Of(placement) == link.key)
            {
                // Each shared placement adds its distance from the task's linked position plus its
                // render sphere. Two parts 1 m apart with 0.5 m spheres give 1.5 m.
                radius = Math.Max(radius, (placement.Position - link.position).Length
                    + WorldUnits.ToMetres(placement.Model.RenderSphereRadius));
            }
        }
        // No matching placement, or only zero-sized ones, leaves 0, which is reported as null so
        // the camera keeps its scale.
        return radius > 0 ? radius : null;
    }

    public void Update()
    {
        var document = _workspace.Document;
        var placements = _host.Placements;

        // The link is rebuilt only when the document or the host's placement list is a different
        // object. Edits made inside the same document arrive through OnChanged instead.
        if (ReferenceEquals(document, _bound) && ReferenceEquals(placements, _boundPlacements))
        {
            return;
        }

        // The handler is detached before the old document is dropped, so a replaced document no
        // longer drives poses.
        if (_bound is not null)
        {
            _bound.Changed -= OnChanged;
        }
        _bound = document;
        _boundPlacements = placements;
        _links.Clear();
        _tasksByKey.Clear();
        _poses.Clear();
        _hidden.Clear();
        // Every hide, pose and isolation belongs to the old pairing and is forgotten here. The
        // host's own placements are not reset by this code.
        _isolated = null;
        // With no document or an empty world nothing is subscribed, so later edits cause no world
        // calls until the next rebind.
        if (document is null || placements.Count == 0)
        {
            return;
        }

        document.Changed += OnChanged;
        Bind(document, placements);
    }

    private void Bind(MissionDocument document, IReadOnlyList<WorldPlacement> placements)
    {
        // Body placements by levelId — unique in stock data, the authoritative link.
        var byLevel = new Dictionary<int, PlacementKey>();
        var byLabel = new Dictionary<(string Type, string Label), List<(PlacementKey Key, Vector3d Position)>>();
        var seen = new HashSet<PlacementKey>();
        foreach (var placement in placements)
        {
            var key = PlacementKey.Of(placement);
            // Several placements can share one key, such as the parts of one body, so each key is
            // indexed once.
            if (!seen.Add(key))
            {
                continue;
            }
            if (key.LevelId >= 0)
            {
                // TryAdd keeps the first placement for a repeated level id, so a later duplicate
                // never overrides it.
                byLevel.TryAdd(key.LevelId, key);
            }
            else
            {
                var pair = (placement.Owner.Type.Name, placement.Owner.Label);
                if (!byLabel.TryGetValue(pair, out var candidates))
                {
                    byLabel[pair] = candidates = [];
                }
                candidates.Add((key, placement.Position));
            }
        }

        foreach (var task in document.EnumerateTasks())
        {
            // A task without a position has no world identity and is never linked.
            if (TaskPresentation.PositionMetres(task) is not { } loaded)
            {
                continue;
            }
            // A level id that has no placement falls back to matching by type and label.
            if (task.Id >= 0 && byLevel.TryGetValue(task.Id, out var levelKey))
            {
                Link(task, loaded, levelKey);
            }
            else if (byLabel.TryGetValue((task.TypeName, task.Label), out var candidates) && candidates.Count > 0)
            {
                // The nearest same-named placement wins only if it lies within 5 cm. It is then
                // removed, so a second task with the same name cannot claim it.
                var nearest = candidates.MinBy(c => (c.Position - loaded).LengthSquared);
                if ((nearest.Position - loaded).Length <= MatchToleranceMetres)
                {
                    Link(task, loaded, nearest.Key);
                    candidates.Remove(nearest);
                }
            }
        }
    }

    private void Link(MissionTask task, Vector3d loaded, PlacementKey key)
    {
        _links[task] = (loaded, TaskPresentation.OrientationMatrix(task), key);
        _tasksByKey[key] = task;
    }

    /// <summary>Whether the world placement behind a task is currently hidden.</summary>
    public bool IsHidden(MissionTask task) => _hidden.Contains(task);

    /// <summary>Whether a task is linked to a placement in the live world.</summary>
    public bool IsLive(MissionTask task) => _links.ContainsKey(task);

    /// <summary>Where a task's world body is drawn — what an edit has to be expressed
    /// relative to, since what was first drawn may since have been replaced by something
    /// regenerated from the task itself.</summary>
    public (Vector3d Position, Matrix3f Orientation)? PlacedFrame(MissionTask task)
    {
        foreach (var placement in _host.Placements)
        {
            var owner = placement.Owner;
            // This reads the host's current placements rather than the stored link, so it finds a
            // body that has been respawned since binding. The first match wins.
            if (task.Id >= 0 ? owner.Id == task.Id : owner.Type.Name == task.TypeName && owner.Label == task.Label)
            {
                return (placement.Position, placement.Orientation);
            }
        }
        return null;
    }

    /// <summary>Whether an isolation is in force.</summary>
    public bool IsIsolating => _isolated is not null;

    /// <summary>
    /// Shows or hides the world placements drawn from <paramref name="tasks"/>. Children
    /// ride with their parent.
    /// </summary>
    public void SetHidden(IEnumerable<MissionTask> tasks, bool hidden)
    {
        foreach (var task in tasks.SelectMany(t => t.SelfAndSubtree()))
        {
            // The host is told only when the hidden set actually changes, so repeated calls make
            // no extra host calls.
            var changed = hidden ? _hidden.Add(task) : _hidden.Remove(task);
            if (changed && _links.TryGetValue(task, out var link))
            {
                _host.SetPlacementHidden(link.key, hidden);
            }
        }
    }

    /// <summary>
    /// Isolates the world placements drawn from the given tasks and their subtrees — everything
    /// else is hidden without losing its own manual hide — or, for <c>null</c>, ends the isolation.
    /// </summary>
    public void Isolate(IEnumerable<MissionTask>? tasks)
    {
        _isolated = tasks is null
            ? null
            : [.. tasks.SelectMany(t => t.SelfAndSubtree())];
        // Only linked tasks contribute keys, so an isolation can contain unlinked tasks without
        // sending anything for them.
        _host.SetPlacementIsolation(_isolated is null
            ? null
            : [.. _isolated.Where(_links.ContainsKey).Select(t => _links[t].key)]);
    }

    private void OnChanged(MissionChange change)
    {
        switch (change.Kind)
        {
            case MissionChangeKind.Parameter:
                // A model change cannot be expressed as a pose, so the body is replaced. Every
                // other parameter is treated as a possible move or turn.
                if (change.Parameter == "Model")
                {
                    Redraw(change.Task);
                }
                else
                {
                    ApplyPose(change.Task);
                }
                break;

            case MissionChangeKind.Removed:
                // The placement stays, hidden, so undoing the removal can show it again.
                foreach (var task in change.Task.SelfAndSubtree())
                {
                    if (_links.TryGetValue(task, out var link))
                    {
                        _host.SetPlacementHidden(link.key, true);
                    }
                }
                break;

            case MissionChangeKind.Added:
                // A task linked before shows its placement again at its current pose;
                // one that never was spawns a new placement.
                foreach (var task in change.Task.SelfAndSubtree())
                {
                    if (_links.TryGetValue(task, out var link))
                    {
                        _host.SetPlacementHidden(link.key, false);
                        ApplyPose(task);
                    }
                    else
                    {
                        SpawnLike(task);
                    }
                }
                break;
        }
    }

    private void ApplyPose(MissionTask task)
    {
        if (!_links.TryGetValue(task, out var link) || TaskPresentation.PositionMetres(task) is not { } current)
        {
            return;
        }
        // The turn is measured from the frame recorded at link time, not from the placement's own
        // rotation. Placements loaded with any orientation therefore start with no turn until the
        // task is rotated.
        var turn = TaskPresentation.OrientationMatrix(task).Transposed() * link.frame;
        // The pivot stays at the position recorded at link time and the offset is the task's drift
        // from it. A task moved 3 m east gives an offset of (3, 0, 0) whatever the body's own
        // origin is.
        var pose = new EditorPose(link.position, current - link.position, turn);
        _poses[link.key] = pose;
        _host.SetPlacementPose(link.key, pose);
    }

    private void Redraw(MissionTask task)
    {
        // The old placement is hidden rather than deleted, and its pose is dropped so it no longer
        // drives the outline.
        if (_links.Remove(task, out var link))
        {
            _host.SetPlacementHidden(link.key, true);
            _tasksByKey.Remove(link.key);
            _poses.Remove(link.key);
        }
        SpawnLike(task);
    }

    private void SpawnLike(MissionTask task)
    {
        if (TaskPresentation.PositionMetres(task) is not { } position || ModelOf(task) is not { } model)
        {
            return;
        }
        // A linked task of the same type and model is the best blueprint — a copy of its
        // placement carries what the model alone does not. Failing that, any linked task
        // drawn with this model.
        var source = _links.Keys.FirstOrDefault(t => t.TypeName == task.TypeName && ModelOf(t) == model)
            ?? _links.Keys.FirstOrDefault(t => ModelOf(t) == model);
        // The copy inherits the blueprint's link position and frame, so ApplyPose then moves and
        // turns it from there to this task.
        if (source is not null && _links.TryGetValue(source, out var existing)
            && _host.SpawnPlacementCopy(existing.key) is { } copy)
        {
            // The host's placement list is re-read so that radius and outline queries can see the
            // new placement.
            _boundPlacements = _host.Placements;
            _links[task] = (existing.position, existing.frame, copy);
            _tasksByKey[copy] = task;
            ApplyPose(task);
            return;
        }
        var frame = TaskPresentation.OrientationMatrix(task);
        // Without a blueprint, the placement is spawned at the task's own pose, which becomes its
        // reference frame.
        if (_host.SpawnPlacement(model, position, frame) is { } key)
        {
            _boundPlacements = _host.Placements;
            _links[task] = (position, frame, key);
            _tasksByKey[key] = task;
        }
    }

    private static string? ModelOf(MissionTask task)
    {
        // Only a single-string Model argument counts. Anything else means the task cannot spawn a
        // placement.
        if (task.FindParameter("Model") is { Arguments: { Count: 1 } arguments }
            && ScriptValues.TryGetString(arguments[0], out var model))
        {
            return model;
        }
        return null;
    }

    /// <summary>
    /// The boxes outlining what the viewport draws for <paramref name="task"/>: one for each
    /// shown placement behind it, through its own rotation and any pose the task was moved by.
    /// </summary>
    public IEnumerable<Box> Boxes(MissionTask task)
    {
        if (_links.TryGetValue(task, out var link) && _boundPlacements is { } placements)
        {
            _poses.TryGetValue(link.key, out var pose);
            foreach (var placement in placements)
            {
                if (placement.IsSuppressed || PlacementKey.Of(placement) != link.key)
                {
                    continue;
                }
                var (middle, halfSize) = BoundsOf(placement.Model);
                // The middle of the mesh, through the placement's rotation.
                var centre = placement.Position + placement.Orientation.Transposed().Transform(middle / 4096.0);
                var orientation = placement.Orientation;

                // The EditorPose the host moves the body by — its turn about its pivot,
                // then the drag offset.
                if (pose.Turn != default)
                {
                    // The turn is applied about the pivot and the result is then shifted by the
                    // offset, matching the order the host moves the body in. Swapping the two
                    // steps would swing the box around the wrong point.
                    var reach = pose.Pivot + pose.Offset;
                    centre = reach + pose.Turn.Transform(centre - pose.Pivot);
                    orientation *= pose.Turn.Transposed();
                }
                yield return new Box(centre, orientation, halfSize / 4096.0);
            }
        }
    }

    /// <summary>
    /// The linked task whose drawn model a ray from <paramref name="from"/> along the unit
    /// <paramref name="direction"/> meets first within <paramref name="reach"/> metres, and how
    /// far along it that is — <see cref="double.MaxValue"/> when it meets none. Hidden tasks, those
    /// an isolation leaves out, and <paramref name="ignore"/> with what it carries are passed
    /// through.
    /// </summary>
    public MissionTask? Pick(Vector3d from, Vector3d direction, double reach, out double distance, MissionTask? ignore = null)
    {
        distance = double.MaxValue;
        if (_boundPlacements is not { } placements)
        {
            return null;
        }

        HashSet<MissionTask>? ignored = ignore is null ? null : new(ignore.SelfAndSubtree(), ReferenceEqualityComparer.Instance);
        MissionTask? nearest = null;
        foreach (var placement in placements)
        {
            var key = PlacementKey.Of(placement);
            if (placement.IsSuppressed
                || !_tasksByKey.TryGetValue(key, out var task)
                || _hidden.Contains(task)
                || (_isolated is not null && !_isolated.Contains(task))
                || ignored?.Contains(task) == true)
            {
                continue;
            }

            // The ray is taken back through the pose the body was moved by (the inverse of what
            // Boxes applies), then into the model's own frame and units, where its triangles are.
            var start = from;
            var along = direction * reach;
            if (_poses.TryGetValue(key, out var pose) && pose.Turn != default)
            {
                var back = pose.Turn.Transposed();
                start = pose.Pivot + back.Transform(start - pose.Pivot - pose.Offset);
                along = back.Transform(along);
            }

            var localStart = placement.Orientation.Transform(start - placement.Position) * 4096.0;
            var localAlong = placement.Orientation.Transform(along) * 4096.0;
            var model = placement.Model;
            // The render sphere rules out most bodies before any triangle is looked at.
            if (!MeetsSphere(localStart, localAlong, model.RenderSphereCentre, model.RenderSphereRadius))
            {
                continue;
            }

            var vertices = model.Vertices;
            foreach (var (a, b, c) in model.Triangles())
            {
                if ((uint)a >= (uint)vertices.Length || (uint)b >= (uint)vertices.Length || (uint)c >= (uint)vertices.Length)
                {
                    continue;
                }

                if (SegmentMeetsTriangle(localStart, localAlong, At(vertices[a]), At(vertices[b]), At(vertices[c]), out var t)
                    && t * reach < distance)
                {
                    distance = t * reach;
                    nearest = task;
                }
            }
        }

        return nearest;
    }

    /// <summary>Where the segment from <paramref name="from"/> along <paramref name="along"/> meets
    /// a triangle, from either side, as the fraction of the segment.</summary>
    private static bool SegmentMeetsTriangle(Vector3d from, Vector3d along, Vector3d a, Vector3d b, Vector3d c, out double t)
    {
        t = 0;
        var ab = b - a;
        var ac = c - a;
        var p = Vector3d.Cross(along, ac);
        var determinant = Vector3d.Dot(ab, p);
        // A segment parallel to the triangle's plane never meets it.
        if (Math.Abs(determinant) < 1e-12)
        {
            return false;
        }

        var inverse = 1.0 / determinant;
        var s = from - a;
        var u = Vector3d.Dot(s, p) * inverse;
        if (u < 0 || u > 1)
        {
            return false;
        }

        var q = Vector3d.Cross(s, ab);
        var v = Vector3d.Dot(along, q) * inverse;
        if (v < 0 || u + v > 1)
        {
            return false;
        }

        t = Vector3d.Dot(ac, q) * inverse;
        return t >= 0 && t <= 1;
    }

    /// <summary>The centre and half-size of a model’s geometry, computed once — the outline preview
    /// queries it every frame, and walking the whole mesh each time was the cost of drawing it.</summary>
    private (Vector3d centre, Vector3d halfSize) BoundsOf(MefModel model)
    {
        if (_bounds.TryGetValue(model, out var cached))
        {
            return cached;
        }

        var minimum = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue);
        var maximum = new Vector3d(double.MinValue, double.MinValue, double.MinValue);
        foreach (var vertex in model.Vertices)
        {
            minimum = new Vector3d(Math.Min(minimum.X, vertex.Position.X),
                Math.Min(minimum.Y, vertex.Position.Y), Math.Min(minimum.Z, vertex.Position.Z));
            maximum = new Vector3d(Math.Max(maximum.X, vertex.Position.X),
                Math.Max(maximum.Y, vertex.Position.Y), Math.Max(maximum.Z, vertex.Position.Z));
        }
        // An empty mesh yields a zero box instead of one built from the extreme starting values.
        var bounds = model.Vertices.Length == 0
            ? (Vector3d.Zero, Vector3d.Zero)
            : ((minimum + maximum) * 0.5, (maximum - minimum) * 0.5);
        _bounds[model] = bounds;
        return bounds;
    }

    private static bool MeetsSphere(Vector3d from, Vector3d along, Vector3f centre, float radius)
    {
        var origin = new Vector3d(centre.X, centre.Y, centre.Z) - from;
        var lengthSquared = Vector3d.Dot(along, along);
        // The segment parameter is clamped to its ends, so this tests the segment rather than the
        // infinite line. A zero-length segment reduces to a point test.
        var t = lengthSquared > 0 ? Math.Clamp(Vector3d.Dot(origin, along) / lengthSquared, 0, 1) : 0;
        var gap = from + along * t - new Vector3d(centre.X, centre.Y, centre.Z);
        return Vector3d.Dot(gap, gap) <= (double)radius * radius;
    }

    internal static Vector3d At(in MefVertex vertex) =>
        new(vertex.Position.X, vertex.Position.Y, vertex.Position.Z);
}
