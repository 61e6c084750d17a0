using System.Globalization;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Editor.Core.Commands;
using FentaTec.Editor.Core.Missions;
using FentaTec.Formats.Ai;
using FentaTec.Game.World;
using FentaTec.Host;
using FentaTec.Host.Editor;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Viewport;

/// <summary>
/// Patrols for soldiers, with the patrol drawn where the soldier walks.
/// A soldier's patrol is a <c>PatrolPath</c> task under the soldier, and its <c>HumanAI</c>'s
/// <c>Graph ID</c> names an AI graph of its own: the path's <c>Route</c> is a list of indices
/// the AI walks through <b>in that graph</b>, and the graph's node positions are the only place a
/// waypoint's position is ever kept. So waypoints are graph nodes, and the graph the soldier
/// already walks gets new waypoints added to it.
/// </summary>
internal sealed class PatrolTool
{
    private readonly MissionWorkspace _workspace;
    private readonly IEditorHost _host;
    private readonly Func<Vector3d, MissionTask> _buildGraph;
    private readonly Action<string, bool> _notify;

    /// <summary>Two waypoints this close are one.</summary>
    private const double SnapMetres = 3.0;

    /// <summary>How close a press has to be to a waypoint to take hold of it.</summary>
    private const float MarkerReach = 12f;

    public PatrolTool(MissionWorkspace workspace, IEditorHost host,
        Func<Vector3d, MissionTask> buildGraph, Action<string, bool> notify)
    {
        _workspace = workspace;
        _host = host;
        _buildGraph = buildGraph;
        _notify = notify;
    }

    /// <summary>The soldier whose patrol this is. Null when nothing is being patrolled.</summary>
    public MissionTask? Soldier { get; private set; }

    /// <summary>The waypoint chosen for editing, so the HUD can show its state.</summary>
    public int? Selected { get; private set; }

    private int? _dragged;

    /// <summary>The waypoint asked a spot to look at, waiting on that spot.</summary>
    private int? _lookFrom;

    private (GraphDocument Graph, GraphFile File)? _routes;

    /// <summary>True when <paramref name="task"/> is a soldier that can be patrolled.</summary>
    public static bool IsSoldier(MissionTask? task) =>
        task is { TypeName: "HumanSoldier" } t &&
        t.Children.Any(c => c.TypeName == "HumanAI");

    /// <summary>Starts patrolling <paramref name="soldier"/>, building its graph if it has none.</summary>
    public bool Begin(MissionTask soldier)
    {
        if (!IsSoldier(soldier) || _workspace.Document is not { } document)
        {
            _notify("Select a soldier (a HumanSoldier with HumanAI) to edit its patrol.", false);
            return false;
        }

        Soldier = soldier;
        Selected = null;
        // A graph is built only when the soldier has none, it has a position, and its AI exposes a
        // Graph ID to point at the new graph.
        if (GraphTask() is null
            && TaskPresentation.PositionMetres(soldier) is { } stands
            && _buildGraph(stands) is { } built
            && Ai() is { } ai
            && ai.FindParameter("Graph ID") is not null)
        {
            _workspace.Execute(SetParameterCommand.Numbers(document, ai, "Graph ID", built.Id));
            _notify($"Built AI graph {built.Id} round the soldier for it to walk.", false);
        }

        // Patrolling can only go on if a graph now resolves; the soldier stays set even when this
        // returns false.
        return GraphTask() is not null;
    }

    /// <summary>Stops patrolling.</summary>
    public void End()
    {
        Soldier = null;
        Selected = null;
        _dragged = null;
        _lookFrom = null;
    }

    /// <summary>The patrol as the soldier reads it.</summary>
    public PatrolRoute Route => Path() is { } path ? PatrolRoute.Read(path) : PatrolRoute.Empty;

