using System.Globalization;
using FentaTec.Core.Numerics;
using FentaTec.Editor.Core.Commands;
using FentaTec.Editor.Core.Missions;
using FentaTec.Formats.Ai;
using FentaTec.Game.World;
using FentaTec.Host.Editor;
using FentaTec.Scripting.Qsc;

namespace FentaTec.Editor;

/// <summary>
/// The navigation graphs a mission's tasks name: loaded on first ask, edited through undoable
/// commands, and written back into the project.
/// </summary>
/// <remarks>
/// <para>Positions are stored in map units relative to the owning task's resolved anchor, so a
/// moved parent carries its points with it.</para>
/// </remarks>
internal sealed partial class MissionGraphs
{
    private const string RelativeParameter = "Relative";

    private readonly IEditorHost _host;

    /// <summary>How far, in metres, a new point reaches for existing points to link to.</summary>
    public const double LinkReachMetres = 25.0;

    private readonly Dictionary<int, Entry?> _graphs = new();

    public MissionGraphs(IEditorHost host)
    {
        _host = host;
    }

    /// <summary>Anything edited and not yet written back.</summary>
    public bool IsDirty => _graphs.Values.Any(g => g?.Dirty == true);

    /// <summary>Whether a task is the kind that names a given navigation graph.
    /// </summary>
    public static bool IsGraph(MissionTask task) =>
        task.TypeName.Equals("AIGraph", StringComparison.OrdinalIgnoreCase) && task.Id >= 0;

    /// <summary>Forgets everything — a different mission has no use for the last one's graphs.
    /// </summary>
    public void Clear() => _graphs.Clear();

    /// <summary>
    /// The parsed graph for a task that carries one, loaded on first ask and cached thereafter.
    /// A failed load is cached too, so a graph the serializer cannot read does not re-parse on
    /// every repaint.
    /// </summary>
    public GraphDocument? Get(MissionDescriptor mission, MissionTask task)
    {
        if (!IsGraph(task))
        {
            return null;
        }

        if (!_graphs.TryGetValue(task.Id, out Entry? entry))
        {
            // A null entry from a failed load is stored as well, so later calls return null
            // without parsing again.
            entry = Load(mission, task.Id);
            _graphs[task.Id] = entry;
        }

        return entry?.Document;
    }

    /// <summary>
    /// Task-local units to world metres, through the task's anchor and its parent's frame.
    /// </summary>
    public static Vector3d ToWorldMetres(MissionTask task, Vector3d local)
    {
        (Vector3d origin, (Vector3d Position, Matrix3f Rotation)? frame) = Frame(task);
        Vector3d world = origin + local;
        if (frame is { } f)
        {
            world = f.Position + f.Rotation.Transform(world);
        }
        // Map units are 4096 to the metre, so 8192 local units along X with no anchor or frame
        // come out as 2 metres.
        return world / WorldUnits.MetreSize;
    }

    /// <summary>World metres back to task-local units, held against the anchor.</summary>
    public static Vector3d ToLocalUnits(MissionTask task, Vector3d worldMetres)
    {
        (Vector3d origin, (Vector3d Position, Matrix3f Rotation)? frame) = Frame(task);
        Vector3d world = worldMetres * WorldUnits.MetreSize;
        if (frame is { } f)
        {
            // The transpose undoes the rotation, since a pure rotation matrix's inverse is its
            // transpose, making this the exact inverse of ToWorldMetres.
            world = f.Rotation.Transposed().Transform(world - f.Position);
        }
        return world - origin;
    }

    /// <summary>
    /// Where the task's anchor sits in the world, in metres.
    /// </summary>
    public static Vector3d OriginMetres(MissionTask task) => ToWorldMetres(task, Vector3d.Zero);

    /// <summary>World metres back to the task-local units that include the task's own origin.
    /// </summary>
    public static Vector3d OffsetForOrigin(MissionTask task, Vector3d worldMetres) =>
        ToLocalUnits(task, worldMetres) + Frame(task).Origin;

