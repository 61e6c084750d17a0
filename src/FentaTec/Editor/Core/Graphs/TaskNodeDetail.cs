namespace FentaTec.Editor.Core.Graphs;

/// <summary>One row in a task node's reading.</summary>
public sealed record TaskNodeDetail(string Label, string Value, string Full);