    /// <summary>A press on the viewport: take a waypoint in hand, or lay a new one on the ground.</summary>
    public bool Press(ViewportProjector projector, UiVec2 point, EditorTheme theme)
    {
        if (Soldier is null || GraphTask() is not { } graphTask || Graph() is not { } graph)
        {
            return false;
        }

        if (WaypointAt(projector, point, theme.Px(MarkerReach)) is { } taken)
        {
            Selected = taken;
            _dragged = taken;
            return true;
        }

        if (Ground(projector, point) is not { } place)
        {
            return false;
        }

        // An existing node within three metres is reused rather than adding a new one, so clicking
        // near a waypoint again joins it instead of stacking nodes.
        int? node = NodeNear(graphTask, graph, place) ?? AddNode(graphTask, place);
        // The ground was hit but no node could be made; the press is still reported as handled so
        // it goes no further.
        if (node is null)
        {
            return true;
        }

        int nodeIndex = node.Value;
        // A pending look request takes this click as its target; the node index, not a position,
        // is stored as the action's value.
        if (_lookFrom is { } asking)
        {
            _lookFrom = null;
            PatrolRoute asked = Route;
            PatrolRoute looked = asked;
            // The route is read again here, so when the asking waypoint has gone since the
            // request, nothing is added, but an edit is still recorded.
            if (asking < asked.Waypoints.Count && asked.Waypoints[asking] is { } at)
            {
                PatrolWaypoint edited = at with
                {
                    Actions = [.. at.Actions, new PatrolAction(PatrolPause.LookAt, nodeIndex)],
                };
                looked = With(asked, asking, edited);
            }

            Edit(looked, "Look at");
            return true;
        }

        PatrolRoute route = Route;
        PatrolRoute grown = route with { Waypoints = [.. route.Waypoints, PatrolWaypoint.WalkTo(nodeIndex)] };
        Edit(grown, "Add waypoint");
        // The new waypoint's index is the count before the append, taken from the route read
        // before the edit.
        Selected = route.Waypoints.Count;
        return true;
    }

    /// <summary>
    /// A drag on the viewport: the waypoint in hand goes where the pointer meets the ground, its
    /// node moved in the soldier's graph. False when no waypoint is in hand.
    /// </summary>
    public bool Drag(ViewportProjector projector, UiVec2 point)
    {
        if (_dragged is not { } index || GraphTask() is not { } graphTask)
        {
            return false;
        }

        PatrolRoute route = Route;
        // Off the ground, or a waypoint gone since the press, the node stays where it is; the drag
        // is still this tool's.
        if (index < route.Waypoints.Count
            && Ground(projector, point) is { } place
            && _workspace.Graphs.MoveNode(graphTask, route.Waypoints[index].Node,
                MissionGraphs.ToLocalUnits(graphTask, place)) is { } command)
        {
            // The moves of one drag merge into one history step, which Release closes.
            _workspace.Execute(command);
            _routes = null;
        }

        return true;
    }

    /// <summary>A release on the viewport.</summary>
    public void Release()
    {
        if (_dragged is not null)
        {
            _dragged = null;
            // Ending a drag stops history from merging the next edit into the drag's edits.
            _workspace.History.BreakMerge();
        }
    }

    /// <summary>What the HUD should say while a soldier's patrol is being edited.</summary>
    public string Hint =>
        _lookFrom is not null
            ? "Click the spot the soldier should look at."
            : Route.Waypoints.Count == 0
                ? "Click the ground to lay the soldier's patrol, waypoint by waypoint."
                : "Click to add a waypoint  •  drag one to move it  •  right-click one for what to do there  •  Backspace removes the last  •  Esc done";

