namespace FentaTec.Editor.Core.Graphs.Exec;

/// <summary>
/// A wire between two exec Nodes of one layer: from an output <see cref="Exec.ExecNode.Id"/>
/// pin to the Node it drives.
/// </summary>
public sealed record ExecWire(string From, string Pin, string To);
