/*
 * Holds three undoable edits to a GraphLayout: frame sizes, the collapsed-node set and wire
 * reroute points. Each Apply records the state it replaces, and Undo writes that state back. Each
 * write ends with NotifyChanged. Undo depends on state that Apply captures, so Apply must run
 * first.
 */
namespace FentaTec.Editor.Core.Graphs;

using FentaTec.Editor.Core.Commands;

/// <summary>Resize a FRAME, or clear the size (<see langword="null"/>).</summary>
public sealed class ResizeFrameCommand : IEditorCommand
{
    private readonly GraphLayout _layout;
    private readonly GraphNodeKey _frame;
    private GraphPoint? _newSize;
    private GraphPoint? _before;

    public ResizeFrameCommand(GraphLayout layout, GraphNodeKey frame, GraphPoint? size) => (_layout, _frame, _newSize) = (layout, frame, size);

    public string Name => "Resize frame";

    public void Apply()
    {
        // The prior size is read at Apply time, not at construction. Null means the frame had no
        // size, so Undo removes the entry instead of storing one.
        _before = _layout.FrameSizes.TryGetValue(_frame, out GraphPoint before) ? (GraphPoint?) before : null;
        Set(_newSize);
    }

    public void Undo() => Set(_before);

    public bool CanMerge(IEditorCommand following) => following is ResizeFrameCommand resize && resize.Frame == Frame;

    public bool TryMerge(IEditorCommand following)
    {
        if (!CanMerge(following))
        {
            return false;
        }

        // Only the target size is taken from the later command; _before is kept. For example,
        // resizing 100→120 and then merging 120→150 leaves an Undo that restores 100.
        _newSize = ((ResizeFrameCommand) following).NewSize;
        return true;
    }

    private GraphNodeKey Frame => _frame;

    private GraphPoint? NewSize => _newSize;

    private void Set(GraphPoint? value)
    {
        // A null size deletes the entry rather than storing a value.
        if (value is { } size)
        {
            _layout.FrameSizes[_frame] = size;
        }
        else
        {
            _layout.FrameSizes.Remove(_frame);
        }

        _layout.NotifyChanged();
    }
}

/// <summary>Collapse/expand nodes.</summary>
public sealed class CollapseNodesCommand : IEditorCommand
{
    private readonly GraphLayout _layout;
    private readonly IReadOnlyList<GraphNodeKey> _nodes;
    private readonly bool _collapsed;
    private readonly List<GraphNodeKey> _changed = [];

    public CollapseNodesCommand(GraphLayout layout, IReadOnlyList<GraphNodeKey> nodes, bool collapsed) =>
        (_layout, _nodes, _collapsed) = (layout, nodes, collapsed);

    public string Name => _collapsed ? "Collapse" : "Expand";

    public void Apply()
    {
        // Cleared so that applying again records afresh which nodes this run actually changed.
        _changed.Clear();
        foreach (GraphNodeKey node in _nodes)
        {
            // Add and Remove return false when the node is already in the requested state, and
            // such nodes are not recorded. For example, collapsing {A, B} with A already collapsed
            // records only B, so Undo expands only B.
            if (_collapsed ? _layout.Collapsed.Add(node) : _layout.Collapsed.Remove(node))
            {
                _changed.Add(node);
            }
        }

        _layout.NotifyChanged();
    }

    public void Undo()
    {
        foreach (GraphNodeKey node in _changed)
        {
            if (_collapsed)
            {
                _layout.Collapsed.Remove(node);
            }
            else
            {
                _layout.Collapsed.Add(node);
            }
        }

        _layout.NotifyChanged();
    }
}

/// <summary>Reroute a wire at a point, or straighten it back to a direct line (empty points).</summary>
public sealed class SetRerouteCommand : IEditorCommand
{
    private readonly GraphLayout _layout;
    private readonly string _wire;
    private readonly IReadOnlyList<GraphPoint> _points;
    private List<GraphPoint>? _before;

    public SetRerouteCommand(GraphLayout layout, string wire, IReadOnlyList<GraphPoint> points) =>
        (_layout, _wire, _points) = (layout, wire, points);

    public string Name => _points.Count == 0 ? "Straighten wire" : "Reroute wire";

    public void Apply()
    {
        // A copy is taken, so Undo keeps the old points after Set replaces the stored list.
        _before = _layout.Reroutes.TryGetValue(_wire, out List<GraphPoint>? before) ? before.ToList() : null;
        Set(_points);
    }

    public void Undo() => Set(_before);

    private void Set(IReadOnlyList<GraphPoint>? to)
    {
        // An empty list straightens the wire by deleting its entry; a null snapshot does the same,
        // so a straight wire never has an entry.
        if (to is null || to.Count == 0)
        {
            _layout.Reroutes.Remove(_wire);
        }
        else
        {
            _layout.Reroutes[_wire] = to.ToList();
        }

        _layout.NotifyChanged();
    }
}