    /// <summary>Right-clicking a waypoint: what the soldier should do there.</summary>
    public bool OpenMenu(EditorRoot root, ViewportProjector projector, UiVec2 point, EditorTheme theme)
    {
        if (Soldier is null || WaypointAt(projector, point, theme.Px(MarkerReach)) is not { } index)
        {
            return false;
        }

        Selected = index;
        PatrolRoute route = Route;
        PatrolWaypoint stop = route.Waypoints[index];

        List<PatrolEntry> entries =
        [
            new(stop.Run ? "Walk Here Instead of Running" : "Run Here Instead of Walking",
                () => Edit(With(route, index, stop with { Run = !stop.Run }), "Change gait")),
            new("Wait Here…", () => AskSeconds(root, route, index)),
            new("Look At… (click a spot next)", () => _lookFrom = index),
            new("Crouch Here", () =>
            {
                PatrolWaypoint crouched = stop with
                {
                    Actions = [.. stop.Actions, new PatrolAction(PatrolPause.Crouch, 0)],
                };
                Edit(With(route, index, crouched), "Crouch");
            }),
            new("Clear What Is Done Here", () =>
            {
                Edit(With(route, index, stop with
                {
                    Actions = [.. stop.Actions.Where(a => a.Kind is PatrolPause.LoopMark or PatrolPause.Stop)],
                }), "Clear waypoint");
            }),
            new("Remove Waypoint", () => RemoveWaypoint(index)),
            new(route.Stops ? "At the End: Start Again" : "At the End: Stop",
                () => Edit(route.WithStop(!route.Stops), "Change patrol end")),
        ];

        CommandPalette.Open(root, entries.Select(e => new PaletteEntry(e.Title, e.Run)).ToList(),
            $"Waypoint {index + 1}");
        return true;
    }

    private sealed record PatrolEntry(string Title, Action Run);

    /// <summary>Removes a waypoint, carrying how the route ends on to the one before it.</summary>
    public void RemoveWaypoint(int? index = null)
    {
        PatrolRoute route = Route;
        int at = index ?? route.Waypoints.Count - 1;
        if (at < 0 || at >= route.Waypoints.Count)
        {
            return;
        }

        // The removed waypoint's loop and stop actions pass to the waypoint before it, so the
        // route still ends the way it did.
        PatrolAction[] done = route.Waypoints[at].Actions
            .Where(a => a.Kind is PatrolPause.LoopMark or PatrolPause.Stop).ToArray();
        List<PatrolWaypoint> kept = route.Waypoints.ToList();
        kept.RemoveAt(at);
        // At the first waypoint there is none before it, so its end actions are dropped with it.
        if (done.Length != 0 && at > 0)
        {
            kept[at - 1] = kept[at - 1] with
            {
                Actions = [.. kept[at - 1].Actions, .. done],
            };
        }

        Edit(route with { Waypoints = kept }, "Remove waypoint");
        // Selection moves to the waypoint that took the removed one's place, or to the new last
        // one.
        Selected = kept.Count == 0 ? null : Math.Min(at, kept.Count - 1);
    }