    /// <summary>
    /// The centre and radius, in world metres, of a graph's positioned points; null when none has a position.
    /// </summary>
    public static (Vector3d Centre, double Radius)? BoundsMetres(MissionTask task, GraphDocument graph)
    {
        Vector3d min = new(double.MaxValue, double.MaxValue, double.MaxValue);
        Vector3d max = new(double.MinValue, double.MinValue, double.MinValue);
        bool any = false;
        foreach (GraphDocumentNode node in graph.Nodes)
        {
            // A negative position record marks a point with no position, which takes no part in
            // bounds, linking or moving.
            if (node.PositionRecord < 0)
            {
                continue;
            }

            Vector3d world = ToWorldMetres(task, node.Position);
            min = new Vector3d(Math.Min(min.X, world.X), Math.Min(min.Y, world.Y), Math.Min(min.Z, world.Z));
            max = new Vector3d(Math.Max(max.X, world.X), Math.Max(max.Y, world.Y), Math.Max(max.Z, world.Z));
            any = true;
        }

        if (!any)
        {
            return null;
        }

        // The radius never drops below one metre, so a single point or a tight cluster still gets
        // a usable size.
        return ((min + max) * 0.5, Math.Max(1.0, (max - min).Length * 0.5));
    }

    /// <summary>Moves a positioned point to a new task-local position.</summary>
    public IEditorCommand? MoveNode(MissionTask task, int nodeId, Vector3d local)
    {
        if (!_graphs.TryGetValue(task.Id, out Entry? entry) || entry is null)
        {
            return null;
        }

        // A missing id yields the default node, whose position record is tested next.
        GraphDocumentNode node = entry.Document.Nodes.FirstOrDefault(n => n.Id == nodeId);
        if (node.PositionRecord < 0)
        {
            return null;
        }

        return new MoveNodeCommand(entry, nodeId, node.Position, local);
    }

    /// <summary>Unlinks or relinks two points.</summary>
    public IEditorCommand? ToggleLink(MissionTask task, int a, int b)
    {
        // Self-links and ids missing from the graph yield no command, so no undo entry is
        // recorded.
        if (a == b || !_graphs.TryGetValue(task.Id, out Entry? entry) || entry is null
            || !entry.Document.Nodes.Any(n => n.Id == a)
            || !entry.Document.Nodes.Any(n => n.Id == b))
        {
            return null;
        }
        // An existing link makes this command an unlink, and a missing one makes it a link.
        return new LinkCommand(entry, a, b, entry.Document.AreLinked(a, b));
    }

    /// <summary>
    /// Adds a point where the click lands, linked to the nearest walkable points within reach.
    /// </summary>
    public IEditorCommand? AddNode(MissionTask task, Vector3d worldMetres, Func<double, double, double?>? ground, out int id)
    {
        id = -1;
        if (!_graphs.TryGetValue(task.Id, out Entry? entry) || entry is null)
        {
            return null;
        }

        // The walkability limits every candidate link is judged against.
        var limits = new NavGraphRequest(worldMetres, 200.0, 256);

        // The handful of nearest existing points within reach that can be walked to.
        int[] links = entry.Document.Nodes
            .Where(n => n.PositionRecord >= 0)
            .Select(n => (n.Id, World: ToWorldMetres(task, n.Position)))
            .Where(n => Vector3d.Distance(n.World, worldMetres) <= LinkReachMetres
                        && NavGraphLayout.Walkable(n.World, worldMetres, limits, ground))
            .OrderBy(n => Vector3d.Distance(n.World, worldMetres))
            .Take(4)
            .Select(n => n.Id)
            .ToArray();

        GraphDocument before = entry.Document;
        // The position is stored task-local, so it moves with the anchor, and the new point's id
        // is returned through id.
        GraphDocument after = before.WithNode(ToLocalUnits(task, worldMetres), links, out id);
        return new SwapGraphCommand("Add Graph Node", entry, before, after);
    }

