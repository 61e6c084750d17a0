using FentaTec.Core.Graphics;
using FentaTec.Editor.Core.Graphs;
using FentaTec.Scripting.Vocabulary;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Panels;

/// <summary>
/// The Blueprint canvas fed by an event tree - one graph's tab, the calls
/// and literals it names as laid-out nodes the shared canvas draws. The same
/// shape as the mission canvas wherever the model is the same, so wiring,
/// selection and a tooltip behave identically; only what a node <i>is</i>
/// differs - a call rather than a factory, a value rather than a property.
/// </summary>
internal sealed class EventCanvasSource : INodeCanvasSource
{
    public EventCanvasSource(EventGraph graph, EventScope scope, GraphLayout layout, EditorTheme theme)
    {
        Graph = graph;
        Scope = scope;

        // The type of every output pin in the tab, so a link can be
        // coloured by what it carries while the canvas is drawing it.
        var pinType = new Dictionary<string, ScriptType>(StringComparer.Ordinal);
        // Only nodes in this scope become canvas nodes; the rest of the graph stays off this tab.
        foreach (var node in graph.Nodes.Keys.Where(scope.Members.Contains))
        {
            var view = EventGraphView.Describe(graph, scope, node);
            foreach (var pin in view.Outputs)
                pinType[node.Value + "|" + pin.Id] = pin.Type;

            UiVec2 position;
            // A node with no saved position starts at the origin.
            if (layout.Positions.TryGetValue(node, out var at))
                position = new UiVec2((float)at.X, (float)at.Y);
            else
                position = default;
            _nodes.Add(new CanvasNode(node.Value, view.Title, position, Header(graph.Nodes[node], view),
                [.. view.Inputs.Select(p => Pin(p, theme))], [.. view.Outputs.Select(p => Pin(p, theme))])
            {
                Subtitle = view.Subtitle,
                IsEvent = view.IsEvent,
                Tooltip = view.Doc,
            });
        }

        var wired = new HashSet<(string Node, string Pin)>();
        // A link is drawn only when both ends are in this scope; one leaving the tab is dropped.
        foreach (var link in graph.Links.Where(l => scope.Members.Contains(l.From.Node) && scope.Members.Contains(l.To.Node)))
        {
            // A link from a pin not described falls back to Any, so it still draws with a colour.
            var type = pinType.GetValueOrDefault(link.From.Node.Value + "|" + link.From.Pin, ScriptType.Any);
            _wires.Add(new CanvasWire(link.From.Node.Value, link.From.Pin, link.To.Node.Value, link.To.Pin,
                MissionCanvasSource.PinColour(type, theme))
            {
                IsExec = type.Kind == ScriptTypeKind.Exec,
                Via = MissionCanvasSource.ViaOf(layout, link.From.Node.Value, link.From.Pin, link.To.Node.Value, link.To.Pin),
            });
            // Recorded by target pin, since an input fed by a wire hides its literal field.
            wired.Add((link.To.Node.Value, link.To.Pin));
        }

        // A pin nothing feeds draws its literal on the pin itself, like a
        // property's field - which needs the links known first.
        for (var i = 0; i < _nodes.Count; i++)
        {
            var node = _nodes[i];
            // Nodes are records, so each is replaced with a copy rather than changed in place.
            _nodes[i] = node with
            {
                Inputs = [.. node.Inputs.Select(p => wired.Contains((node.Id, p.Id)) ? p with { IsConnected = true } : p)],
            };
        }

        foreach (var comment in layout.Comments.Where(c => c.Scope == scope.Key))
        {
            _frames.Add(new CanvasFrame(comment.Id, comment.Text,
                new UiRect((float)comment.Bounds.X, (float)comment.Bounds.Y, (float)comment.Bounds.Width, (float)comment.Bounds.Height),
                Bgra32.FromPacked(0xFF000000u | comment.Colour))
            {
                IsComment = true,
            });
        }
    }

    public EventGraph Graph { get; }

    public EventScope Scope { get; }

    private readonly List<CanvasNode> _nodes = [];
    private readonly List<CanvasWire> _wires = [];
    private readonly List<CanvasFrame> _frames = [];

    public IReadOnlyList<CanvasNode> Nodes => _nodes;

    public IReadOnlyList<CanvasWire> Wires => _wires;

    public IReadOnlyList<CanvasFrame> Frames => _frames;

    /// <summary>One pin, with the literal and the toggle state a widget showing it needs.</summary>
    private static CanvasPin Pin(EventPinView pin, EditorTheme theme)
    {
        // A value pin that is a bool, or holds TRUE/FALSE, is drawn as a toggle.
        var toggle = !pin.IsExec
                     && pin.Value is { } value
                     && (pin.Type.Kind == ScriptTypeKind.Bool || value is "TRUE" or "FALSE");
        // Exec pins never become toggles, even when they carry a value.
        return new CanvasPin(pin.Id, pin.Label, MissionCanvasSource.PinColour(pin.Type, theme), pin.IsExec)
        {
            Value = pin.Value,
            IsToggle = toggle,
            IsOn = pin.Value is "TRUE" or "1",
            Tooltip = pin.IsExec ? "Exec: what runs next" : $"{pin.Label}: {pin.Type}",
        };
    }

    /// <summary>
    /// The header colour a node is grouped by - a flow decision in blue,
    /// a value kept in component memory in teal, a pure call in green,
    /// any other statement or call in grey.
    /// </summary>
    private static Bgra32 Header(GraphNode node, EventNodeView view)
        => node switch
        {
            EventStatementNode { Kind: EventStatementKind.Branch } => Bgra32.FromRgb(47, 108, 181),
            EventStatementNode => Bgra32.FromRgb(90, 90, 102),
            EventValueNode { Kind: EventValueKind.Assignment } => Bgra32.FromRgb(36, 126, 128),
            _ when view.IsPure => Bgra32.FromRgb(78, 122, 60),
            _ => Bgra32.FromRgb(90, 90, 102),
        };
}
