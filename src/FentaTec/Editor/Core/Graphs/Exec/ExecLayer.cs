namespace FentaTec.Editor.Core.Graphs.Exec;

/// <summary>
/// One layer of a task graph: the Nodes that may run within it and the wires that may
/// drive them, both relative to an entry Node within the same layer.
///
/// A compound IS one of these — <b>Generated</b> names every Node a compound's body produced,
/// keyed by the body statement's Id so a later edit can replace just that statement's Nodes.
/// A mission script's own layer has no body, and Generated stays empty.
/// </summary>
public sealed class ExecLayer {
	/// <summary>The Nodes of this layer; the entry is found by its entry Kind.</summary>
	public List<ExecNode> Nodes { get; } = [];

	/// <summary>The wires between them, from an output pin to the Node it drives.</summary>
	public List<ExecWire> Wires { get; } = [];

	/// <summary>
	/// The key is a body statement's Id, compared ordinally, and each list holds that statement's
	/// Nodes; this stays empty for a mission script's own layer.
	/// </summary>
	public Dictionary<string, List<int>> Generated { get; } = new Dictionary<string, List<int>>(StringComparer.Ordinal);

	/// <summary>The Nodes driven from one output pin of a Node.</summary>
	public IEnumerable<ExecNode> Next(ExecNode node, string pin) {
		ArgumentNullException.ThrowIfNull(node);
		// A pin can carry several wires, and each matching wire yields its target in the order it
		// appears in Wires.
		foreach (ExecWire wire in Wires.Where(w => w.From == node.Id && w.Pin == pin)) {
			// A wire whose To names no Node in this layer is skipped rather than thrown on.
			ExecNode? target = Nodes.Find(n => n.Id == wire.To);
			if (target is not null) {
				yield return target;
			}
		}
	}
}
