namespace FentaTec.Editor.Core.Graphs;

/// <summary>The display text of one expression node.</summary>
public sealed record ExpressionNodeLabel(string Title, string Subtitle, IReadOnlyList<string> Inputs, string Output, string Doc);