    /// <summary>Deletes a point.</summary>
    public IEditorCommand? RemoveNode(MissionTask task, int nodeId)
    {
        if (!_graphs.TryGetValue(task.Id, out Entry? entry) || entry is null
            || !entry.Document.Nodes.Any(n => n.Id == nodeId))
        {
            return null;
        }
        return new SwapGraphCommand("Delete Graph Node", entry, entry.Document, entry.Document.WithoutNode(nodeId));
    }

    /// <summary>
    /// Takes a file the user supplied as the backing for a graph, marked unsaved so it is written
    /// into the project.
    /// </summary>
    public void Adopt(MissionDescriptor mission, int graphId, byte[] file)
    {
        ArgumentNullException.ThrowIfNull(mission);
        // The entry carries its slot id so Save can check some task still names it; entries loaded
        // through Get have none and skip that check.
        _graphs[graphId] = new Entry(GamePath(mission, graphId), GraphDocument.Read(file)) { Dirty = true, Id = graphId };
    }

    /// <summary>
    /// Writes every edited graph back into the project, marks it clean, and returns how many were rewritten.
    /// </summary>
    public int Save(MissionWorkspace workspace)
    {
        int written = 0;
        foreach (Entry? entry in _graphs.Values)
        {
            // A graph no task names any more has nowhere to live.
            if (entry is { Dirty: true, Id: { } id }
                && workspace.Document?.EnumerateTasks().Any(t => IsGraph(t) && t.Id == id) != true)
            {
                continue;
            }

            if (entry?.Dirty == true)
            {
                // Routes are rebuilt before writing so they match the edited points.
                entry.Document.RebuildRoutes();
                workspace.WriteToProject(entry.GamePath, entry.Document.Write());
                // Dirty is cleared only after the write returns, so a throwing write leaves the
                // graph marked for the next save.
                entry.Dirty = false;
                written++;
            }
        }

        return written;
    }

