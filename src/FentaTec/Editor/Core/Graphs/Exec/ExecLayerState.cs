namespace FentaTec.Editor.Core.Graphs.Exec;

/// <summary>
/// The action layer's state, as far as history is concerned: a snapshot of its nodes and wires.
/// </summary>
public sealed record ExecLayerState(
    IReadOnlyList<ExecNode> Nodes,
    IReadOnlyList<ExecWire> Wires)
{
    public static ExecLayerState Of(ExecLayer layer)
    {
        ArgumentNullException.ThrowIfNull(layer);
        // The lists are copied, so later edits to the layer do not change a snapshot already kept
        // for history.
        return new ExecLayerState([.. layer.Nodes], [.. layer.Wires]);
    }

    public void Into(ExecLayer layer)
    {
        ArgumentNullException.ThrowIfNull(layer);
        // Contents are replaced in place so anything holding the layer's lists keeps seeing the
        // current nodes and wires.
        layer.Nodes.Clear();
        layer.Nodes.AddRange(Nodes);
        layer.Wires.Clear();
        layer.Wires.AddRange(Wires);
    }
}
