namespace FentaTec.Editor.Core.Graphs;

using Commands;

/// <summary>
/// A drag finished: the positions it moved, old and new, for the whole selection
/// at once — so one undo restores one drag, and dragging a selection of five is
/// not five undos to get back.
/// </summary>
public sealed class MoveNodesCommand(
	GraphLayout layout,
	IReadOnlyDictionary<GraphNodeKey, (GraphPoint Before, GraphPoint After)> moves)
	: IEditorCommand
{
	private GraphLayout graphLayout = layout;

	/// <summary>
	/// Copied on construction, so later changes to the caller's dictionary do not alter what this
	/// command applies or undoes.
	/// </summary>
	private Dictionary<GraphNodeKey, (GraphPoint Before, GraphPoint After)> _moves
		= new(moves);

	public string Name
		=> _moves.Count == 1
			? "Move node"
			: "Move nodes";

	public IReadOnlyDictionary<GraphNodeKey, (GraphPoint Before, GraphPoint After)> Moves
		=> _moves;

	public void Apply() => Set((m) => m.After);
	public void Undo() => Set((m) => m.Before);

	private void Set(Func<(GraphPoint Before, GraphPoint After), GraphPoint> pick)
	{
		foreach (var (key, m) in _moves)
		{
			graphLayout.Positions[key] = pick(m);
		}
		graphLayout.NotifyChanged();
	}

	/// <summary>
	/// Merges only when the following drag moved exactly the same set of nodes; equal counts plus
	/// containment prove the sets are equal.
	/// </summary>
	public bool CanMerge(IEditorCommand following) => following is MoveNodesCommand n
		&& n._moves.Count == _moves.Count
		&& n._moves.Keys.All(_moves.ContainsKey);

	public bool TryMerge(IEditorCommand following)
	{
		if (!CanMerge(following))
		{
			return false;
		}
		var next = (MoveNodesCommand)following;
		// The merged move keeps this command's starting points and takes the later command's end
		// points, so one undo returns the whole run of drags to where it began.
		_moves = _moves.ToDictionary(m => m.Key,
			m => (m.Value.Before, next._moves[m.Key].After));
		return true;
	}
}

/// <summary>
/// A frame added, edited, resized, or removed: held as one change to the
/// <see cref="GraphLayout.Comments"/> list.
/// </summary>
public sealed class SetCommentCommand(GraphLayout layout, GraphComment? before, GraphComment? after)
	: IEditorCommand
{
	private GraphLayout graphLayout = layout;

	public string Name => before == null
		? "Add comment"
		: after == null
			? "Delete comment"
			: "Edit comment";

	private GraphComment? Before => before;
	private GraphComment? After => after;

	public void Apply() => Replace(before, after);
	public void Undo() => Replace(after, before);

	private void Replace(GraphComment? remove, GraphComment? add)
	{
		// Looked up by Id, not by reference, so an edited record still finds its earlier version.
		// When nothing is found, the new comment is appended.
		var at = remove == null
			? -1
			: graphLayout.Comments.FindIndex(c => c.Id == remove.Id);
		if (at >= 0)
		{
			graphLayout.Comments.RemoveAt(at);
		}
		if (add != null)
		{
			// Inserting at the old index keeps the frame's place in the draw order when it is
			// edited or restored.
			graphLayout.Comments.Insert(at >= 0 ? at : graphLayout.Comments.Count, add);
		}
		graphLayout.NotifyChanged();
	}

	/// <summary>
	/// Only edit-then-edit of one frame merges; adds and deletes stay separate steps, so a frame's
	/// creation can still be undone on its own.
	/// </summary>
	public bool CanMerge(IEditorCommand following) => following is SetCommentCommand c
		&& Before != null && After != null
		&& c.Before?.Id == After.Id && c.After?.Id == After.Id;

	public bool TryMerge(IEditorCommand following)
	{
		if (!CanMerge(following))
		{
			return false;
		}
		// Before is kept from this command, so one undo goes back to the state before the first
		// edit in the run.
		after = ((SetCommentCommand)following).After;
		return true;
	}
}
