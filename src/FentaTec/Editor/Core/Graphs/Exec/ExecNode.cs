namespace FentaTec.Editor.Core.Graphs.Exec;

/// <summary>
/// One surgical action in a mission's flow: a node in one <see cref="Exec.ExecLayer"/>
/// of a compound's body (or the mission script itself at the top level).
///
/// <para>Nodes never nest. A draw — <see cref="ExecNodeKind.DrawIf">DrawIf</see> or
/// <see cref="ExecNodeKind.DrawIfElse">DrawIfElse</see> — carries a <see cref="ExecLayer"/>
/// per branch, keyed by its name; a compound is nothing more than a body in that
/// <see cref="ExecLayerSet"/>, reached through
/// <see cref="ExecNodeKind.CompoundCall">CompoundCall</see>. One model therefore edits
/// both files a mission is made of: its task calls and the compounds they reach.</para>
/// </summary>
public sealed record ExecNode(string Id, ExecNodeKind Kind) {
	/// <summary>The one output pin of an exec Node; every Node but the ending one has it.</summary>
	public const string Then = "then";

	/// <summary>The output pins of a <see cref="ExecNodeKind.DrawIf">DrawIf</see> Node — the
	/// branch taken by truth and the one taken otherwise.</summary>
	public const string True = "true";
	/// <summary>
	/// Wire Pin values are compared against these names ordinally and with case sensitivity, so a
	/// wire has to use these exact spellings.
	/// </summary>
	public const string False = "false";

	/// <summary>The qsc expression a DrawIf Node tests; empty on every other kind.</summary>
	public string Condition { get; init; } = string.Empty;

	/// <summary>The wait, in seconds, of a <see cref="ExecNodeKind.Goto">Goto</see> Node.</summary>
	public double Seconds { get; init; }

	/// <summary>The drawn compound's name, and the name of the entry inside it.</summary>
	public string Call { get; init; } = string.Empty;

	/// <summary>The task a CompoundCall the user named, with the struct pin it came from.</summary>
	public GraphNodeKey? Target { get; init; }

	/// <summary>The struct pin through which <see cref="Target"/> is reached.</summary>
	public string TargetPin { get; init; } = string.Empty;

	/// <summary>The macro's name, for a <see cref="ExecNodeKind.MacroCall">
	/// MacroCall</see> — a macro runs in the calling mission's scope, so its name stands alone.</summary>
	public string Macro { get; init; } = string.Empty;

	/// <summary>The compiled scope whose <c>CompoInfo</c> a DrawIf Node draws from; unset on
	/// every other Kind.</summary>
	public string? Scope { get; init; }

	/// <summary>The values a CompoundCall passes, keyed by the parameter name.</summary>
	public IReadOnlyDictionary<string, string> Arguments { get; init; } = NoArguments;

	/// <summary>No arguments — never mutated, so one dictionary serves every Node.</summary>
	public static IReadOnlyDictionary<string, string> NoArguments { get; } =
		new Dictionary<string, string>(StringComparer.Ordinal);
}