    /// <summary>The soldier's patrol, walked over the graph it walks on.</summary>
    public void Draw(UiPainter painter, EditorTheme theme, ViewportProjector projector)
    {
        if (Soldier is null
            || GraphTask() is not { } graphTask
            || Graph() is not { } graph)
        {
            return;
        }

        PatrolRoute route = Route;
        // Only nodes with a position record can be drawn; waypoints on any other node are skipped
        // in every loop below.
        Dictionary<int, Vector3d> nodes = graph.Nodes
            .Where(n => n.PositionRecord >= 0)
            .ToDictionary(n => n.Id, n => MissionGraphs.ToWorldMetres(graphTask, n.Position));
        // Lines and markers sit 0.15 m above the node so they are not hidden in the ground.
        static Vector3d Up(Vector3d at) => at + new Vector3d(0, 0, 0.15);
        Bgra32 walk = theme.Accent;
        Bgra32 run = Bgra32.FromRgb(232, 138, 46);

        // The soldier's own position is the start of the first leg, so the path is drawn
        // from where it stands.
        Vector3d? from = TaskPresentation.PositionMetres(Soldier);
        int? lastNode = null;
        for (int leg = 0; leg < route.Waypoints.Count; leg++)
        {
            PatrolWaypoint waypoint = route.Waypoints[leg];
            // A waypoint whose node cannot be drawn neither draws a leg nor moves the previous
            // node, so the next leg is drawn from the last waypoint that could be drawn.
            if (!nodes.TryGetValue(waypoint.Node, out Vector3d to))
            {
                continue;
            }

            // The first leg runs straight from the soldier; later ones follow the graph's routes.
            IEnumerable<Vector3d> pieces = lastNode is not { } previous
                ? [to]
                : Leg(graph, nodes, previous, waypoint.Node);

            foreach (Vector3d piece in pieces)
            {
                if (from is { } start)
                {
                    Line(painter, projector, Up(start), Up(piece),
                        waypoint.Run ? run : walk, theme.Px(waypoint.Run ? 3.0f : 2.4f));
                }

                from = piece;
            }

            lastNode = waypoint.Node;
        }

        // The way a looping patrol walks back to where it began.
        if (!route.Stops && route.Waypoints.Count > 1 && lastNode is { } home
            && nodes.ContainsKey(route.Waypoints[0].Node))
        {
            Vector3d? back = null;
            foreach (Vector3d piece in Leg(graph, nodes, home, route.Waypoints[0].Node))
            {
                if (back is { } start)
                {
                    Line(painter, projector, Up(start), Up(piece), walk.WithAlpha(90), theme.Px(1.6f));
                }

                back = piece;
            }
        }

        // What a waypoint does, none of it being its position – that is the node it stands on.
        for (int at = 0; at < route.Waypoints.Count; at++)
        {
            PatrolWaypoint waypoint = route.Waypoints[at];
            if (!nodes.TryGetValue(waypoint.Node, out Vector3d stands)
                || !projector.TryProject(Up(stands), out UiVec2 screen))
            {
                continue;
            }

            foreach (PatrolAction glance in waypoint.Actions.Where(a => a.Kind == PatrolPause.LookAt))
            {
                // A look action's value holds a node id, so it is drawn only when that node can be
                // drawn.
                if (nodes.TryGetValue((int)glance.Value, out Vector3d eye))
                {
                    Line(painter, projector, Up(stands), Up(eye),
                        Bgra32.FromRgb(200, 200, 96).WithAlpha(200), theme.Px(1.4f));
                }
            }

            // Numbered in the order the soldier walks.
            bool chosen = at == Selected;
            float size = theme.Px(chosen ? 10f : 8.5f);
            painter.FillDot(screen, size + theme.Px(1.5f), theme.Background);
            painter.FillDot(screen, size, waypoint.Run ? run : walk);
            string number = (at + 1).ToString(CultureInfo.InvariantCulture);
            // Centred on the marker.
            float glyphs = theme.SmallFont.MeasureWidth(number.AsSpan(), theme.SmallTextSize);
            painter.DrawText(theme.SmallFont, number.AsSpan(),
                new UiVec2(screen.X - glyphs / 2f, screen.Y - theme.SmallTextSize * 0.62f),
                theme.SmallTextSize, Bgra32.White);
            string words = string.Join("  ",
                waypoint.Actions.Select(Note).Where(n => n.Length > 0));
            if (words.Length > 0)
            {
                painter.DrawText(theme.SmallFont, words.AsSpan(),
                    new UiVec2(screen.X + size + theme.Px(5f), screen.Y - theme.Px(7f)),
                    theme.SmallTextSize, theme.Text);
            }
        }
    }

    private static string Note(PatrolAction action) =>
        action.Kind switch
        {
            PatrolPause.Wait => $"wait {action.Value.ToString("0.#", CultureInfo.InvariantCulture)}s",
            PatrolPause.LookAt => "look",
            PatrolPause.Crouch => "crouch",
            PatrolPause.Animation => $"anim {action.Value.ToString("0", CultureInfo.InvariantCulture)}",
            PatrolPause.Stop => "stop",
            _ => string.Empty,
        };

    private static void Line(UiPainter painter, ViewportProjector projector,
        Vector3d a, Vector3d b, Bgra32 colour, float width)
    {
        if (projector.TryProject(a, out UiVec2 screenA) && projector.TryProject(b, out UiVec2 screenB))
        {
            painter.StrokeSoft(screenA, screenB, width, colour);
        }
    }

