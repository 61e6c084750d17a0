namespace FentaTec.Engine.Resources;

/// <summary>
/// The kind of an authored resource. Code 3 is not used.
/// </summary>
public enum ResourceKind
{
	/// <summary>
	/// Values are fixed codes; 3 is skipped, so they cannot be renumbered sequentially.
	/// </summary>
	Container = 0,
	Body = 1,
	RawFile = 2,
	Path = 4,
	ContextString = 5
}