    /// <summary>
    /// Reads the graph in a slot from the mission's files — the project's copy where it has one,
    /// the level's own otherwise. Null when the file is missing or is not one the editor can edit.
    /// </summary>
    private Entry? Load(MissionDescriptor mission, int graphId)
    {
        string gamePath = GamePath(mission, graphId);
        if (!_host.TryReadFile("LOCAL:" + gamePath, out ReadOnlyMemory<byte> bytes))
        {
            return null;
        }

        try
        {
            return new Entry(gamePath, GraphDocument.Read(bytes));
        }
        catch (GraphFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// A graph slot's backing pack path within the mission.
    /// </summary>
    public static string GamePath(MissionDescriptor mission, int graphId) =>
        MissionWorkspace.GamePath(mission, string.Create(CultureInfo.InvariantCulture, $"graphs/graph{graphId}.dat"));

    /// <summary>
    /// Where the game placed a train, when that is not where the archive places it.
    /// </summary>
    public static Func<MissionTask, (Vector3d Position, Matrix3f Rotation)?>? PlacedFrame { get; set; }

    /// <summary>
    /// The task's own origin in map units, and its parent's frame where there is one to trust.
    /// </summary>
    private static (Vector3d Origin, (Vector3d Position, Matrix3f Rotation)? Frame) Frame(MissionTask task)
    {
        // A task with no position anchors at the map origin rather than failing.
        Vector3d origin = TaskPresentation.PositionMetres(task) is { } p ? p * WorldUnits.MetreSize : Vector3d.Zero;

        // A parent with a model and an orientation carries its own pose; a train's comes from where
        // the game placed it.
        (Vector3d Position, Matrix3f Rotation)? frame = task.Parent is { } parent
            && parent.FindParameter("Model") is not null
            && TaskPresentation.PositionMetres(parent) is { } placed
            && TaskPresentation.Orientation(parent) is not null
                ? (placed * WorldUnits.MetreSize, TaskPresentation.OrientationMatrix(parent))
                : task.Parent is { TypeName: "Train" } train
                  && PlacedFrame?.Invoke(train) is { } railed
                      ? (railed.Position * WorldUnits.MetreSize, railed.Rotation)
                      : null;

        MissionParameter? relative = task.FindParameter(RelativeParameter);
        // An explicit true Relative flag drops the task's own origin, so points hang off the
        // parent frame alone.
        if (relative?.Arguments is [QscExpression flag] && ScriptValues.TryGetBool(flag, out bool isRelative) && isRelative)
        {
            return (Vector3d.Zero, frame);
        }

        // Any Relative parameter that is not a readable true detaches the parent frame, leaving
        // only the task's own origin.
        return (origin, relative is null ? frame : null);
    }

    /// <summary>Swaps a graph's whole document, before and after one edit.
    /// </summary>
    private sealed class SwapGraphCommand : IEditorCommand
    {
        private readonly string _name;
        private readonly Entry _entry;
        private readonly GraphDocument _before;
        private readonly GraphDocument _after;

        public SwapGraphCommand(string name, Entry entry, GraphDocument before, GraphDocument after)
        {
            _name = name;
            _entry = entry;
            _before = before;
            _after = after;
        }

        public string Name => _name;

        public void Apply()
        {
            // Whole documents are swapped, so undoing an add or a delete restores the exact
            // earlier graph, ids included.
            _entry.Document = _after;
            _entry.Dirty = true;
        }

        public void Undo()
        {
            _entry.Document = _before;
            _entry.Dirty = true;
        }
    }

    /// <summary>Links or unlinks two points, remembering the link's type across an undo.</summary>
    private sealed class LinkCommand : IEditorCommand
    {
        private readonly Entry _entry;
        private readonly int _a;
        private readonly int _b;
        private readonly bool _unlink;
        private int? _type;

        public LinkCommand(Entry entry, int a, int b, bool unlink)
        {
            _entry = entry;
            _a = a;
            _b = b;
            _unlink = unlink;
        }

        public string Name => _unlink ? "Unlink Graph Nodes" : "Link Graph Nodes";

        public void Apply() => Set(!_unlink);

        public void Undo() => Set(_unlink);

        private void Set(bool linked)
        {
            if (linked)
            {
                _entry.Document.AddLink(_a, _b, _type);
            }
            else
            {
                // The removed link's type is kept, so an undone unlink or a redone link restores
                // the same type; a null result keeps any type already held.
                _type = _entry.Document.RemoveLink(_a, _b) ?? _type;
            }
            _entry.Dirty = true;
        }
    }

    private sealed class MoveNodeCommand : IEditorCommand
    {
        private readonly Entry _entry;
        private readonly int _nodeId;
        private readonly Vector3d _from;
        private Vector3d _to;

        public MoveNodeCommand(Entry entry, int nodeId, Vector3d from, Vector3d to)
        {
            _entry = entry;
            _nodeId = nodeId;
            _from = from;
            _to = to;
        }

        public string Name => "Move Graph Node";

        public void Apply()
        {
            _entry.Document.SetNodePosition(_nodeId, _to);
            _entry.Dirty = true;
        }

        public void Undo()
        {
            _entry.Document.SetNodePosition(_nodeId, _from);
            _entry.Dirty = true;
        }

        public bool TryMerge(IEditorCommand following)
        {
            if (!CanMerge(following))
            {
                return false;
            }
            // A drag merges into one command that keeps the first starting position, so a single
            // undo returns the point to where the drag began.
            _to = ((MoveNodeCommand)following).To;
            return true;
        }

        public bool CanMerge(IEditorCommand following) =>
            following is MoveNodeCommand move && ReferenceEquals(move.Entry, _entry) && move.NodeId == _nodeId;

        private Entry Entry => _entry;
        private int NodeId => _nodeId;
        private Vector3d To => _to;
    }

    private sealed class Entry
    {
        public Entry(string gamePath, GraphDocument document)
        {
            GamePath = gamePath;
            Document = document;
        }

        public string GamePath { get; }
        public GraphDocument Document { get; set; }
        public bool Dirty { get; set; }

        /// <summary>The graph's slot id, when it is known.</summary>
        public int? Id { get; init; }
    }
}
