using FentaTec.Editor.Core.Commands;
using FentaTec.Scripting.Qsc;

namespace FentaTec.Editor.Core.Graphs;

/// <summary>
///   One edit of an event's graph, as an undo/redo step. The step owns references to the graph's
///   own node and link objects, so reapplying it restores the exact nodes and links the user
///   removed or made, not a copy of them.
/// </summary>
public sealed class EventGraphEditCommand : IEditorCommand
{
    private readonly EventGraph _graph;
    private readonly Action _changed;
    private readonly List<GraphNode> _removedNodes;
    private readonly List<GraphLink> _removedLinks;
    private readonly List<GraphNode> _addedNodes;
    private readonly List<GraphLink> _addedLinks;

    public EventGraphEditCommand(string name, EventGraph graph, IEnumerable<GraphNode> removedNodes, IEnumerable<GraphLink> removedLinks, IEnumerable<GraphNode> addedNodes, IEnumerable<GraphLink> addedLinks, Action changed)
    {
        {
            Name = name;
            _graph = graph;
            _changed = changed;
            _removedNodes = removedNodes.ToList();
            _addedNodes = addedNodes.ToList();
            _addedLinks = addedLinks.ToList();

            HashSet<GraphNodeKey> gone = [];
            foreach (GraphNodeKey key in _removedNodes.Select(n => n.Key)) _ = gone.Add(key);
            // Links already touching a removed node are captured now, while they are still in the
            // graph, so Undo can restore them; Distinct drops any the caller also passed in.
            _removedLinks = removedLinks.Concat(graph.Links.Where(l => gone.Contains(l.From.Node) || gone.Contains(l.To.Node))).Distinct().ToList();
        }
    }

    public string Name { get; }

    public void Apply()
    {
        // Links go before nodes on apply, and come back after nodes on undo, so no link is ever
        // present without both of its ends.
        foreach (GraphLink link in _removedLinks) _ = _graph.RemoveLink(link);
        foreach (GraphNode node in _removedNodes) _ = _graph.RemoveNode(node.Key);

        // AddNode throws on a duplicate key, so an added node must not share a key with one still
        // in the graph after the removals.
        foreach (GraphNode node in _addedNodes) _graph.AddNode(node);
        foreach (GraphLink link in _addedLinks) _graph.AddLink(link);

        // Runs after every apply and every undo, once the graph is back in a consistent state.
        _changed();
    }

    public void Undo()
    {
        foreach (GraphLink link in _addedLinks) _ = _graph.RemoveLink(link);
        // Removing an added node also drops any link touching it, including links made by later
        // edits, so steps must be undone in reverse order.
        foreach (GraphNode node in _addedNodes) _ = _graph.RemoveNode(node.Key);

        foreach (GraphNode node in _removedNodes) _graph.AddNode(node);
        foreach (GraphLink link in _removedLinks) _graph.AddLink(link);

        _changed();
    }
}