    /// <summary>The patrol with the waypoint at <paramref name="index"/> replaced.</summary>
    private static PatrolRoute With(PatrolRoute route, int index, PatrolWaypoint stop) =>
        route with
        {
            Waypoints = route.Waypoints.Select((w, i) => i == index ? stop : w).ToList(),
        };

    /// <summary>Asks for the seconds to wait.</summary>
    private void AskSeconds(EditorRoot root, PatrolRoute route, int index)
    {
        PaletteEntry? Build(string text)
        {
            // Text that does not parse as a number, or a value of zero or below, offers no entry
            // in the palette.
            if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds)
                || seconds <= 0)
            {
                return null;
            }

            return new PaletteEntry(
                $"Wait {seconds.ToString("0.#", CultureInfo.InvariantCulture)} seconds",
                () =>
                {
                    // The waypoint comes from the route as it was when the menu opened; an edit
                    // made since then is overwritten.
                    PatrolWaypoint waypoint = route.Waypoints[index];
                    Edit(With(route, index, waypoint with
                    {
                        Actions = [.. waypoint.Actions, new PatrolAction(PatrolPause.Wait, seconds)],
                    }), "Wait");
                });
        }

        CommandPalette.Open(root, [], "Seconds to wait here").Typed = Build;
    }

    /// <summary>One writing of the patrol: the path (built if there is none), as one undoable command.</summary>
    private void Edit(PatrolRoute route, string name)
    {
        if (Soldier is not { } soldier || _workspace.Document is not { } document)
        {
            return;
        }

        List<IEditorCommand> commands = [];
        MissionTask? path = Path();
        if (path is null)
        {
            HashSet<int> used = [.. document.EnumerateTasks().Select(t => t.Id)];
            // Ids already taken by any task are skipped; the search covers 1 to 4095, and when
            // every one is taken the path gets -1.
            int id = Enumerable.Range(1, 0xFFF).FirstOrDefault(i => !used.Contains(i), -1);
            path = new MissionTask("PatrolPath", "Patrol", id);
            // The declaration is applied before the insert command is built so the new path
            // carries its type's parameters when the route is written into it.
            document.ApplyDeclaration(path);
            // The path goes in as the soldier's last child, inside the same composite as the
            // route, so a single undo removes both.
            commands.Add(new InsertTaskCommand(document, path, new TaskLocation(soldier, soldier.Children.Count)));
        }

        commands.Add(route.WriteInto(document, path));
        _workspace.Execute(new CompositeCommand(name, commands));
    }

    /// <summary>The soldier's AI child.</summary>
    private MissionTask? Ai() =>
        Soldier?.Children.FirstOrDefault(c => c.TypeName == "HumanAI");

    /// <summary>The soldier's patrol path, if it has one.</summary>
    private MissionTask? Path() =>
        Soldier?.Children.FirstOrDefault(c => c.TypeName == "PatrolPath");

    /// <summary>The AI graph the patrol is drawn over and waypoints are laid into.</summary>
    private MissionTask? GraphTask()
    {
        if (Ai()?.FindParameter("Graph ID") is not { } id
            || !id.TryGetNumbers(out double[] area)
            || _workspace.Document is not { } document)
        {
            return null;
        }

        // Only the first number of the Graph ID parameter selects the graph.
        int graph = (int)area[0];
        return document.EnumerateTasks().FirstOrDefault(t => MissionGraphs.IsGraph(t) && t.Id == graph);
    }

    /// <summary>The walkable network of the graph the soldier patrols over.</summary>
    private GraphDocument? Graph()
    {
        return GraphTask() is { } graphTask && _workspace.Mission is { } mission
            ? _workspace.Graphs.Get(mission, graphTask)
            : null;
    }

    /// <summary>The way through the soldier's walk network from one of its node to another.</summary>
    private IEnumerable<Vector3d> Leg(GraphDocument graph, Dictionary<int, Vector3d> nodes, int from, int to)
    {
        if (_routes is not { Graph: var cached } || !ReferenceEquals(cached, graph))
        {
            // Reading the graph is costly, so the file is kept until a different graph instance
            // comes in; a reference check, not an equality check, decides that.
            _routes = (graph, GraphFile.Read(graph.Write(), 1000));
        }

        GraphRouteTable? table = _routes.Value.File.RouteTable;
        // A table sized for fewer nodes than either end would be indexed past its end; a missing
        // table or a short one gives no steps, and the leg becomes one straight piece.
        IReadOnlyList<int> steps = table is not null && table.MaxNodes > Math.Max(from, to)
            ? table.EnumerateRoute(from, to)
            : [];
        // With no route between the two nodes the leg is drawn straight to the destination.
        if (steps.Count == 0)
        {
            steps = [to];
        }

        // The start node is yielded first so a caller joining consecutive pieces draws from the
        // previous waypoint; the caller has already checked that both ends are in the dictionary.
        yield return nodes[from];
        foreach (int node in steps)
        {
            if (nodes.TryGetValue(node, out Vector3d at))
            {
                yield return at;
            }
        }
    }

    /// <summary>The graph node within snapping distance of a point, if there is one.</summary>
    private static int? NodeNear(MissionTask graphTask, GraphDocument graph, Vector3d at)
    {
        (int node, double reach) best = (-1, double.MaxValue);
        foreach (GraphDocumentNode node in graph.Nodes.Where(n => n.PositionRecord >= 0))
        {
            double distance = Vector3d.Distance(MissionGraphs.ToWorldMetres(graphTask, node.Position), at);
            if (distance < best.reach)
            {
                best = (node.Id, distance);
            }
        }

        // A distance exactly equal to the snap limit still counts as near.
        return best.reach <= SnapMetres ? best.node : null;
    }

    /// <summary>Adds a new node to the soldier's walk network at the ground, returning its id.</summary>
    private int? AddNode(MissionTask graphTask, Vector3d at)
    {
        IEditorCommand? command = _workspace.Graphs.AddNode(graphTask, at, Height, out int node);
        if (command is null)
        {
            return null;
        }

        _workspace.Execute(command);
        // A new node makes the cached route table stale, so the next leg rebuilds it from the
        // graph as it now stands.
        _routes = null;
        return node;
    }

    /// <summary>The terrain's height at a point, if there is terrain there.</summary>
    private double? Height(double x, double y)
    {
        return _host.Terrain is { } terrain && terrain.TryGetHeight(x, y, out double height)
            ? height
            : null;
    }

    /// <summary>The world's ground under a screen point.</summary>
    private Vector3d? Ground(ViewportProjector projector, UiVec2 point)
    {
        Vector3d hit = default;
        // The ray is cast out to 2000 m; a click with no terrain within that range lays nothing.
        return projector.TryRay(point, out Vector3d ray) && _host.Terrain is { } terrain
            && TerrainHeightGrids.TryRaycast(terrain, projector.Eye, ray, 2000.0, out hit)
                ? hit
                : null;
    }

    /// <summary>The waypoint drawn at a screen point, if any.</summary>
    private int? WaypointAt(ViewportProjector projector, UiVec2 point, float reach)
    {
        if (GraphTask() is not { } graphTask || Graph() is not { } graph)
        {
            return null;
        }

        PatrolRoute route = Route;

        // The topmost waypoint is the one drawn last, so it should win a press.
        for (int i = route.Waypoints.Count - 1; i >= 0; i--)
        {
            GraphDocumentNode? node = graph.Nodes.Cast<GraphDocumentNode?>().FirstOrDefault(n => n!.Value.Id == route.Waypoints[i].Node);
            if (node is not { } found || found.PositionRecord < 0)
            {
                continue;
            }

            // The same 0.15 m lift used in drawing, so the hit area matches the marker on screen.
            if (projector.TryProject(MissionGraphs.ToWorldMetres(graphTask, found.Position) + new Vector3d(0, 0, 0.15),
                    out UiVec2 screen)
                && MathF.Sqrt((screen.X - point.X) * (screen.X - point.X)
                    + (screen.Y - point.Y) * (screen.Y - point.Y)) <= reach)
            {
                return i;
            }
        }

        return null;
    }
}
