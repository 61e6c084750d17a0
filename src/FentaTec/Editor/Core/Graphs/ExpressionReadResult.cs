using System.Collections.Generic;

namespace FentaTec.Editor.Core.Graphs;

/// <summary>
/// What <see cref="ExpressionGraphReader.Read"/> turns a written condition into: the nodes, the links between them, and where the answer enters.
/// </summary>
/// <param name="Nodes">Every node drawn for the condition.</param>
/// <param name="Links">Every wire between <paramref name="Nodes"/>.</param>
/// <param name="Root">The pin that carries the answer, or <c>null</c> when there is none.</param>
public sealed record ExpressionReadResult(
    IReadOnlyList<ExpressionGraphNode> Nodes,
    IReadOnlyList<GraphLink> Links,
    GraphPinRef? Root);
