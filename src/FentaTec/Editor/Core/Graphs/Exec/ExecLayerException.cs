namespace FentaTec.Editor.Core.Graphs.Exec;

/// <summary>
/// A layer cannot be lowered into a statement list — a draw branch missing from the
/// script, or a wire leaving a pin the grammar does not allow there.
/// </summary>
public sealed class ExecLayerException(string message) : Exception(message);
